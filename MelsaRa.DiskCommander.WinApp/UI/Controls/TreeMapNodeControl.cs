// --------------------------------------------------------------------------------------------
#region Using directives
// --------------------------------------------------------------------------------------------

using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.WinApp.Main;
using MelsaRa.DiskCommander.WinApp.UI.Charts;
using MelsaRa.DiskCommander.WinApp.UI.Charts.Core;
using MelsaRa.DiskCommander.WinApp.UI.ContextMenus;
using MelsaRa.Shared.Lib.UI.Converter;
using MelsaRa.Shared.Lib.UI.Support;

#endregion



// ReSharper disable once CheckNamespace
namespace MelsaRa.DiskCommander.WinApp.UI.Controls;


/// <summary>
/// Border that draws one entry of a tree map and nests its children inside itself as further
/// TreeMapNodeControl instances. The children get star-sized rows or columns in proportion to their
/// share of this entry's size on disk. Each nesting level flips between rows and columns, so the
/// map alternates between horizontal and vertical slicing.
/// </summary>
public class TreeMapNodeControl : Border
{
	// ========================================================================================
	// Constants
	// ========================================================================================
	#region Constants

	public static readonly DependencyProperty IsVerticalProperty = DependencyProperty.Register(nameof(IsVertical), typeof(bool), typeof(TreeMapNodeControl));
	/// <summary>
	/// Defaults to 0, so a node created without a level acts as the root. Child nodes are created
	/// with Level + 1, and recursion stops at MaxDepth.
	/// </summary>
	public static readonly DependencyProperty LevelProperty      = DependencyProperty.Register(nameof(Level),      typeof(int),  typeof(TreeMapNodeControl));

	#endregion

	// ========================================================================================
	// Fields
	// ========================================================================================
	#region Fields

	private readonly Border            _fill;
	/// <summary>
	/// Top row of the content grid, holding the name in a star column and the size in an auto
	/// column. It is collapsed when the node is too small.
	/// </summary>
	private readonly Grid              _caption;
	private readonly FileNameControl   _fileName;
	private readonly TextBlock         _size;
	/// <summary>
	/// Receives child nodes in row 1 of the content grid. Its row or column definitions are rebuilt
	/// on each Update that gets past the analysis and depth checks.
	/// </summary>
	private readonly Grid              _container;
	/// <summary>
	/// Null until Update runs and again after Clear. Both mouse handlers do nothing while it is
	/// null.
	/// </summary>
	private          FileObject?       _fileObject;

	#endregion

	// ========================================================================================
	// Properties
	// ========================================================================================
	#region Properties

	public bool IsVertical
	{
		get { return (bool)GetValue(IsVerticalProperty); }
		set { SetValue(IsVerticalProperty, value);       }
	}

	public int Level
	{
		get { return (int)GetValue(LevelProperty); }
		set { SetValue(LevelProperty, value);      }
	}

	/// <summary>
	/// Reset to zero by Clear.
	/// </summary>
	public long RemainingElements { get; set; }

	public long RemainingSize { get; set; }

	/// <summary>Branch hue index; &lt; 0 = no hue override.</summary>
	public int Hue { get; set; } = -1;

	#endregion

	// ========================================================================================
	// Constructors
	// ========================================================================================
	#region Constructors

