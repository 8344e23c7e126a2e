using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MelsaRa.DiskCommander.WinApp.Behaviors;

/// <summary>
/// Attached behavior to handle TabItem visibility when using Visibility.Collapsed
/// This works around the WPF TabControl limitation where it only checks IsVisible, not Visibility
/// </summary>
public static class TabItemVisibilityBehavior
{
    /// <summary>
    /// Setting Enabled to true subscribes the control's Loaded and SelectionChanged handlers, and
    /// false unsubscribes them. Elements other than a TabControl accept the value without effect.
    /// </summary>
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached(
            "Enabled",
            typeof(bool),
            typeof(TabItemVisibilityBehavior),
            new FrameworkPropertyMetadata(false, OnEnabledChanged));

    public static void SetEnabled(DependencyObject element, bool value) =>
        element.SetValue(EnabledProperty, value);

    public static bool GetEnabled(DependencyObject element) =>
        (bool)element.GetValue(EnabledProperty);

    /// <summary>
    /// Attached property to mark which TabItem is the FileListTabItem (first tab)
    /// </summary>
    public static readonly DependencyProperty FileListTabItemProperty =
        DependencyProperty.RegisterAttached(
            "FileListTabItem",
            typeof(TabItem),
            typeof(TabItemVisibilityBehavior),
            new FrameworkPropertyMetadata(default(TabItem)));

    public static void SetFileListTabItem(DependencyObject element, TabItem? value) =>
        element.SetValue(FileListTabItemProperty, value);

    public static TabItem? GetFileListTabItem(DependencyObject element) =>
        (TabItem?)element.GetValue(FileListTabItemProperty);

