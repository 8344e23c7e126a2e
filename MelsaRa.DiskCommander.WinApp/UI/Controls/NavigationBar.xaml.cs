/*
 * Address bar for a file pane, with Back, Forward, Up and Refresh buttons. Its breadcrumb is built
 * from the current FileObject's parent chain, which stops at a root or a network group. In the
 * primary pane the Home destination shows the start artwork and a Home label instead, and result
 * destinations add an accent-coloured page label after the breadcrumb. Clicking the breadcrumb
 * swaps it for an editable box that suggests paths from FileObjectCollection.FindFiles. Enter
 * hands the text to FolderNavigation.PathUpdatedCallback. IsSecondary turns off the Home and
 * page-label handling and sends Refresh to RefreshRequested instead of the main window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using MelsaRa.DiskCommander.WinApp.Logic;
using MelsaRa.DiskCommander.WinApp.Logic.Duplicates;
using MelsaRa.DiskCommander.WinApp.Logic.Navigation;
using MelsaRa.DiskCommander.WinApp.Main;
using MelsaRa.Shared.FileSystem;

namespace MelsaRa.DiskCommander.WinApp.UI.Controls;

/// <summary>
/// Interaction logic for NavigationBar.xaml
/// </summary>
public partial class NavigationBar : UserControl
{
	/// <summary>
	/// Application resource artwork for the Home destination row.
	/// </summary>
	private const string HomeArtwork = "pack://application:,,,/Resources/artwork/navigation/home.png";

	// Identity tag marking the temporary page segment appended at the row's far right.
	private static readonly object PageSegmentTag = new();

	/// <summary>
	/// UpdatePath does nothing while this is null, and it overwrites CurrentFileObject on every
	/// call.
	/// </summary>
	public FolderNavigation? FolderNavigation { get; set; }
	/// <summary>
	/// True while the Home presentation is shown. UpdatePageSegment compares it with the current
	/// destination to decide whether a full rebuild is needed, and UpdateNavigationButtons disables
	/// Up while it is set.
	/// </summary>
	private bool ShowsHome;

	public NavigationBar()
	{
		InitializeComponent();
	}

	/// <summary>
	/// Stores newFolder as the current object, then either builds the Home presentation or brings
	/// the breadcrumb up to date and appends the page segment.
	/// </summary>
	public void UpdatePath(FileObject? newFolder)
	{
		if (this.FolderNavigation == null)
		{
			return;
		}

		this.ShowsHome = false;
		this.FolderNavigation.CurrentFileObject = newFolder;

		FileObject? fileObject = newFolder;

		// Home (the unified start destination) shows the start artwork plus the Home label,
		// not a folder icon or a breadcrumb path. Secondary panes are unaffected: the start
		// behavior applies to the primary pane only.
		if (!this.IsSecondary && MainWindow.Instance?.DiskCommanderContent?.CurrentDestination is HomeDestination)
		{
			// Clearing also removes every breadcrumb item and any page segment, so a later
			// UpdatePath rebuilds the breadcrumb from scratch.
			this.NavigationBarControl.Children.Clear();
			this.ShowsHome = true;
			this.Icon.Source = new BitmapImage(new Uri(HomeArtwork));
			this.NavigationBarControl.Children.Add(new TextBlock
			{
				Text = Properties.Resources.Pane_Home,
				Margin = new Thickness(4, 0, 6, 1),
				VerticalAlignment = VerticalAlignment.Center
			});
			this.UpdateNavigationButtons();
			return;
		}

		// When the folder has no IconPath, the previous icon stays.
		if (this.FolderNavigation.CurrentFileObject?.IconPath != null)
		{
			this.Icon.Source = this.FolderNavigation.CurrentFileObject.IconPath;
		}

		var names = new List<FileObject>();
		// Walks up the parents and inserts each at the front, so the list runs outermost first.
		// For b inside a inside a root object, names becomes [a, b].
		while (fileObject != null && !fileObject.IsRoot && !NetworkFolders.IsGroup(fileObject))
		{
			names.Insert(0, fileObject);
			fileObject = fileObject.Parent;
		}

		// Keep the matching prefix of the breadcrumb and replace only divergent segments.
		var reusableItems = 0;
		// A child is reused only if its DataContext is the same FileObject instance. With [a, b,
		// c] shown and [a, b, d] wanted, two items are kept, c is removed and d is added. The
		// page-segment TextBlock is not a NavigationBarItem, so it always stops the loop and is
		// removed.
		while (reusableItems < names.Count && reusableItems < this.NavigationBarControl.Children.Count)
		{
			if (this.NavigationBarControl.Children[reusableItems] is not NavigationBarItem existingItem
				|| !ReferenceEquals(existingItem.DataContext, names[reusableItems]))
			{
				break;
			}

			reusableItems++;
		}

		if (reusableItems < this.NavigationBarControl.Children.Count)
		{
			this.NavigationBarControl.Children.RemoveRange(reusableItems, this.NavigationBarControl.Children.Count - reusableItems);
		}

		for (var i = reusableItems; i < names.Count; i++)
		{
			var navigationBarItem = new NavigationBarItem
			{
				DataContext = names[i]
			};
			// Each new segment reports its clicks straight to FolderNavigation.
			navigationBarItem.UpdatePathEventCallback += this.FolderNavigation.UpdatePathEventCallback;
			this.NavigationBarControl.Children.Add(navigationBarItem);
		}

		this.AppendPageSegment();
	}

	/// <summary>
	/// Rebuilds the temporary page segment (Search/Analysis/FilesInUse/Comparison)
	/// appended at the far right of the breadcrumb. Called on every navigation.
	/// </summary>
	public void UpdatePageSegment()
	{
		// Refresh availability depends on the destination, so it is updated before any early
		// return.
		this.UpdateRefreshButton();

		// Home is the start destination itself, so the breadcrumb must re-provision its
		// Home presentation when navigation enters or leaves it.
		if ((!this.IsSecondary && MainWindow.Instance?.DiskCommanderContent?.CurrentDestination is HomeDestination) != this.ShowsHome)
		{
			this.UpdatePath(this.FolderNavigation?.CurrentFileObject);
			this.UpdateNavigationButtons();
			return;
		}

		// Remove any previous page segment.
		for (var i = this.NavigationBarControl.Children.Count - 1; i >= 0; i--)
		{
			// The loop runs backwards so that RemoveAt does not shift children still to be
			// checked. Matching by the shared tag object finds only segments this control added.
			if (this.NavigationBarControl.Children[i] is FrameworkElement fe && Equals(fe.Tag, PageSegmentTag))
			{
				this.NavigationBarControl.Children.RemoveAt(i);
			}
		}

		this.AppendPageSegment();
	}

	/// <summary>
	/// Adds a label only in the primary pane on a ResultDestination whose kind has a label. Any
	/// other kind maps to an empty string and nothing is added.
	/// </summary>
	private void AppendPageSegment()
	{
		var content = MainWindow.Instance?.DiskCommanderContent;
		if (content == null || this.IsSecondary)
		{
			return;
		}

		if (content.CurrentDestination is not ResultDestination destination)
		{
			return;
		}

		var label = destination.Kind switch
		{
			ResultKind.Search => Properties.Resources.Result_Search,
			ResultKind.Analysis => Properties.Resources.Result_SpaceAnalysis,
			ResultKind.FilesInUse => Properties.Resources.TabItem_OpenFiles,
			ResultKind.Comparison => Properties.Resources.Crumb_Comparison,
			_ => string.Empty
		};

		if (label.Length == 0)
		{
			return;
		}

		var segment = new TextBlock
		{
			Text = label,
			Margin = new Thickness(8, 0, 6, 1),
			VerticalAlignment = VerticalAlignment.Center,
			FontWeight = FontWeights.SemiBold,
			Foreground = (Brush)this.FindResource("AccentBrush"),
			Tag = PageSegmentTag
		};
		this.NavigationBarControl.Children.Add(segment);
	}

	/// <summary>
	/// On Home in the primary pane a click opens the selected folder as a location. Anywhere else
	/// it starts editing the address.
	/// </summary>
	private void NavigationBarControl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
	{
		var content = MainWindow.Instance?.DiskCommanderContent;
		if (content != null && !this.IsSecondary && content.CurrentDestination is HomeDestination)
		{
			// Clicking the Home artwork or label opens the selected folder as a location destination.
			content.Navigate(new LocationDestination(content.SelectedFolder));
			return;
		}

		this.BeginEdit();
	}

	/// <summary>
	/// Prefills the box with the current full name, or with an empty string when there is none, and
	/// swaps the breadcrumb for the input controls.
	/// </summary>
	internal void BeginEdit()
	{
		this.NavigationBarInput.Text = this.FolderNavigation?.CurrentFileObject?.FullName ?? string.Empty;
		this.NavigationBarControl.Visibility = Visibility.Collapsed;
		this.NavigationBarInput.Visibility = Visibility.Visible;
		this.NavigationBarInputClear.Visibility = Visibility.Visible;
		this.AddressFocusUnderline.Visibility = Visibility.Visible;
		this.NavigationBarInput.SetFocus();
	}

	private void NavigationBarInput_LostFocus(object sender, RoutedEventArgs e)
	{
		this.UpdateLostFocus();
	}

	/// <summary>
	/// The clear button and underline become Hidden rather than Collapsed, so they keep their
	/// layout space while the breadcrumb is shown.
	/// </summary>
	void UpdateLostFocus()
	{
		this.NavigationBarControl.Visibility = Visibility.Visible;
		this.NavigationBarInput.Visibility = Visibility.Collapsed;
		this.NavigationBarInputClear.Visibility = Visibility.Hidden;
		this.AddressFocusUnderline.Visibility = Visibility.Hidden;
	}

	private void NavigationBarInput_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
	{
		this.UpdateLostFocus();
	}

	private void NavigationBarInput_KeyDown(object sender, KeyEventArgs e)
	{
		if (e.Key is Key.Enter or Key.Return)
		{
			// Edit mode closes only when the callback returns true. With no callback, or with
			// false, focus returns to the box so the entry can be corrected.
			if (this.FolderNavigation?.PathUpdatedCallback?.Invoke(this.NavigationBarInputText) == true)
			{
				this.UpdateLostFocus();
			}
			else
			{
				this.NavigationBarInput.SetFocus();
			}
		}
		else if (e.Key == Key.Escape)
		{
			// Escape cancels edit mode by collapsing back to the stable breadcrumb.
			this.UpdateLostFocus();
			// Clearing keyboard focus and marking the key handled ends editing without passing
			// Escape on.
			Keyboard.ClearFocus();
			e.Handled = true;
		}
	}

	private void NavigationBarInputClear_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
	{
		this.NavigationBarInput.Text = string.Empty;
		this.NavigationBarInput.SetFocus();
		// Handling the preview event stops the click from being processed further after the text
		// is cleared and focus is set.
		e.Handled = true;
	}

	/// <summary>
	/// Environment variables are expanded before use, so text such as %TEMP%\x becomes a real path.
	/// </summary>
	private string NavigationBarInputText => Environment.ExpandEnvironmentVariables(this.NavigationBarInput.Text);

	/// <summary>
	/// Finds the nearest existing ancestor of the typed path and suggests its entries that start
	/// with the typed text. For "C:\Win", if that directory does not exist, path climbs to "C:\"
	/// and entries starting with "C:\Win" are offered. When the typed directory already exists,
	/// path equals path1 and no suggestions are made.
	/// </summary>
	private void NavigationBarInput_Populating(object sender, PopulatingEventArgs e)
	{
		var guid = NavigationBarInputText;
		var path1 = Path.IsPathRooted(guid) ? guid : Path.GetDirectoryName(guid);

		var path = path1;
		while (!string.IsNullOrEmpty(path) && !Directory.Exists(path))
		{
			path = Path.GetDirectoryName(path);
		}

		if (string.IsNullOrEmpty(path) || path == path1)
		{
			return;
		}

		var list = FileObjectCollection.FindFiles(path);
		if (list == null)
		{
			return;
		}

		var resultList = new List<string>();
		foreach (var entry in list)
		{
			// Matching ignores case under the current culture.
			if (entry.StartsWith(guid, StringComparison.CurrentCultureIgnoreCase))
			{
				resultList.Add(entry);
			}
		}

		this.NavigationBarInput.ItemsSource = resultList;
		this.NavigationBarInput.PopulateComplete();
	}

	private void Navigation_Back_Click(object sender, RoutedEventArgs e)
	{
		this.FolderNavigation?.Navigate(FolderNavigation.NavigationType.Back);
	}

	private void Navigation_Forward_Click(object sender, RoutedEventArgs e)
	{
		this.FolderNavigation?.Navigate(FolderNavigation.NavigationType.Forward);
	}

	private void Navigation_Up_Click(object sender, RoutedEventArgs e)
	{
		this.NavigateUp();
	}

	private void Navigation_Refresh_Click(object sender, RoutedEventArgs e)
	{
		// A secondary pane leaves refreshing to its owner through RefreshRequested.
		if (this.IsSecondary)
		{
			this.RefreshRequested?.Invoke();
			return;
		}

		MainWindow.Instance?.RefreshCurrentLocation();
	}

	private void UpdateRefreshButton()
	{
		// A secondary pane can always refresh; the primary pane asks MainWindow.CanRefresh about
		// the current destination.
		this.Navigation_Refresh.IsEnabled = this.IsSecondary
			|| MainWindow.CanRefresh(MainWindow.Instance?.DiskCommanderContent?.CurrentDestination);
	}

	public bool IsSecondary { get; set; }

	public Action? RefreshRequested { get; set; }

	public void ShowActivePane(bool split, bool active)
	{
		// The 2-pixel top border appears only in split mode. The resource reference keeps the
		// brush in step with the theme as the active pane changes.
		this.BorderThickness = split ? new Thickness(0, 2, 0, 0) : new Thickness(0);
		if (split)
		{
			this.SetResourceReference(BorderBrushProperty, active ? "AccentBrush" : "ControlLineBrush");
		}
	}

	public void NavigateUp()
	{
		// Checking the button state makes callers outside the button obey the same enablement
		// rules.
		if (this.Navigation_Up.IsEnabled)
		{
			this.FolderNavigation?.Navigate(FolderNavigation.NavigationType.Up);
		}
	}

	public void UpdateNavigationButtons()
	{
		// Back and forward depend on folder history;
		// Up depends only on current-location parentage.
		this.Navigation_Back.IsEnabled = this.FolderNavigation?.FolderHistoryIndex > 0;
		// Back needs a history index above 0. Forward needs one below the last entry; with index 2
		// of 5 both are enabled, and at index 4 Forward is disabled. A null FolderNavigation makes
		// the lifted comparisons false.
		this.Navigation_Forward.IsEnabled = this.FolderNavigation?.FolderHistoryIndex >= 0
			&& this.FolderNavigation.FolderHistoryIndex < this.FolderNavigation.FolderHistoryCount - 1;
		// Up is disabled on Home and wherever the parent is a root or network group, which matches
		// where the breadcrumb walk stops.
		this.Navigation_Up.IsEnabled = this.FolderNavigation?.CurrentFileObject != null
			&& !this.ShowsHome
			&& this.FolderNavigation.CurrentFileObject.Parent != null
			&& !this.FolderNavigation.CurrentFileObject.Parent.IsRoot
			&& !NetworkFolders.IsGroup(this.FolderNavigation.CurrentFileObject.Parent);
		this.UpdateRefreshButton();
	}

	private void UserControl_Loaded(object sender, RoutedEventArgs e)
	{
		// Sets the initial button state once the control is loaded.
		this.UpdateNavigationButtons();
	}
}
