/*
 * Fills the top-level menus only when one is opened: the opened item's position in Menus is cast
 * to MainMenuKind, and the main window's navigation then adds that menu's entries.
 */
namespace MelsaRa.DiskCommander.WinApp.UI.Controls;

using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using MelsaRa.DiskCommander.WinApp.Main;

/// <summary>
/// Interaction logic for MainMenuBar.xaml
/// </summary>
public partial class MainMenuBar : UserControl
{
	public MainMenuBar()
	{
		this.InitializeComponent();
	}

	internal IReadOnlyList<MenuItem> Menus =>
	[
		this.Menu_File,
		this.Menu_Edit,
		this.Menu_View,
		this.Menu_Space,
		this.Menu_Result,
		this.Menu_Marked,
		this.Menu_Tools,
		this.Menu_Help
	];

	private void Menu_SubmenuOpened(object sender, RoutedEventArgs e)
	{
		// SubmenuOpened also bubbles up from nested submenus, so only the event raised by the
		// top-level item itself gets through.
		if (sender is not MenuItem menuItem || e.OriginalSource != menuItem)
		{
			return;
		}

		// Menus must keep the same order as MainMenuKind, because the list index is cast straight
		// to that enum.
		var index = this.Menus.ToList().IndexOf(menuItem);
		if (index >= 0)
		{
			MainWindow.Instance?.DiskCommanderContent?.DiskCommanderNavigation.FillMainMenu(menuItem, (MainMenuKind)index);
		}
	}
}
