/*
 * Defines the routed command that opens a column's filter popup, for header controls to bind.
 */
using System.Windows.Input;

namespace MelsaRa.DiskCommander.WinApp.UI.Controls.ColumnFilter;

public static class ColumnFilterCommands
{
    public static readonly RoutedUICommand OpenColumnFilter = new RoutedUICommand("Open column filter", nameof(OpenColumnFilter), typeof(ColumnFilterCommands));
}
