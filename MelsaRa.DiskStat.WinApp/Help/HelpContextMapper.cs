using MelsaRa.DiskStat.WinApp.Logic.Navigation;

namespace MelsaRa.DiskStat.WinApp.Help;

/// <summary>
/// The online help page for the page shown (F1). No page has a help topic of its own, so every
/// page opens the main help page.
/// </summary>
public static class HelpContextMapper
{
    /// <summary>The main help page.</summary>
    public const int DefaultHelpId = 200;

    public static int GetHelpId(FolderNavigation.TabItemType tabItemType) => DefaultHelpId;
}
