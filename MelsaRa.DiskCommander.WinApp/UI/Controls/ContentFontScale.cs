namespace MelsaRa.DiskCommander.WinApp.UI.Controls;

/// <summary>
/// The three text-size choices.
/// </summary>
public enum ContentFontScale
{
    /// <summary>
    /// Three text sizes, with Regular between Small and Large.
    /// </summary>
    Small,

    Regular,

    Large
}
