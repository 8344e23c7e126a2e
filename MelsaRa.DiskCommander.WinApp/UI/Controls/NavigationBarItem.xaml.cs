namespace MelsaRa.DiskCommander.WinApp.UI.Controls;

using System;
using System.Windows;
using System.Windows.Controls;

using MelsaRa.DiskCommander.WinApp.Logic.Navigation;
using MelsaRa.Shared.FileSystem;

/// <summary>
/// Interaction logic for NavigationBarItem.xaml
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

		// Keep the sibling combo a transient chooser: selection navigates, then the control resets
		// for the next click (the reset lands back asynchronously, so the handler still fires).
		this.UpdatePathEventCallback?.Invoke(new FolderNavigation.NavigationHistory { FileObject = selectedItem });
		// Reset is deferred so navigation finishes first; it leaves SelectedItem null, which the
		// check above ignores.
		this.Dispatcher.BeginInvoke(() => comboBox.SelectedItem = null);
	}
}
