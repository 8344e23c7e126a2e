namespace MelsaRa.DiskStat.WinApp.UI.NavigationControls;

using System;
using System.Windows;
using System.Windows.Controls;

using MelsaRa.DiskStat.WinApp.Logic.Navigation;

/// <summary>
/// One segment of the navigation bar's breadcrumb: the folder's name, and a drop-down of its
/// subfolders. Joined from DiskCommander's NavigationBarItem.
/// </summary>
public partial class NavigationBarItem : UserControl
{
	public Action<FolderNavigation.NavigationHistory>? UpdatePathEventCallback { get; set; }

	public NavigationBarItem()
	{
		this.InitializeComponent();
	}

	private void Button_Click(object sender, RoutedEventArgs e)
	{
		// Clicking a segment navigates to the folder that segment shows.
		this.UpdatePathEventCallback?.Invoke(new FolderNavigation.NavigationHistory { FileObject = (FileObject?)this.DataContext });
	}

	private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		if (sender is not ComboBox comboBox || comboBox.SelectedItem is not FileObject selectedItem)
		{
			return;
		}

		// Selection navigates, then the control resets for the next click.
		this.UpdatePathEventCallback?.Invoke(new FolderNavigation.NavigationHistory { FileObject = selectedItem });
		this.Dispatcher.BeginInvoke(() => comboBox.SelectedItem = null);
	}
}
