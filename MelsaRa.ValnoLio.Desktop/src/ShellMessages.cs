namespace MelsaRa.ValnoLio.Desktop;

/// <summary>
/// The window messages the shell answers.
/// </summary>
public static class ShellMessages
{
    public const int WM_TIMECHANGE = 0x001E;
    public const int WM_SETTINGCHANGE = 0x001A;

    /// <summary>A change of the system time or of its settings redraws the clock.</summary>
    public static MessageReaction ReactionTo(int message) =>
        message is WM_TIMECHANGE or WM_SETTINGCHANGE ? MessageReaction.RefreshClock : MessageReaction.None;
}
