using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskStat.WinApp.Main;
using MelsaRa.Shared.Lib.UI.Dialogs;

namespace MelsaRa.DiskStat.WinApp.Behaviors;

/// <summary>
/// Behavior for IgnoreCtrlTab , ignores the ctrl + tab keys e.g used for the main window
/// </summary>
public static class IgnoreCtrlTabBehaviour
{
    // Using a DependencyProperty as the backing store for Enabled.
    // This enables animation, styling, binding, etc...
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(IgnoreCtrlTabBehaviour), new FrameworkPropertyMetadata(false, OnEnabledSet));

    public static void SetEnabled(DependencyObject depObj, bool value)
    {
        depObj.SetValue(EnabledProperty, value);
    }

    private static void OnEnabledSet(DependencyObject depObj, DependencyPropertyChangedEventArgs args)
    {
        if (depObj is UIElement ui)
        {
            // A handler is added every time the property changes, even when it is set to false,
            // and none is ever removed.
            ui.PreviewKeyDown += (object sender, KeyEventArgs e) =>
            {
                // The flag test lets Ctrl+Tab be swallowed even when Shift or Alt is also held.
                if (e.Key == Key.Tab && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                {
                    e.Handled = true;
                }
            };
        }
    }
}

/// <summary>
/// Behavior for TabItem visibility management with close buttons
/// </summary>
public static class TabItemVisibilityBehavior
{
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(TabItemVisibilityBehavior),
            new FrameworkPropertyMetadata(false, OnEnabledChanged));

    public static readonly DependencyProperty FileListTabItemProperty =
        DependencyProperty.RegisterAttached("FileListTabItem", typeof(TabItem), typeof(TabItemVisibilityBehavior),
            new FrameworkPropertyMetadata(null));

    public static void SetEnabled(DependencyObject element, bool value)
    {
        element.SetValue(EnabledProperty, value);
    }

    public static bool GetEnabled(DependencyObject element)
    {
        return (bool)element.GetValue(EnabledProperty);
    }

    public static void SetFileListTabItem(DependencyObject element, TabItem value)
    {
        element.SetValue(FileListTabItemProperty, value);
    }

    public static TabItem? GetFileListTabItem(DependencyObject element)
    {
        return (TabItem?)element.GetValue(FileListTabItemProperty);
    }

    private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is TabControl tabControl)
        {
            if ((bool)e.NewValue)
            {
                // Setting Enabled to false removes the same handlers, so toggling does not stack
                // subscriptions.
                tabControl.Loaded += OnTabControlLoaded;
                tabControl.SelectionChanged += OnTabControlSelectionChanged;
            }
            else
            {
                tabControl.Loaded -= OnTabControlLoaded;
                tabControl.SelectionChanged -= OnTabControlSelectionChanged;
            }
        }
    }

    private static void OnTabControlLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is TabControl tabControl)
        {
            AttachCloseButtonHandlers(tabControl);
            UpdateTabItemsVisibility(tabControl);
        }
    }

    private static void OnTabControlSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is TabControl tabControl)
        {
            UpdateTabItemsVisibility(tabControl);
            // Ensure close buttons are attached for any newly visible tabs
            foreach (var item in tabControl.Items.OfType<TabItem>())
            {
                if (item.Visibility == Visibility.Visible)
                {
                    AttachCloseButtonHandler(item);
                }
            }
        }
    }

    private static void AttachCloseButtonHandlers(TabControl tabControl)
    {
        // Attach handlers to all close buttons in the tab headers
        foreach (var item in tabControl.Items.OfType<TabItem>())
        {
            // Unsubscribe first to prevent duplicate subscriptions when
            // AttachCloseButtonHandlers is called multiple times
            item.Loaded -= OnTabItemLoaded;
            // Removing before adding keeps one subscription per item when this runs again on a
            // later Loaded event.
            item.Loaded += OnTabItemLoaded;

            // Also attach handler for when tab becomes visible (e.g., ExportTab restored from Service Tab)
            item.IsVisibleChanged -= OnTabItemIsVisibleChanged;
            item.IsVisibleChanged += OnTabItemIsVisibleChanged;

            // Try to attach if already loaded and visible
            if (item.IsLoaded && item.Visibility == Visibility.Visible)
            {
                AttachCloseButtonHandler(item);
            }
        }
    }

    private static void OnTabItemIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is TabItem tabItem && tabItem.Visibility == Visibility.Visible)
        {
            AttachCloseButtonHandler(tabItem);
        }
    }

    private static void OnTabItemLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is TabItem tabItem)
        {
            AttachCloseButtonHandler(tabItem);
        }
    }

    private static void AttachCloseButtonHandler(TabItem tabItem)
    {
        // Force template application if needed (after visibility restoration)
        tabItem.ApplyTemplate();

        // The close button is found by the name "CloseButton" in the tab item's template.
        var closeButton = FindVisualChild<Button>(tabItem, "CloseButton");

        if (closeButton != null)
        {
            AttachHandlersToButton(closeButton);
        }
        else
        {
            // Retry after layout
            tabItem.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                var btn = FindVisualChild<Button>(tabItem, "CloseButton");
                if (btn != null)
                {
                    AttachHandlersToButton(btn);
                }
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }

    private static void AttachHandlersToButton(Button closeButton)
    {
        // Attach click handler
        closeButton.Click -= OnCloseButtonClick;
        // Handlers are removed before being added, because this runs on every load, visibility
        // change and selection change.
        closeButton.Click += OnCloseButtonClick;

        // Attach mouse down handler to prevent tab selection when clicking close button
        closeButton.PreviewMouseDown -= OnCloseButtonPreviewMouseDown;
        closeButton.PreviewMouseDown += OnCloseButtonPreviewMouseDown;
    }

    private static void OnCloseButtonPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Mark as handled to prevent the tab from being selected when clicking close button
        e.Handled = true;

        if (sender is Button closeButton)
        {
            // Closing already happens on mouse down, and marking it handled also keeps the later
            // Click from starting a second close.
            CloseTab(closeButton);
        }
    }

    private static void OnCloseButtonClick(object sender, RoutedEventArgs e)
    {
        // Mark event as handled to prevent it from bubbling to the tab
        e.Handled = true;

        if (sender is Button closeButton)
        {
            CloseTab(closeButton);
        }
    }

    private static void CloseTab(Button closeButton)
    {
        // Find parent TabItem
        TabItem? tabItem = FindParent<TabItem>(closeButton);
        TabControl? tabControl = FindParent<TabControl>(closeButton);

        if (tabItem != null && tabControl != null)
        {
            TabItem? fileListTab = GetFileListTabItem(tabControl);
            // The file list tab can never be closed by its close button.
            if (fileListTab != null && tabItem == fileListTab)
            {
                return;
            }

            // Check if this is the last visible tab and an analysis scan is scheduled/running
            if (ShouldPromptForAnalysisCancellation(tabControl))
            {
                // When the user declines, the tab stays open and the analysis continues.
                if (!ConfirmAnalysisCancellation())
                {
                    return;
                }

                CancelAnalysisIfNeeded();
            }

            // Hide the tab
            tabItem.Visibility = Visibility.Collapsed;

            // If this was the selected tab, select another visible tab
            if (tabItem.IsSelected && fileListTab != null)
            {
                fileListTab.IsSelected = true;
            }

            // Update tab items visibility (hide headers if only one visible)
            UpdateTabItemsVisibility(tabControl);
        }
    }

    private static bool ShouldPromptForAnalysisCancellation(TabControl tabControl)
    {
        if (!FileObject.IsAnyScanRunningOrScheduled)
            return false;

        if (!IsLastVisibleTab(tabControl))
            return false;

        // When the user chose not to be asked, the scan is cancelled here directly and no prompt
        // appears.
        if (SharedConfig.UserSettings.DoNotAskCancelAnalysis)
        {
            CancelAnalysisIfNeeded();
            return false;
        }

        return true;
    }

    private static void CancelAnalysisIfNeeded()
    {
        MainWindow.Instance?.CancelScan();
    }

    private static bool IsLastVisibleTab(TabControl tabControl)
    {
        TabItem? fileListTab = GetFileListTabItem(tabControl);
        var visibleTabs = tabControl.Items.OfType<TabItem>()
            .Count(t => t.Visibility == Visibility.Visible && t != fileListTab);

        // The file list tab is left out of the count, so the prompt appears when at most one other
        // tab is still visible.
        return visibleTabs <= 1;
    }

    private static bool ConfirmAnalysisCancellation()
    {
        var result = MessageBoxEx.Show(
            Properties.Resources.TabClose_CancelAnalysis_Message,
            Properties.Resources.TabClose_CancelAnalysis_Title,
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            showDoNotAskAgain: true, allowSave: false);

        // The do-not-ask choice is saved only with a Yes, because the stored setting means "cancel
        // without asking".
        if (result.CheckBoxChecked && result.Result == MessageBoxResult.Yes)
        {
            SharedConfig.UserSettings.DoNotAskCancelAnalysis = true;
        }

        return result.Result == MessageBoxResult.Yes;
    }

    private static void UpdateTabItemsVisibility(TabControl tabControl)
    {
        // Headers are always visible - close buttons handle tab management
    }

    private static void HideTabHeaders(TabControl tabControl, bool hide)
    {
        // Find the header panel (DockPanel with Name="HeaderPanel" in template)
        var headerPanel = FindVisualChild<DockPanel>(tabControl, "HeaderPanel");
        if (headerPanel != null)
        {
            headerPanel.Visibility = hide ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    /// <summary>
    /// Shows a tab item and selects it. TabItem headers are always visible.
    /// </summary>
    /// <param name="tabControl">The tab control containing the tab item.</param>
    /// <param name="tabItem">The tab item to show.</param>
    public static void ShowTabItem(TabControl? tabControl, TabItem? tabItem)
    {
        if (tabControl == null || tabItem == null)
        {
            return;
        }

        // Show the tab item
        if (tabItem.Visibility != Visibility.Visible)
        {
            tabItem.Visibility = Visibility.Visible;
        }

        tabItem.IsSelected = true;

        // Ensure close button handlers are attached
        AttachCloseButtonHandler(tabItem);

        // Update tab items visibility (headers are always visible)
        UpdateTabItemsVisibility(tabControl);
    }

    #region Visual Tree Helpers

    private static T? FindVisualChild<T>(DependencyObject? parent, string? name = null) where T : DependencyObject
    {
        if (parent == null) return null;

        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);

            if (child is T result)
            {
                // A null or empty name matches the first child of type T; a named search needs a
                // FrameworkElement with that exact Name.
                if (string.IsNullOrEmpty(name) || (child is FrameworkElement fe && fe.Name == name))
                {
                    return result;
                }
            }

            // The search goes depth first, so a match deep in an earlier child wins over a later
            // sibling.
            var childResult = FindVisualChild<T>(child, name);
            if (childResult != null)
            {
                return childResult;
            }
        }

        return null;
    }

    private static T? FindParent<T>(DependencyObject child) where T : DependencyObject
    {
        var parent = VisualTreeHelper.GetParent(child);

        while (parent != null)
        {
            if (parent is T result)
            {
                return result;
            }

            parent = VisualTreeHelper.GetParent(parent);
        }

        return null;
    }

    #endregion
}
