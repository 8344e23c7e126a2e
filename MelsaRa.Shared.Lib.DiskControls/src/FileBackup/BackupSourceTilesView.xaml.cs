/*
 * Sorts a bound collection of IBackupSource items into three groups and shows each group in its
 * own panel, hiding any header and panel whose group is empty. The groups are common non-OneDrive
 * folders, OneDrive folders (split again into exclusive-choice and regular) and the remaining
 * non-OneDrive folders. A new ItemsSource, the Loaded event, collection-change notifications and
 * the public Refresh all lead to the same Rebuild, which regroups from the collection's current
 * contents. Cards bubble selection and remove events up to this view, which raises them again as
 * plain .NET events. The collection subscription is dropped on Unloaded and added again on Loaded.
 */
using MelsaRa.Shared.Lib.DiskControls.Properties;
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.Shared.Lib.DiskControls.FileBackup
{
    public partial class BackupSourceTilesView : UserControl
    {
        #region Dependency properties

        /// <summary>
        /// Its change callback moves the collection subscription from the old value to the new one
        /// and then rebuilds.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(BackupSourceTilesView),
                new PropertyMetadata(null, OnItemsSourceChanged));

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public static readonly DependencyProperty OneDriveExclusiveHintProperty =
            DependencyProperty.Register(nameof(OneDriveExclusiveHint), typeof(string), typeof(BackupSourceTilesView),
                new PropertyMetadata(string.Empty, OnOneDriveExclusiveHintChanged));

        public string OneDriveExclusiveHint
        {
            get => (string)GetValue(OneDriveExclusiveHintProperty);
            set => SetValue(OneDriveExclusiveHintProperty, value);
        }

        /// <summary>
        /// The null guard skips the update while the named text element is not yet connected;
        /// Rebuild also copies the hint, so the text is set on the next rebuild anyway.
        /// </summary>
        private static void OnOneDriveExclusiveHintChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is BackupSourceTilesView view && view.OneDriveExclusiveHintText != null)
            {
                view.OneDriveExclusiveHintText.Text = (string)e.NewValue;
            }
        }

        #endregion

        #region Events

        /// <summary>
        /// The view does not remove anything itself; the listener gets the card's IBackupSource and
        /// decides what to do.
        /// </summary>
        public event EventHandler<BackupSourceEventArgs> RemoveRequested;
        /// <summary>
        /// Carries no data, so listeners must read the sources' Selected values again to find the
        /// new state.
        /// </summary>
        public event EventHandler SelectionChanged;

        #endregion

        #region Construction / lifecycle

        public BackupSourceTilesView()
        {
            InitializeComponent();
            // Loaded and Unloaded work as a pair, so an unloaded view stops reacting to collection
            // changes and picks them up again if it is loaded again.
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is BackupSourceTilesView view)
            {
                // Detaching from the old collection stops a replaced collection from still
                // triggering rebuilds of this view.
                if (e.OldValue is INotifyCollectionChanged oldCollection)
                {
                    oldCollection.CollectionChanged -= view.OnSourceCollectionChanged;
                }

                // A collection that does not raise change notifications is shown once, as it is
                // now, and needs Refresh to pick up later changes.
                view.SubscribeToCollection(e.NewValue as INotifyCollectionChanged);
                view.Rebuild();
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            SubscribeToCollection(ItemsSource as INotifyCollectionChanged);
            Rebuild();
        }

        private void SubscribeToCollection(INotifyCollectionChanged collection)
        {
            if (collection == null) return;
            // Removing before adding keeps exactly one handler, even when OnItemsSourceChanged and
            // OnLoaded both subscribe the same collection.
            collection.CollectionChanged -= OnSourceCollectionChanged;
            collection.CollectionChanged += OnSourceCollectionChanged;
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (ItemsSource is INotifyCollectionChanged collection)
            {
                collection.CollectionChanged -= OnSourceCollectionChanged;
            }
        }

        private void OnSourceCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Invoke runs Rebuild on the UI thread and blocks the notifying thread until the
            // panels are updated.
            Dispatcher.Invoke(Rebuild);
        }

        /// <summary>
        /// Regrouping depends on item flags such as IsCommon or IsOneDrive, and a change to those
        /// raises no collection notification, so callers use this to force a regroup.
        /// </summary>
        public void Refresh() => Rebuild();

        #endregion

        #region Grouping / rebuild

        private void Rebuild()
        {
            // OfType drops items that do not implement IBackupSource; a null ItemsSource gives an
            // empty list, which collapses every section.
            var items = (ItemsSource?.OfType<IBackupSource>() ?? Enumerable.Empty<IBackupSource>()).ToList();

            // IsOneDrive takes priority over IsCommon: an item with both flags true goes only to
            // the OneDrive group. Each group keeps the source order.
            var common = items.Where(s => !s.IsOneDrive && s.IsCommon).ToList();
            var other = items.Where(s => !s.IsOneDrive && !s.IsCommon).ToList();

            var oneDrive = items.Where(s => s.IsOneDrive).ToList();
            var oneDriveExclusive = oneDrive.Where(s => s.IsExclusiveChoice).ToList();
            var oneDriveRegular = oneDrive.Where(s => !s.IsExclusiveChoice).ToList();

            var commonVisibility = common.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            CommonFoldersHeader.Visibility = commonVisibility;
            CommonFoldersPanel.Visibility = commonVisibility;
            CommonFoldersPanel.ItemsSource = common;

            // The OneDrive header shows if either subgroup has items; with one exclusive item and
            // no regular ones, the header and exclusive row show and the regular panel is
            // collapsed.
            OneDriveFoldersHeader.Visibility = oneDrive.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            OneDriveExclusiveRow.Visibility = oneDriveExclusive.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            OneDriveExclusivePanel.ItemsSource = oneDriveExclusive;
            OneDriveExclusiveHintText.Text = OneDriveExclusiveHint;
            OneDriveFoldersPanel.Visibility = oneDriveRegular.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            OneDriveFoldersPanel.ItemsSource = oneDriveRegular;

            var additionalVisibility = other.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            AdditionalFoldersHeader.Visibility = additionalVisibility;
            AdditionalFoldersPanel.Visibility = additionalVisibility;
            AdditionalFoldersPanel.ItemsSource = other;
        }

        #endregion

        #region Card event handlers

        /// <summary>
        /// Every card's bubbling selection change ends up here.
        /// </summary>
        private void FolderCard_SelectionChanged(object sender, RoutedEventArgs e)
        {
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        private void FolderCard_RemoveClicked(object sender, RoutedEventArgs e)
        {
            // Remove clicks from cards whose DataContext is not an IBackupSource are ignored.
            if (sender is FolderSourceCard card && card.DataContext is IBackupSource source)
            {
                RemoveRequested?.Invoke(this, new BackupSourceEventArgs(source));
            }
        }

        #endregion
    }
}
