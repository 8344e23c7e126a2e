/*
 * Lists five risk tips, each pairing an icon from UiIcons with a localized string, and offers a
 * link that opens the disk recovery page.
 */
using System.Windows;
using System.Windows.Media;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Resources.Properties;

namespace MelsaRa.SafeErase.WinApp.UI.Tools;

/// <summary>
/// An "Information and Tips" page: the risk guidance on recoverable data in one place.
/// </summary>
public partial class RiskInfoDialog : Window
{
    public RiskInfoDialog()
    {
        InitializeComponent();
        CloseButton.Content = Strings.Tools_Close;
        Items.ItemsSource = new[]
        {
            new Tip(UiIcons.Get(UiIcons.ToolSecurityCheck), Strings.RiskInfo_Tip1),
            new Tip(UiIcons.Get(UiIcons.TileFilesFolders), Strings.RiskInfo_Tip2),
            new Tip(UiIcons.Get(UiIcons.TileBrowserData), Strings.RiskInfo_Tip3),
            new Tip(UiIcons.Get(UiIcons.TileFreeSpace), Strings.RiskInfo_Tip4),
            new Tip(UiIcons.Get(UiIcons.TileTotalErase), Strings.RiskInfo_Tip5),
        };
    }

    private void RecoveryLink_Click(object sender, RoutedEventArgs e)
    {
        SharedGlobals.OpenDiskRecoveryPage();
    }

    /// <summary>
    /// ToString returns the text, so any item template that falls back to ToString shows the tip
    /// rather than the record's member list.
    /// </summary>
    private sealed record Tip(ImageSource Icon, string Text)
    {
        public override string ToString() => Text;
    }
}