	public TreeMapNodeControl()
	{
		// The 2-pixel margin leaves a visible gap between sibling nodes sharing a container.
		Margin          = new Thickness(2);
		BorderThickness = new Thickness(1);
		ClipToBounds    = true;
		// Resource references rather than fixed values, so the background and corner radius follow
		// theme resource changes.
		SetResourceReference(BackgroundProperty, SystemColors.WindowBrushKey);
		SetResourceReference(CornerRadiusProperty, "ButtonCornerRadius");

		// name and size
		_fileName = new FileNameControl();
		Grid.SetColumn(_fileName, 0);
		_size = new TextBlock
		{
			Margin = new Thickness(6, 0, 0, 0),
			Opacity = 0.75,
			VerticalAlignment = VerticalAlignment.Center,
			TextTrimming = TextTrimming.CharacterEllipsis,
		};
		Grid.SetColumn(_size, 1);

		// name caption
		_caption = new Grid();
		// The size column is auto-sized, so the size text keeps its width and the name gets
		// whatever width is left.
		_caption.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		_caption.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto                      });
		_caption.Children.Add(_fileName);
		_caption.Children.Add(_size);

		// container
		_container = new Grid
		{
			HorizontalAlignment = HorizontalAlignment.Stretch,
			VerticalAlignment   = VerticalAlignment.Stretch,
		};
		// Row 1 is the star row of the content grid, so the child area fills everything below the
		// caption.
		Grid.SetRow(_container, 1);

		// fill panel
		var content = new Grid
		{
			Margin              = new Thickness(5),
			HorizontalAlignment = HorizontalAlignment.Stretch,
			VerticalAlignment   = VerticalAlignment.Stretch
		};
		content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto                });
		content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star)   });
		content.Children.Add(_caption);
		content.Children.Add(_container);
		// The inner border carries the hue background and receives the clicks, while the outer
		// border keeps its 1-pixel frame and window background around it.
		_fill = new Border { Child = content, ClipToBounds = true };
		_fill.SetResourceReference(CornerRadiusProperty, "ButtonCornerRadius");
		_fill.MouseLeftButtonDown  += Fill_MouseLeftButtonDown;
		_fill.MouseRightButtonUp   += Fill_MouseRightButtonUp;
		Child = _fill;
	}

	#endregion

	// ========================================================================================
	// Event handling
	// ========================================================================================
	#region Overrides

	protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
	{
		// Runs on each resize, so the caption reappears once the node grows past both minimum
		// sizes again.
		_caption.Visibility = IsSmall(sizeInfo.NewSize) ? Visibility.Collapsed : Visibility.Visible;
		base.OnRenderSizeChanged(sizeInfo);
	}

	private static bool IsSmall(Size newSize)
	{
		// Either dimension below its configured minimum counts as small; a wide but very short
		// node still hides its caption.
		return newSize.Width < SharedConfig.UserSettings.TreeMapSettings.MinSizeForShowingWidth ||
		       newSize.Height < SharedConfig.UserSettings.TreeMapSettings.MinSizeForShowingHeight;
	}

	#endregion

	// ========================================================================================
	// Methods
	// ========================================================================================
	#region Methods

	public void Update(FileObject fileObject)
	{
		// Stored before any early return, so clicks work even on nodes that show no children.
		_fileObject = fileObject;

		// A node with a hue takes a shade of its branch colour from ChartTheme.BranchFill, passing
		// Level - 1, so the first level below the root uses shade index 0. Nodes without a hue
		// (the root) use the TreeMapBackgroundColor resource from the main window.
		if (Hue >= 0)
			_fill.Background = ChartTheme.BranchFill(Hue, Level - 1);
		else
		{
			var color = (Color)Application.Current.MainWindow.FindResource("TreeMapBackgroundColor");
			_fill.Background = new SolidColorBrush(color);
		}

		_fileName.FileName = fileObject.Name ?? string.Empty;
		_size.Text         = Converter.ConvertBytes(fileObject.SizeOnDisk, 2, true);

		// Unanalyzed folders and nodes at MaxDepth return here, before the container is cleared.
		if (!fileObject.IsFolderAnalyzed)
			return;

		if (Level >= SharedConfig.UserSettings.TreeMapSettings.MaxDepth)
			return;

		_container.Children.Clear();
		_container.RowDefinitions.Clear();
		_container.ColumnDefinitions.Clear();
		var sizeOnDisk = fileObject.SizeOnDisk;

		// Guards the ratio division below against a zero or negative total.
		if (sizeOnDisk <= 0)
			return;

		var count = 0;

		if (fileObject.Children is not null)
		{
			// The cutoff is a fraction of this node's size: with 1,000,000 bytes and a setting of
			// 0.01 it is 10,000, and any child of 10,000 bytes or less is left out.
			var minSize = (long)(sizeOnDisk * SharedConfig.UserSettings.TreeMapSettings.IgnoreBelowPercentage);
			var filtered = new List<FileObject>();

			foreach (var child in fileObject.Children)
			{
				var childSize = child.SizeOnDisk;

				if (childSize == 0 || childSize <= minSize)
					continue;

				filtered.Add(child);
			}

			// Sorts largest first, so the biggest child gets index 0 and, at the root, the first
			// palette hue.
			filtered.Sort((left, right) => right.SizeOnDisk.CompareTo(left.SizeOnDisk));

			foreach (var child in filtered)
			{
				// The ratio becomes a star length; for example, 600 of 1000 bytes gives 0.6*. Star
				// lengths are relative, so the children kept after filtering share all of the
				// space in proportion to one another.
				AddContainer(child, (double)child.SizeOnDisk / sizeOnDisk, count);

				count++;
			}
		}
	}

	public void Clear()
	{
		_container.Children.Clear();
		_container.RowDefinitions.Clear();
		_container.ColumnDefinitions.Clear();
		_fileName.FileName = string.Empty;
		_size.Text         = string.Empty;
		_fileObject        = null;
		RemainingElements  = 0;
		RemainingSize      = 0;
	}

	private void AddContainer(FileObject child, double ratio, int count)
	{
		// A vertical node lays its children out side by side in columns; otherwise it stacks them
		// in rows. The child node gets the opposite orientation.
		var length = new GridLength(ratio, GridUnitType.Star);

		if (IsVertical)
			_container.ColumnDefinitions.Add(new ColumnDefinition { Width = length });
		else
			_container.RowDefinitions.Add(new RowDefinition { Height = length });

		// Top-level branches each take a distinct hue so the map reads as a
		// categorical palette; descendants inherit their branch's hue and get
		// progressively lighter, so membership "light up" together.
		var node = new TreeMapNodeControl
		               {
			               Level      = Level + 1,
			               IsVertical = !IsVertical,
			               Hue        = Level == 0
				               ? count % ChartTheme.BranchPalette.Length
				               : Hue,
		               };

		// The node is placed in the visual tree before its own Update runs, so its recursive
		// layout happens inside this container.
		_container.Children.Add(node);

		if (IsVertical)
			Grid.SetColumn(node, count);
		else
			Grid.SetRow(node, count);

		// Recurses into the child, which builds its own children until MaxDepth, a zero size or an
		// unanalyzed folder stops it.
		node.Update(child);
	}

	private void Fill_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
	{
		// Clicks on a node that has no file object, before Update or after Clear, are ignored and
		// not marked handled.
		if (_fileObject is not FileObject fileObject)
			return;

		if (fileObject.IsFolder)
		{
			// Single click navigates (like treeview path navigation), double
			// click expands the children below the selected folder.
			if (e.ClickCount == 1)
			{
				// Only a single click on a folder is handled here. A double click on a folder
				// falls through to the return without setting Handled.
				ContentPane.Of(this)?.ShowFolderInResult(fileObject);
				e.Handled = true;
			}

			return;
		}

		// Only double click will perform an action! Frequently disks are mounted as
		// drives or folders of the disk - and this control on top would open the file
		// rather then navigating into thd drive or disk folder!
		if (e.ClickCount > 1)
		{
			// The wait cursor is disposed at the end of the if block, after the open call returns.
			using var cursor = new WaitCursor();
			MainWindow.Instance?.DiskCommanderContent.OpenFileOrFolderInList(fileObject, Main.Content.SelectedFolderSourceType.DataGrid);
		}

		// Marked handled for single clicks on files too, so they do nothing and do not bubble to
		// enclosing nodes.
		e.Handled = true;
	}

	/// <summary>Hover/selection is routed through the owning chart so the map
	/// always carries a single, shared selection state.</summary>
	private static TreeMapChartControl? MapOf(DependencyObject node)
	{
		// Walks up the visual tree from a nested node until it reaches the chart, and returns null
		// if there is none.
		while (node is not null && node is not TreeMapChartControl)
			node = VisualTreeHelper.GetParent(node);

		return node as TreeMapChartControl;
	}

	private void Fill_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
	{
		if (_fileObject is not FileObject fileObject)
			return;

		if (MainWindow.Instance is null)
			return;

		var map = MapOf(this);

		// The selection is replaced only when the chart already has a selected item; otherwise it
		// is left unset.
		if (map is not null && map.SelectedItem is not null)
			map.SelectedItem = fileObject;

		// The menu is built for a one-item collection holding just this node's file object.
		var contextMenu = MainWindow.Instance.DiskCommanderContent.Menus.GetContextMenu(ContextMenuType.TreeMap, new Logic.FileObjectCollection { fileObject });

		if (contextMenu is not null)
		{
			// Anchored to the inner fill border. The event is marked handled only when a menu was
			// actually opened, so a null menu lets the click bubble to the enclosing node.
			contextMenu.PlacementTarget = _fill;
			contextMenu.IsOpen          = true;
			e.Handled                   = true;
		}
	}

	#endregion
}
