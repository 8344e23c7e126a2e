using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using MelsaRa.DiskCommander.WinApp.UI.MainControls;
using MainW = MelsaRa.DiskCommander.WinApp.Main.MainWindow;
using ShareResources = MelsaRa.Shared.Lib.UI.Properties.Resources;

namespace MelsaRa.DiskCommander.WinApp.UI.Controls;

/// <summary>
/// The in-pane lens switcher: one segment per tab, with the tab's icon, its name and a lock
/// when the tab's page is premium-locked. A tab over two lenses gets a small switch between
/// them in the sub-row, and the Largest Files side adds a changed-date filter chip. Segments
/// that do not fit fold into an overflow button. The bar only switches lenses.
/// </summary>
public partial class AnalysisLensBar : UserControl
{
	private const string Intro = "pack://application:,,,/Resources/artwork/intro/";
	private const string Nav = "pack://application:,,,/Resources/artwork/navigation/";
	private const string SharedIcons = "pack://application:,,,/MelsaRa.Shared.Lib.Images;component/Resources/icons/";

	public static readonly DependencyProperty ActiveLensProperty = DependencyProperty.Register(
		nameof(ActiveLens), typeof(Logic.Navigation.AnalysisLens), typeof(AnalysisLensBar),
		new PropertyMetadata(Logic.Navigation.AnalysisLens.Overview));

	/// <summary>
	/// The tabs in order: one lens per tab, or two lenses that the sub-row switches between.
	/// A change of <see cref="LensTab.Group"/> between neighbours leaves a gap.
	/// </summary>
	private static readonly LensTab[] Tabs = [
		new(new[] { Logic.Navigation.AnalysisLens.Overview }, Nav + "analysis.png",
			() => Properties.Resources.Analysis_Lens_Overview, 0),
		new(new[] { Logic.Navigation.AnalysisLens.LargestFiles, Logic.Navigation.AnalysisLens.LargestFolders },
			Intro + "largefiles.png", () => Properties.Resources.Lens_Largest, 1,
			new Func<string>[] { () => Properties.Resources.Lens_Largest_Files, () => Properties.Resources.Lens_Largest_Folders }),
		new(new[] { Logic.Navigation.AnalysisLens.Sunburst, Logic.Navigation.AnalysisLens.TreeMap },
			SharedIcons + "viewtiles.png", () => Properties.Resources.Lens_Map, 2,
			new Func<string>[] { () => Properties.Resources.TabItem_Sunburst, () => Properties.Resources.TabItem_TreeMap }),
		new(new[] { Logic.Navigation.AnalysisLens.FileTypes }, SharedIcons + "viewsmallicons.png",
			() => Properties.Resources.TabItem_FileTypeStats, 2),
		new(new[] { Logic.Navigation.AnalysisLens.Age }, Nav + "age.png", () => Properties.Resources.Lens_Age, 2)];

	/// <summary>Which lens a two-lens tab opens: its last-picked side, keyed by the tab's
	/// first lens.</summary>
	private static readonly Dictionary<Logic.Navigation.AnalysisLens, Logic.Navigation.AnalysisLens>
		LastSide = [];

	/// <summary>The lens currently shown; the active tab is derived from it.</summary>
	public Logic.Navigation.AnalysisLens ActiveLens
	{
		get => (Logic.Navigation.AnalysisLens)GetValue(ActiveLensProperty);
		set => SetValue(ActiveLensProperty, value);
	}

	/// <summary>
	/// The lens a tab opens: for a two-lens tab its remembered side, otherwise, or when none
	/// is remembered yet, its first lens.
	/// </summary>
	private static Logic.Navigation.AnalysisLens TargetOf(LensTab tab) =>
		tab.Lenses.Length > 1 && LastSide.TryGetValue(tab.Lenses[0], out Logic.Navigation.AnalysisLens side)
			? side : tab.Lenses[0];

	/// <summary>The tab that contains the active lens, if any.</summary>
	private LensTab? ActiveTab => Array.Find(Tabs, tab => Array.IndexOf(tab.Lenses, ActiveLens) >= 0);

	/// <summary>One entry per tab segment with its header; the overflow menu reads the same
	/// entries.</summary>
	private readonly List<(Button Tab, LensTab Data, string Header)> _segments = [];

	public AnalysisLensBar()
	{
		InitializeComponent();

		// Segments and the sub-row are built on first load.
		Loaded += (_, _) =>
		{
			BuildSegments();
			BuildSubRow();
			// The side is remembered after the build, so a tab already open on its second lens
			// reopens that lens later.
			RememberSide();
		};

		IsVisibleChanged += (_, e) =>
		{
			if (e.NewValue is bool visible && visible)
			{
				// Showing the bar again refreshes the remembered side and the filter chip.
				RememberSide();
				RefreshChangedChip();
			}
		};
	}

