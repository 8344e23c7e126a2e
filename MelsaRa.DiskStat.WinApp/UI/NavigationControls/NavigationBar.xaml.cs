/*
 * A breadcrumb bar with an editable path box, driven by a FolderNavigation assigned from outside.
 * UpdatePath rebuilds one breadcrumb item for each ancestor below the root, each wired to the
 * navigation's path callback. Clicking the breadcrumbs swaps in a text box holding the full path.
 * Pressing Enter submits the text with environment variables expanded, and losing focus swaps the
 * breadcrumbs back. While the user types, autocomplete offers entries from the nearest existing
 * ancestor directory. Back, forward and up buttons call Navigate, and filter changes from the
 * embedded filter control go to the main window.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using MelsaRa.DiskCommander.LibEngine.DataStructures;
using MelsaRa.DiskStat.WinApp.Main;

#pragma warning disable SA1636

namespace MelsaRa.DiskStat.WinApp.UI.NavigationControls
{
    /// <summary>
    /// Interaction logic for NavigationBar.xaml
    /// </summary>
    public partial class NavigationBar : UserControl
    {
        #region Fields

        private Filter Filter;

        #endregion Fields

        #region Properties

        public Logic.Navigation.FolderNavigation? FolderNavigation { get; set; }

        #endregion Properties

        #region Constructors

        public NavigationBar()
        {
            this.InitializeComponent();
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Does nothing until FolderNavigation is set. A null folder still becomes the current
        /// object and leaves the breadcrumbs empty.
        /// </summary>
        public void UpdatePath(FileObject? newFolder)
        {
            if (this.FolderNavigation == null)
            {
                return;
            }

            this.NavigationBarControl.Children.Clear();

            this.FolderNavigation.CurrentFileObject = newFolder;

            FileObject? views = newFolder;
            // The icon is replaced only when the new folder has one, so otherwise the previous
            // icon stays.
            if (this.FolderNavigation.CurrentFileObject?.IconPath != null)
            {
                this.Icon.Source = this.FolderNavigation.CurrentFileObject.IconPath;
            }

            // Walks up through Parent and inserts each item at position 0, so the item nearest the
            // root ends up leftmost. For folder b under a under the root, the result is a then b,
            // and the root itself gets no item.
            while (views != null && !views.IsRoot)
            {
                NavigationBarItem navigationBarItem = new()
                {
                    DataContext = views,
                };
                navigationBarItem.UpdatePathEventCallback += this.FolderNavigation.UpdatePathEventCallback;
                this.NavigationBarControl.Children.Insert(0, navigationBarItem);
                views = views.Parent;
            }
        }

        private void NavigationBarControl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Pre-fills the box with the current full path, or with nothing when there is no
            // current object.
            this.NavigationBarInput.Text = this.FolderNavigation?.CurrentFileObject?.FullName ?? string.Empty;
            this.NavigationBarControl.Visibility = Visibility.Hidden;
            this.NavigationBarInput.Visibility = Visibility.Visible;
            this.NavigationBarInput.SetFocus();
        }

        private void NavigationBarInput_LostFocus(object sender, RoutedEventArgs e)
        {
            this.UpdateLostFocus();
        }

        private void UpdateLostFocus()
        {
            this.NavigationBarControl.Visibility = Visibility.Visible;
            this.NavigationBarInput.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Both focus-loss events restore the breadcrumbs, so leaving the box by either route hides
        /// it.
        /// </summary>
        private void NavigationBarInput_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            this.UpdateLostFocus();
        }

        private void NavigationBarInput_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter || e.Key == Key.Return)
            {
                // The callback returns whether the path was accepted. On false, or with no
                // callback, the box keeps focus so the user can correct the text.
                if (this.FolderNavigation?.PathUpdatedCallback?.Invoke(this.NavigationBarInputText) ?? false)
                {
                    this.UpdateLostFocus();
                }
                else
                {
                    this.NavigationBarInput.SetFocus();
                }
            }
        }

        /// <summary>
        /// Expands environment variables, so input such as %TEMP% resolves to the real directory
        /// before use.
        /// </summary>
        private string NavigationBarInputText => Environment.ExpandEnvironmentVariables(this.NavigationBarInput.Text);

        private void NavigationBarInput_Populating(object sender, PopulatingEventArgs e)
        {
            string navigationBarInputText = this.NavigationBarInputText;
            // Rooted input is used whole; relative input is cut to its directory part. The loop
            // then climbs until it reaches a directory that exists. Path.GetDirectoryName returns
            // null above a root, and the emptiness check handles that.
            string currentPath = Path.IsPathRooted(navigationBarInputText) ? navigationBarInputText : Path.GetDirectoryName(navigationBarInputText)!;
            string searchPath = currentPath;
            while (!string.IsNullOrEmpty(searchPath) && !Directory.Exists(searchPath))
            {
                searchPath = Path.GetDirectoryName(searchPath);
            }

            // Nothing is suggested when no ancestor exists or when the typed path is itself an
            // existing directory. For "C:\Win", which is missing, the search runs in "C:\", but
            // for an existing "C:\Windows" it stops here.
            if (string.IsNullOrEmpty(searchPath) || searchPath == currentPath)
            {
                return;
            }

            var findFiles = Logic.FileObjectCollection.FindFiles(searchPath);
            if (findFiles != null)
            {
                List<string> currentList = new();
                foreach (var file in findFiles)
                {
                    // Keeps only entries that begin with the typed text, ignoring case.
                    if (file.StartsWith(navigationBarInputText, StringComparison.CurrentCultureIgnoreCase))
                    {
                        currentList.Add(file);
                    }
                }

                NavigationBarInput.ItemsSource = currentList;
                NavigationBarInput.PopulateComplete();
            }
        }

        private void Navigation_Back_Click(object sender, RoutedEventArgs e)
        {
            FolderNavigation?.Navigate(Logic.Navigation.FolderNavigation.NavigationType.Back);
        }

        private void Navigation_Forward_Click(object sender, RoutedEventArgs e)
        {
            FolderNavigation?.Navigate(Logic.Navigation.FolderNavigation.NavigationType.Forward);
        }

        private void Navigation_Up_Click(object sender, RoutedEventArgs e)
        {
            FolderNavigation?.Navigate(Logic.Navigation.FolderNavigation.NavigationType.Up);
        }

        public void UpdateNavigationButtons()
        {
            // Back needs an earlier history entry. Forward needs a later one: index 2 of 5 entries
            // enables it, index 4 does not. Up is enabled only when the parent exists and is not
            // the root.
            Navigation_Back.IsEnabled = (FolderNavigation != null && FolderNavigation.FolderHistoryIndex > 0);
            Navigation_Forward.IsEnabled = (FolderNavigation != null && FolderNavigation.FolderHistoryIndex >= 0 && FolderNavigation.FolderHistoryIndex < FolderNavigation.FolderHistoryCount - 1);
            Navigation_Up.IsEnabled = FolderNavigation?.CurrentFileObject != null && FolderNavigation.CurrentFileObject.Parent != null && !FolderNavigation.CurrentFileObject.Parent.IsRoot;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            this.UpdateNavigationButtons();
            // The filter callback is hooked up only on load, so filter changes are forwarded only
            // after this point.
            this.FilterControl.UpdateFilterCallback = this.FilterControl_UpdateFilterCallback;
        }

        private void FilterControl_UpdateFilterCallback(Filter filter)
        {
            // Keeps the latest filter and applies it to the main content.
            this.Filter = filter;
            MainWindow.Instance?.DiskStatContent.SetFilter(this.Filter);
        }

        #endregion Methods
    }
}
