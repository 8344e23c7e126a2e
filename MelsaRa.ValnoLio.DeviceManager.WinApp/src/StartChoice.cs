namespace MelsaRa.ValnoLio.DeviceManager.WinApp;

/// <summary>
/// A start type offered for choice, shown by its text.
/// </summary>
public sealed record StartChoice(StartType Start, string Text)
{
    /// <summary>
    /// Lists and combo boxes show this text, not the record's default form.
    /// </summary>
    public override string ToString() => Text;
}