	private bool _built;

	/// <summary>The tab segments in order, built once, followed by the overflow button.</summary>
	private void BuildSegments()
	{
		// Segments are built only once, so the active segment, its weight and its click handlers
		// are fixed at the first load. Later changes to ActiveLens do not rebuild them.
		if (_built) return;
		_built = true;

		// A new group gets a gap on the left edge of its first segment; null before the
		// first row keeps the bar's left edge flat.
		int? previousGroup = null;
		foreach (LensTab tab in Tabs)
		{
			bool active = Array.IndexOf(tab.Lenses, ActiveLens) >= 0;
			// The lock follows the tab item of the tab's first lens; clicks open TargetOf.
			Logic.Navigation.AnalysisLens target = tab.Lenses[0];
			Func<string> header = tab.Header;
			Grid layout = new() { VerticalAlignment = VerticalAlignment.Center };
			ContentFontScaleManager.ShareBaseline(layout);
			// A hidden SemiBold copy of the header shares the Grid cell with the visible text. The
			// cell is always as wide as the bold text, so a segment keeps its width whether or not
			// it is active.
			layout.Children.Add(new TextBlock
			{
				Text = header(),
				FontWeight = FontWeights.SemiBold,
				Visibility = Visibility.Hidden
			});
			// The visible copy changes weight with the active state. It is drawn over the hidden
			// copy and centred in the same width.
			layout.Children.Add(FollowsButton(new TextBlock
			{
				Text = header(),
				FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal,
				HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment = VerticalAlignment.Center
			}));
			StackPanel content = new() { Orientation = Orientation.Horizontal };
			Image artwork = DiskStatisticsControl.ArtworkImage(tab.Artwork, 18);
			artwork.Margin = new Thickness(0, 0, 7, 0);
			content.Children.Add(artwork);
			content.Children.Add(layout);
			// A tab whose page is premium-locked carries a lock.
			MelsaRa.Shared.Lib.UI.Controls.SideNavigationTabItem? tabItem =
				MainW.Instance?.DiskCommanderContent?.GetTabItem(
					new Logic.Navigation.ResultDestination(Logic.Navigation.ResultKind.Analysis, null, target));
			if (tabItem is not null)
			{
				ContentControl tabLock = CreateLockIcon();
				tabLock.Margin = new Thickness(6, 0, 0, 0);
				tabLock.SetBinding(VisibilityProperty, new Binding(nameof(MelsaRa.Shared.Lib.UI.Controls.SideNavigationTabItem.IsLocked))
				{
					Source = tabItem,
					Converter = new BooleanToVisibilityConverter()
				});
				content.Children.Add(tabLock);
			}

			Button button = new()
			{
				Content = content,
				Style = (Style)FindResource("LensSegmentStyle"),
				Tag = active ? "Active" : null,
				IsHitTestVisible = !active
			};
			if (!active)
			{
				button.Click += (_, _) => Navigate(TargetOf(tab));
			}
			else
			{
				// Only the active segment is handed to LensPanel as PinnedChild. At most one tab
				// matches ActiveLens.
				LensPanel.PinnedChild = button;
			}

			// A gap goes only between neighbours whose Group differs. With the groups 0, 1, 2, 2,
			// 2, Largest and Map get an 18-unit left margin, and File types and Age do not.
			if (previousGroup is int priorGroup && priorGroup != tab.Group)
			{
				button.Margin = new Thickness(18, 0, 2, 0);
			}
			previousGroup = tab.Group;

			LensOverflowPanel.SetGroup(button, tab.Group);
			// The header text is read once here, so the overflow menu shows the same text as the
			// segment.
			_segments.Add((button, tab, header()));
			LensPanel.Children.Add(button);
		}

		BuildOverflowButton();
	}

	/// <summary>Remembers the active side of a two-lens tab, so the tab reopens that side.</summary>
	private void RememberSide()
	{
		if (ActiveTab is { Lenses: { Length: > 1 } } active)
		{
			// The key is the tab's first lens, the same key TargetOf looks up. For example,
			// LargestFolders is stored under LargestFiles.
			LastSide[active.Lenses[0]] = ActiveLens;
		}
	}

