using System.Windows.Controls;
using MelsaRa.DiskCommander.WinApp.Logic.Tools;
using MelsaRa.Shared.Lib.Products.Controls.ToolCards;

namespace MelsaRa.DiskCommander.WinApp.UI.MainControls;

/// <summary>
/// The "Tools" tab: one card for every tool offered by <see cref="ToolHost.OfferedTools"/>.
/// The cards come from the product catalog and are bound to <see cref="ToolHost.Manager"/>.
/// </summary>
public partial class ToolsPage : UserControl
{
    private readonly ToolCardSet _cards;

    public ToolsPage()
    {
        // Must run first so the ToolCards element exists before its ItemsSource is set.
        InitializeComponent();
        // The card set is built once per page instance; RefreshCards re-reads state on these same
        // cards rather than rebuilding, so tools added later need a new page.
        _cards = ToolCardSet.Create(ToolHost.Manager, ToolHost.OfferedTools);
        ToolCards.ItemsSource = _cards;
    }

    /// <summary>The backing cards.</summary>
    internal ToolCardSet Cards => _cards;

    /// <summary>Re-reads every card's state.</summary>
    public void RefreshCards() => _cards.RefreshAll();
}
