using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.Shared.Lib.UI.Controls;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.SafeErase.WinApp.UI.Tools;

/// <summary>
/// The redesigned Tools page: quick analysis and automation shortcuts.
/// </summary>
public partial class ToolsView : UserControl, INavigationPage
{
    /// <summary>
    /// Fortress mode or ValnoLio counts as offline, where the local dialog replaces online help.
    /// </summary>
    private static bool IsOffline => SharedConfig.IsFortressMode || SharedConfig.IsValnoLio;

    public ToolsView()
    {
        InitializeComponent();

        // The analysis section always starts hidden; no tiles are added to it.
        AnalysisSection.Visibility = Visibility.Collapsed;

        var commandLine = Tile(UiIcons.ToolCommandLine, Strings.Tools_CommandLine,
            Strings.Tools_CommandLine_Desc, () =>
        {
            // Offline the local help dialog is opened; otherwise the online help topic is shown
            // instead.
            if (IsOffline)
            {
                new CommandLineDialog { Owner = Window.GetWindow(this) }.ShowDialog();
            }
            else
            {
                MainWindow.Instance?.ShowOnlineHelp(215);
            }
        });
        AutomationTiles.ItemsSource = new ObservableCollection<ActionCardViewModel> { commandLine };
        // Hidden when the utility executable is absent, matching HasTools.
        AutomationSection.Visibility = CommandLineDialog.IsAvailable
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Whether this page has any tool to show.
    /// </summary>
    public static bool HasTools => CommandLineDialog.IsAvailable;

    public int HelpTopicId => 210;
    public void OnNavigatedTo(object parameter) { }
    public bool CanNavigateAway() { return true; }

    private static ActionCardViewModel Tile(string icon, string title, string description, Action action)
        => new()
        {
            Icon = UiIcons.Get(icon),
            Title = title,
            Description = description,
            Command = new RelayCommand(action)
        };
}