	/// <summary>The sub-row: the switch between the active tab's two lenses, one Button per
	/// side wrapped in a bordered strip so they read as one control.</summary>
	private void BuildSubRow()
	{
		// The sub-row is built once. A second Loaded event finds it filled and returns early.
		if (SubRow.Children.Count > 0)
		{
			return;
		}

		// Only a tab with side labels gets a sub-row. Otherwise SubRow stays Collapsed, as set in
		// the XAML.
		if (ActiveTab is not { Sides: { } sides } active)
		{
			return;
		}

		StackPanel options = new() { Orientation = Orientation.Horizontal };
		// The loop stops at the shorter of Lenses and Sides, so a side without a label gets no
		// button.
		for (int i = 0; i < active.Lenses.Length && i < sides.Length; i++)
		{
			Logic.Navigation.AnalysisLens side = active.Lenses[i];
			bool sideActive = side == ActiveLens;
			Button button = new()
			{
				Content = FollowsButton(new TextBlock
				{
					Text = sides[i](),
					VerticalAlignment = VerticalAlignment.Center
				}),
				Style = (Style)FindResource("LensSwitchStyle"),
				Tag = sideActive ? "Active" : null,
				IsHitTestVisible = !sideActive
			};
			if (i > 0)
			{
				// Every side after the first gets only a left border. This draws one divider
				// between neighbours inside the strip's own 1-unit border.
				button.BorderThickness = new Thickness(1, 0, 0, 0);
			}

			if (!sideActive)
			{
				button.Click += (_, _) => Navigate(side);
			}

			AutomationProperties.SetName(button, sides[i]());
			options.Children.Add(button);
		}

		Border strip = new()
		{
			Child = options,
			BorderThickness = new Thickness(1),
			CornerRadius = new CornerRadius(4),
			ClipToBounds = true,
			SnapsToDevicePixels = true,
			VerticalAlignment = VerticalAlignment.Center
		};
		strip.SetResourceReference(Border.BorderBrushProperty, "DividerStrongBrush");
		SubRow.Children.Add(strip);

		// The Largest Files side adds the changed-date filter chip.
		if (ActiveLens == Logic.Navigation.AnalysisLens.LargestFiles)
		{
			_changedChip = new Button { Style = (Style)FindResource("LensChipStyle") };
			_changedChip.Click += (_, _) => ShowChangedMenu();
			SubRow.Children.Add(_changedChip);
			RefreshChangedChip();
		}

		SubRow.Visibility = Visibility.Visible;
	}

	private Button? _changedChip;

