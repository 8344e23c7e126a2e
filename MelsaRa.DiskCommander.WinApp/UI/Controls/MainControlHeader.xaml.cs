using MelsaRa.DiskCommander.WinApp.Main;
using MelsaRa.Shared.Lib.UI.Controls.Toolbar;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;


namespace MelsaRa.DiskCommander.WinApp.UI.Controls;

public partial class MainControlHeader : System.Windows.Controls.UserControl
{
	/// <summary>
	/// Set before the host check, so a header that had no panel parent when first detached stays
	/// marked and later calls do nothing.
	/// </summary>
	private bool _detachedFromPage;
	private bool _menuItemsInitialized;
	private Dictionary<string, MenuItem> _contextualMenuItems = [];
	private Dictionary<string, FrameworkElement> _contextualElements = [];

	public MainControlHeader() : base()
	{
		// Created and subscribed before InitializeComponent, so groups added during initialization
		// already reach the handler.
		ContextualGroups = new ObservableCollection<ToolbarGroup>();
		ContextualGroups.CollectionChanged += OnContextualGroupsChanged;
		this.InitializeComponent();

		// SyncSegmentGroups skips its work while SegmentToolbar is still null, so the groups are
		// copied once more after InitializeComponent has created it.
		SyncSegmentGroups();
	}

	/// <summary>
	/// Releases the header from its current host panel so it can be re-hosted on another one.
	/// Only the first call has an effect.
	/// </summary>
	public void DetachFromPage()
	{
		if (_detachedFromPage)
		{
			return;
		}

		_detachedFromPage = true;
		if (this.Parent is Panel oldHost)
		{
			oldHost.Children.Remove(this);
		}
	}

	public bool HasCommands => ContextualGroups.Count > 0;


	#region Title Dependency Property