    private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is TabControl tabControl)
        {
            if ((bool)e.NewValue)
            {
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

    /// <summary>
    /// Loaded can fire more than once for the same control, which is why the attach steps below
    /// remove a handler before adding it again.
    /// </summary>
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
            // Update headers visibility when selection changes
            UpdateTabItemsVisibility(tabControl);

            // Also update close button handlers after visibility change
            foreach (var tabItem in tabControl.Items.OfType<TabItem>())
            {
                // Collapsed tabs have no rendered header, so their close button can't be found
                // here. They get it later through IsVisibleChanged or ShowTabItem.
                if (tabItem.Visibility == Visibility.Visible)
                {
                    AttachCloseButtonHandler(tabItem);
                }
            }
        }
    }

    private static void AttachCloseButtonHandlers(TabControl tabControl)
    {
        // Attach handlers to all TabItems
        foreach (var tabItem in tabControl.Items.OfType<TabItem>())
        {
            // Remove first to avoid duplicate subscriptions
            tabItem.Loaded -= OnTabItemLoaded;
            // The Loaded and IsVisibleChanged hooks cover tabs whose header isn't realized yet. A
            // tab that is already loaded and visible is attached right away.
            tabItem.Loaded += OnTabItemLoaded;
            tabItem.IsVisibleChanged -= OnTabItemIsVisibleChanged;
            tabItem.IsVisibleChanged += OnTabItemIsVisibleChanged;
            if (tabItem.IsLoaded && tabItem.Visibility == Visibility.Visible)
            {
                AttachCloseButtonHandler(tabItem);
            }
        }
    }

    private static void OnTabItemIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // IsVisible also turns false when an ancestor is hidden, so only a tab whose own
        // Visibility is Visible gets the handler.
        if (sender is TabItem { Visibility: Visibility.Visible } tabItem)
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

    /// <summary>
    /// Can be called repeatedly for the same tab, because AttachHandlersToButton removes each
    /// handler before adding it.
    /// </summary>
    private static void AttachCloseButtonHandler(TabItem tabItem)
    {
        // Apply template first to ensure the visual tree is built
        tabItem.ApplyTemplate();

        // Find the close button - it may be inside a Grid in the header
        var closeButton = FindVisualChild<Button>(tabItem, "CloseButton");
        if (closeButton != null)
        {
            AttachHandlersToButton(closeButton);
        }
        else
        {
            // If button not found, it might not be rendered yet
            // Try again after a short delay
            tabItem.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
            {
                // This second lookup runs once, at Loaded priority. If the button is still
                // missing, no further attempt is made.
                var btn = FindVisualChild<Button>(tabItem, "CloseButton");
                if (btn != null)
                {
                    AttachHandlersToButton(btn);
                }
            });
        }
    }

    private static void AttachHandlersToButton(Button closeButton)
    {
        // Remove first to avoid duplicate subscriptions (OnTabControlLoaded can run multiple times)
        closeButton.Click -= OnCloseButtonClick;
        closeButton.Click += OnCloseButtonClick;

        closeButton.PreviewMouseDown -= OnCloseButtonPreviewMouseDown;
        closeButton.PreviewMouseDown += OnCloseButtonPreviewMouseDown;
    }

    /// <summary>
    /// Reacts to any mouse button, not just the left one, because PreviewMouseDown is not filtered
    /// by button.
    /// </summary>
    private static void OnCloseButtonPreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Mark as handled to prevent tab selection
        e.Handled = true;

        if (sender is Button closeButton)
        {
            CloseTab(closeButton);
        }
    }

    private static void OnCloseButtonClick(object sender, RoutedEventArgs e)
    {
        // Handle here too as a backup
        e.Handled = true;

        if (sender is Button closeButton)
        {
            CloseTab(closeButton);
        }
    }

    private static void CloseTab(Button closeButton)
    {
        // If the button isn't inside both a TabItem and a TabControl, nothing happens.
        var tabItem = FindParent<TabItem>(closeButton);
        var tabControl = FindParent<TabControl>(closeButton);
        if (tabItem != null && tabControl != null)
        {
            // Don't allow closing the FileListTabItem (first tab) - it should never be closable
            var fileListTabItem = GetFileListTabItem(tabControl);
            if (fileListTabItem != null && tabItem == fileListTabItem)
            {
                return;
            }

            // Cancel running analysis if the last tab is being closed
            if (ShouldPromptForAnalysisCancellation(tabControl))
            {
                // Only reached when asking is needed. With DoNotAskCancelAnalysis set, the check
                // has already cancelled silently and returned false. Answering No leaves the tab
                // open and the scan running.
                if (!ConfirmAnalysisCancellation())
                    return;

                CancelAnalysisIfNeeded();
            }

            // Hide the tab using Collapsed visibility (not IsVisible=false)
            // This works around WPF TabControl limitation that only checks IsVisible, not Visibility
            tabItem.Visibility = Visibility.Collapsed;

            // If the closed tab was selected, select FileListTabItem instead of another tab
            if (tabItem.IsSelected && fileListTabItem != null)
            {
                // Without a marked file list tab, the selection is left as it is.
                fileListTabItem.IsSelected = true;
            }

            // Update the visibility of tab items
            UpdateTabItemsVisibility(tabControl);
        }
    }

    /// <summary>
    /// Has a side effect: with DoNotAskCancelAnalysis set, it cancels the scan itself and returns
    /// false, so the caller never prompts.
    /// </summary>
    private static bool ShouldPromptForAnalysisCancellation(TabControl tabControl)
    {
        if (!FileObject.IsAnyScanRunningOrScheduled)
            return false;

        if (!IsLastVisibleTab(tabControl))
            return false;

        if (MelsaRa.DiskCommander.LibEngine.Configuration.SharedConfig.UserSettings.DoNotAskCancelAnalysis)
        {
            // User permanently skipped the question: we cancel directly and silently
            CancelAnalysisIfNeeded();
            return false;
        }

        return true;
    }

    /// <summary>
    /// Nothing happens when there is no main window instance.
    /// </summary>
    private static void CancelAnalysisIfNeeded()
    {
        // Reuse the main window's cancel logic to keep behavior consistent (folder sizes, refresh, result restoration...)
        Main.MainWindow.Instance?.CancelScan();
    }

    private static bool IsLastVisibleTab(TabControl tabControl)
    {
        var fileListTabItem = GetFileListTabItem(tabControl);
        // Counted before the closing tab is collapsed, so that tab is included. File list plus one
        // result tab gives 1, which is last; two result tabs give 2, which is not last; 0 also
        // counts as last.
        return tabControl.Items
            .OfType<TabItem>()
            .Count(t => t.Visibility == Visibility.Visible && t != fileListTabItem) <= 1;
    }

    private static bool ConfirmAnalysisCancellation()
    {
        var (result, donotAskAgain) = Shared.Lib.UI.Dialogs.MessageBoxEx.Show(
            Properties.Resources.TabClose_CancelAnalysis_Message,
            Properties.Resources.TabClose_CancelAnalysis_Title,
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            showDoNotAskAgain: true,
            allowSave: false);

        // Saved only with a Yes: from then on the silent path always cancels, so a No must not be
        // stored there.
        if (donotAskAgain && result == MessageBoxResult.Yes)
            MelsaRa.DiskCommander.LibEngine.Configuration.SharedConfig.UserSettings.DoNotAskCancelAnalysis = true;

        // Any result other than Yes keeps the scan running.
        return result == MessageBoxResult.Yes;
    }

    private static void UpdateTabItemsVisibility(TabControl tabControl)
    {
    }

    private static void HideTabHeaders(TabControl tabControl, bool hide)
    {
        // Hide/show the DockPanel containing the headers
        var headerPanel = FindVisualChild<DockPanel>(tabControl, "HeaderPanel");
        if (headerPanel != null)
        {
            headerPanel.Visibility = hide ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    /// <summary>
    /// Shows a TabItem in the TabControl (restores visibility)
    /// </summary>
    public static void ShowTabItem(TabControl tabControl, TabItem tabItem)
    {
        if (tabControl == null || tabItem == null)
            return;

        // Restore visibility
        if (tabItem.Visibility != Visibility.Visible)
        {
            tabItem.Visibility = Visibility.Visible;
        }

        // Select the tab
        tabItem.IsSelected = true;

        // Attach close button handler if not already attached (after a short delay to ensure rendering)
        AttachCloseButtonHandler(tabItem);

        // Update visibility
        UpdateTabItemsVisibility(tabControl);
    }

    // Helper method to find visual child by name
    private static T? FindVisualChild<T>(DependencyObject? parent, string? name = null) where T : DependencyObject
    {
        if (parent == null)
            return null;

        // Depth-first and pre-order, and the first match wins. A T whose name differs still has
        // its children searched. A name only matches a FrameworkElement.
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);

            if (child is T result)
            {
                if (string.IsNullOrEmpty(name) || (child is FrameworkElement fe && fe.Name == name))
                    return result;
            }

            var descendant = FindVisualChild<T>(child, name);
            if (descendant != null)
                return descendant;
        }

        return null;
    }

    // Helper method to find parent of specific type
    private static T? FindParent<T>(DependencyObject child) where T : DependencyObject
    {
        // Starts above the given element, so the element itself is never returned. Yields null
        // once the visual root is passed.
        var parent = VisualTreeHelper.GetParent(child);
        while (parent != null)
        {
            if (parent is T result)
                return result;
            parent = VisualTreeHelper.GetParent(parent);
        }
        return null;
    }
}