	/// <summary>The chip mirrors the Largest Files page's filter state: the bucket's age-chart
	/// label when a bucket is active, "Unchanged for 2+ years" when the flag is on, the idle
	/// label otherwise.</summary>
	private void RefreshChangedChip()
	{
		if (_changedChip is null)
		{
			return;
		}

		LargestFilesControl? list =
			Main.ContentPane.Of(this)?.LargestFilesIfBuilt;
		bool unchanged = list?.OnlyUnchanged == true;
		// An active bucket takes precedence over the two-year flag when the label is chosen.
		string label = list?.ChangedBucket is { } bucket
			? string.Format(CultureInfo.CurrentCulture,
				Properties.Resources.Lens_Changed_Bucket, Charts.FileAgeChartControl.LabelOf(bucket))
			: unchanged
				? Properties.Resources.Lens_Changed_TwoYears
				: Properties.Resources.Lens_Changed_Any;
		_changedChip.Content = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Children =
			{
				FollowsButton(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center }),
				FollowsButton(new TextBlock
				{
					Text = "\uE70D",
					FontFamily = new FontFamily("Segoe MDL2 Assets"),
					FontSize = 9,
					Margin = new Thickness(6, 1, 0, 0),
					VerticalAlignment = VerticalAlignment.Center
				})
			}
		};
		// The chip is marked Active when either filter is set, which is the same test used to pick
		// the label.
		_changedChip.Tag = list?.ChangedBucket is not null || unchanged ? "Active" : null;
		// The automation name follows the label.
		AutomationProperties.SetName(_changedChip, label);
	}

	/// <summary>The filter dropdown: the two flags, and an active bucket shown checked.</summary>
	private void ShowChangedMenu()
	{
		if (_changedChip is null || Main.ContentPane.Of(this)?.LargestFiles is not { } list)
		{
			return;
		}

		ContextMenu menu = new()
		{
			PlacementTarget = _changedChip,
			Placement = PlacementMode.Bottom
		};
		foreach ((string label, bool flag) in new[]
		{
			(Properties.Resources.Lens_Changed_Menu_Any, false),
			(Properties.Resources.Lens_Changed_Menu_TwoYears, true)
		})
		{
			MenuItem flagItem = new()
			{
				Header = label, IsCheckable = true,
				IsChecked = list.ChangedBucket is null && list.OnlyUnchanged == flag
			};
			flagItem.Click += (_, _) =>
			{
				// Picking a flag clears any bucket, so the bucket and the flag are never both
				// applied from this menu.
				list.ChangedBucket = null;
				list.OnlyUnchanged = flag;
				RefreshChangedChip();
			};
			menu.Items.Add(flagItem);
		}

		// An active bucket is listed checked and disabled beside the two flags.
		if (list.ChangedBucket is { } bucket)
		{
			// The bucket entry is disabled, so it only shows the current state. It is cleared by
			// picking one of the two flags.
			menu.Items.Add(new MenuItem
			{
				Header = Charts.FileAgeChartControl.LabelOf(bucket), IsCheckable = true,
				IsChecked = true, IsEnabled = false
			});
		}

		menu.IsOpen = true;
	}

	/// <summary>The overflow entry, last in the row: its dropdown lists the tabs that do not
	/// fit.</summary>
	private void BuildOverflowButton()
	{
		StackPanel content = new() { Orientation = Orientation.Horizontal };
		content.Children.Add(FollowsButton(new TextBlock
		{
			Text = Properties.Resources.Analysis_Lens_More,
			VerticalAlignment = VerticalAlignment.Center
		}));
		content.Children.Add(FollowsButton(new TextBlock
		{
			Text = "\uE70D",
			FontFamily = new FontFamily("Segoe MDL2 Assets"),
			FontSize = 10,
			Margin = new Thickness(6, 1, 0, 0),
			VerticalAlignment = VerticalAlignment.Center
		}));
		Button overflow = new()
		{
			Content = content,
			Style = (Style)FindResource("LensSegmentStyle")
		};
		AutomationProperties.SetName(overflow, Properties.Resources.Analysis_Lens_More);
		overflow.Click += (_, _) => ShowOverflowMenu(overflow);
		LensPanel.Children.Add(overflow);
		// LensPanel is given the overflow button, which is also added last among its children.
		LensPanel.OverflowButton = overflow;
	}

	/// <summary>The segments that do not fit, as menu items in tab order; clicking one
	/// navigates like the segment would, with a lock when the tab is locked.</summary>
	private void ShowOverflowMenu(Button overflowButton)
	{
		ContextMenu menu = new()
		{
			PlacementTarget = overflowButton,
			Placement = PlacementMode.Bottom
		};
		foreach (UIElement folded in LensPanel.OverflowedChildren)
		{
			// OverflowedChildren may hold elements that are not segments, such as the overflow
			// button. Those elements have no entry and are skipped.
			int index = _segments.FindIndex(entry => entry.Tab == folded);
			if (index < 0)
			{
				continue;
			}

			(Button tab, LensTab data, string header) = _segments[index];
			// The target is resolved when the menu opens, so a two-lens tab opens its most
			// recently remembered side.
			Logic.Navigation.AnalysisLens target = TargetOf(data);
			MenuItem item = new()
			{
				Header = header,
				IsEnabled = tab.IsEnabled,
				ToolTip = tab.ToolTip
			};
			// This lets the copied tooltip still show when the item is disabled.
			ToolTipService.SetShowOnDisabled(item, true);
			// A locked lens shows its lock as the menu item's icon.
			if (MainW.Instance?.DiskCommanderContent?.GetTabItem(
				    new Logic.Navigation.ResultDestination(Logic.Navigation.ResultKind.Analysis, null, target)) is { IsLocked: true })
			{
				ContentControl itemLock = CreateLockIcon();
				itemLock.HorizontalAlignment = HorizontalAlignment.Center;
				item.Icon = itemLock;
			}

			item.Click += (_, _) => Navigate(target);
			menu.Items.Add(item);
		}

		// If nothing has folded, the menu is not opened, so the menu never appears empty.
		if (menu.Items.Count > 0)
		{
			menu.IsOpen = true;
		}
	}

	/// <summary>A button's text follows its Button's foreground (pressed, hot, and active
	/// styling), so the text states are the button's states.</summary>
	private static TextBlock FollowsButton(TextBlock text)
	{
		text.SetBinding(TextBlock.ForegroundProperty, new Binding(nameof(Control.Foreground))
		{
			RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Button), 1)
		});
		return text;
	}

	/// <summary>The premium lock badge, drawn from the PremiumLockPath template.</summary>
	private ContentControl CreateLockIcon() => new()
	{
		Width = 11,
		Height = 11,
		VerticalAlignment = VerticalAlignment.Center,
		IsTabStop = false,
		Focusable = false,
		ContentTemplate = TryFindResource("PremiumLockPath") as DataTemplate,
		ToolTip = ShareResources.PremiumDialog_Badge
	};

	/// <summary>
	/// This does nothing when the bar is not inside a ContentPane.
	/// </summary>
	private void Navigate(Logic.Navigation.AnalysisLens lens) =>
		Main.ContentPane.Of(this)?.ShowLens(lens);

	/// <summary>One tab: its lenses, artwork, header and group, and for a two-lens tab the
	/// labels of its sides.</summary>
	private sealed record LensTab(
		Logic.Navigation.AnalysisLens[] Lenses,
		string Artwork,
		Func<string> Header,
		int Group,
		Func<string>[]? Sides = null);
}