	public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
		nameof(Title),
		typeof(string),
		typeof(MainControlHeader),
		new PropertyMetadata(string.Empty));

	public string Title
	{
		get => (string)GetValue(TitleProperty);
		set => SetValue(TitleProperty, value);
	}

	#endregion Title Dependency Property

	#region Description Dependency Property

	public static readonly DependencyProperty DescriptionProperty = DependencyProperty.Register(
		nameof(Description),
		typeof(string),
		typeof(MainControlHeader),
		new PropertyMetadata(string.Empty));

	public string Description
	{
		get => (string)GetValue(DescriptionProperty);
		set => SetValue(DescriptionProperty, value);
	}

	#endregion Description Dependency Property

	#region PlaceAfterFileCommands Dependency Property

	public static readonly DependencyProperty PlaceAfterFileCommandsProperty = DependencyProperty.Register(
		nameof(PlaceAfterFileCommands),
		typeof(bool),
		typeof(MainControlHeader),
		new PropertyMetadata(false));

	public bool PlaceAfterFileCommands
	{
		get => (bool)GetValue(PlaceAfterFileCommandsProperty);
		set => SetValue(PlaceAfterFileCommandsProperty, value);
	}

	#endregion PlaceAfterFileCommands Dependency Property

	#region InSeeMore Attached Property

	public static readonly DependencyProperty InSeeMoreProperty = DependencyProperty.RegisterAttached(
		"InSeeMore",
		typeof(bool),
		typeof(MainControlHeader),
		new PropertyMetadata(false));

	public static bool GetInSeeMore(DependencyObject element) => (bool)element.GetValue(InSeeMoreProperty);

	public static void SetInSeeMore(DependencyObject element, bool value) => element.SetValue(InSeeMoreProperty, value);

	#endregion InSeeMore Attached Property

	#region UseVolumeOrSubRoot Dependency Property

	public static readonly DependencyProperty UseVolumeOrSubRootProperty = DependencyProperty.Register(
		nameof(UseVolumeOrSubRoot),
		typeof(bool),
		typeof(MainControlHeader),
		new PropertyMetadata(false));

	public bool UseVolumeOrSubRoot
	{
		get => (bool)GetValue(UseVolumeOrSubRootProperty);
		set => SetValue(UseVolumeOrSubRootProperty, value);
	}

	#endregion UseVolumeOrSubRoot Dependency Property

	#region MainControlType Dependency Property

	public static readonly DependencyProperty MainControlTypeProperty = DependencyProperty.Register(
		nameof(MainControlType),
		typeof(MainControlType),
		typeof(MainControlHeader),
		new PropertyMetadata(MainControlType.Default));

	public MainControlType MainControlType
	{
		get => (MainControlType)GetValue(MainControlTypeProperty);
		set => SetValue(MainControlTypeProperty, value);
	}

	#endregion MainControlType Dependency Property

	#region ContextualGroups


	// Filled by the hosting page with its contextual commands; the toolbar of the Segment row
	// is synchronized from it.
	public ObservableCollection<ToolbarGroup> ContextualGroups { get; }

	/// <summary>
	/// Keeps the Segment row's toolbar groups in sync with the page collection.
	/// </summary>
	private void OnContextualGroupsChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
	{
		// Any change rebuilds the whole toolbar list and drops the tag caches; they are rebuilt
		// lazily on the next lookup.
		SyncSegmentGroups();
		_contextualMenuItems.Clear();
		_contextualElements.Clear();
		_menuItemsInitialized = false;
	}

	/// <summary>
	/// Mirrors the page's contextual ToolbarGroups into the Segment toolbar. The same instances
	/// are used.
	/// </summary>
	private void SyncSegmentGroups()
	{
		if (SegmentToolbar == null)
		{
			return;
		}

		// Clear and re-add rather than applying the change event's delta, so the toolbar always
		// matches the collection order, including after moves and resets.
		SegmentToolbar.Groups.Clear();
		foreach (ToolbarGroup group in ContextualGroups)
		{
			SegmentToolbar.Groups.Add(group);
		}
	}

	/// <summary>
	/// Initializes the contextual menu items dictionary by ensuring all commands are cached.
	/// </summary>
	private void InitializeContextualMenuItems()
	{
		_contextualMenuItems.Clear();
		_contextualElements.Clear();

		foreach (ToolbarGroup group in ContextualGroups)
		{
			CollectTaggedElements(group);
		}

		_menuItemsInitialized = true;
	}

	/// <summary>
	/// Recursively collects all UI elements with Tags in the panel.
	/// </summary>
	private void CollectTaggedElements(Panel panel)
	{
		foreach (UIElement child in panel.Children)
		{
			if (child is not FrameworkElement element)
			{
				continue;
			}

			// Collect ALL FrameworkElements with tags (buttons, toggle buttons, etc.)
			string? tag = element.Tag?.ToString();
			// When two elements share a tag, the last one found in depth-first order wins.
			if ((tag != null) && !string.IsNullOrEmpty(tag))
			{
				_contextualElements[tag] = element;
			}

			// Check if this is a panel and recurse into it
			if (element is Panel childPanel)
			{
				// Only Panel and Menu children are walked; elements nested inside any other
				// content control are not collected.
				CollectTaggedElements(childPanel);
			}
			else if (element is Menu menu)
			{
				// Handle Menu controls by recursively collecting their MenuItems
				CollectMenuItems(menu.Items);
			}
		}
	}

	/// <summary>
	/// Ensures menu items are initialized before lookup.
	/// </summary>
	private void EnsureMenuItemsInitialized()
	{
		// With no groups nothing is built and the flag stays false, so a later lookup tries again
		// once groups exist.
		if (!_menuItemsInitialized && ContextualGroups.Count > 0)
		{
			InitializeContextualMenuItems();
		}
	}

	/// <summary>
	/// Recursively collects MenuItems with Tags.
	/// </summary>
	private void CollectMenuItems(System.Collections.IEnumerable items)
	{
		if (items == null)
		{
			return;
		}

		foreach (object item in items)
		{
			if (item is not MenuItem menuItem)
			{
				continue;
			}

			// Cache menu items with tags
			if (menuItem.Tag != null)
			{
				// An empty or null ToString result is not cached, so such a menu item cannot be
				// looked up.
				string tag = menuItem.Tag.ToString();
				if (!string.IsNullOrEmpty(tag))
				{
					_contextualMenuItems[tag] = menuItem;
				}
			}

			// Recurse into submenus
			if (menuItem.HasItems)
			{
				CollectMenuItems(menuItem.Items);
			}
		}
	}

	/// <summary>
	/// Tries to get a contextual command (button or menu item) by its tag.
	/// Returns the menu item if one is cached for the tag, otherwise returns
	/// the button element.
	/// </summary>
	/// <param name="tag">The command tag to search for.</param>
	/// <param name="command">The found command (menu item or button).</param>
	/// <returns>True if the command was found; otherwise false.</returns>
	public bool TryGetCommand(string tag, out System.Windows.Controls.Control? command)
	{
		// Ensure initialization happens before lookup
		EnsureMenuItemsInitialized();

		// First check if we have a cached menu item
		if (TryGetContextualMenuItem(tag, out MenuItem? menuItem) && (menuItem != null))
		{
			command = menuItem;
			return true;
		}

		// Otherwise return the button element
		if (_contextualElements.TryGetValue(tag, out FrameworkElement? element))
		{
			// A tagged element that is not a Control cannot be returned as a command even though
			// TryGetContextualElement finds it.
			if (element is System.Windows.Controls.Control control)
			{
				command = control;
				return true;
			}
		}

		command = null;
		return false;
	}

	/// <summary>
	/// Gets the FrameworkElement for a given tag.
	/// </summary>
	/// <param name="tag">The tag to search for.</param>
	/// <param name="element">The found element.</param>
	/// <returns>True if found; otherwise false.</returns>
	public bool TryGetContextualElement(string tag, out FrameworkElement element)
	{
		element = null;

		if (string.IsNullOrEmpty(tag))
		{
			return false;
		}

		// Ensure initialization before lookup
		EnsureMenuItemsInitialized();

		return _contextualElements.TryGetValue(tag, out element);
	}

	/// <summary>
	/// Gets a MenuItem for a given tag from cached menu items.
	/// </summary>
	/// <param name="tag">The tag to search for.</param>
	/// <param name="menuItem">The found menu item.</param>
	/// <returns>True if found; otherwise false.</returns>
	public bool TryGetContextualMenuItem(string tag, out MenuItem menuItem)
	{
		menuItem = null;

		if (string.IsNullOrEmpty(tag))
		{
			return false;
		}

		// Ensure initialization before lookup
		EnsureMenuItemsInitialized();

		return _contextualMenuItems.TryGetValue(tag, out menuItem);
	}

	#endregion ContextualGroups

	/// <summary>
	/// Runs the page's primary action (scan / refresh) programmatically.
	/// </summary>
	public void RunPrimaryAction()
	{
		// Never forces a new analysis; only the default page type passes the flag on, the other
		// types ignore it.
		RunAnalysis(forceAnalysis: false);
	}

	private void RunAnalysis(bool forceAnalysis)
	{
		// These page types run their own action and return; every other type starts the main
		// window's scan.
		switch (MainControlType)
		{
			case MainControlType.OpenFiles:
				MainWindow.Instance?.DiskCommanderContent.CommandOpenFilesControl.StartScan();
				return;

			case MainControlType.DuplicatesList:
				MainWindow.Instance?.DiskCommanderContent.FindDuplicates();
				return;

			case MainControlType.AnalysisComparison:
				MainWindow.Instance?.DiskCommanderContent.SnapshotsControl.RunPrimaryAction();
				return;

			default:
				// No-op while MainWindow.Instance is null.
				MainWindow.Instance?.StartScan(selectedFolder: null, forceAnalysis: forceAnalysis, useVolumeOrSubRoot: UseVolumeOrSubRoot);
				break;
		}
	}
}
