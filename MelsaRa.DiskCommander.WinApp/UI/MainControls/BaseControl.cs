/*
 * Base UserControl that follows a FileObject DataContext, subscribing to its PropertyChanged and
 * calling the virtual UpdateDataContext when the context changes. Subclasses call
 * IsControlVisibleForUpdate at the start of their update; while the control is hidden or inside an
 * unselected TabItem it refuses, records the skip and watches that tab. When the control becomes
 * visible or the tab is selected, ReplaySkippedUpdate reruns the update on the dispatcher at
 * Background priority. If the FileObject changed since the last allowed update, the control is
 * made transparent and ignores hit testing until the replay ends, so old content is not shown for
 * the new object. Subscriptions are dropped on Unloaded and restored on Loaded.
 */
using System;
using System.Linq;
using System.Windows;
using System.ComponentModel;
using MelsaRa.DiskCommander.LibEngine.DataStructures;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Collections;

namespace MelsaRa.DiskCommander.WinApp.UI.MainControls
{
    public class BaseControl : UserControl
    {
        /// <summary>
        /// The FileObject whose PropertyChanged is subscribed; null while unloaded or when the
        /// DataContext is not a FileObject.
        /// </summary>
        protected FileObject? _currentFileObject;
        /// <summary>
        /// Set whenever IsControlVisibleForUpdate refused an update, and cleared when the update is
        /// replayed.
        /// </summary>
        private bool _updateSkippedWhileHidden;
        private TabItem? _pendingTabItem;
        /// <summary>
        /// The FileObject of the last allowed update, held weakly so the control does not keep it
        /// alive.
        /// </summary>
        private System.WeakReference<FileObject>? _updatedFor;
        /// <summary>
        /// True while the control is hidden during a replay; the two fields below hold the opacity
        /// and hit-test values to restore.
        /// </summary>
        private bool _hiddenForReplay;
        private double _opacityBeforeReplay = 1;
        private bool _hitTestBeforeReplay = true;

        public BaseControl() {
            this.DataContextChanged += new DependencyPropertyChangedEventHandler(BaseControl_DataContextChanged);
            Unloaded += new RoutedEventHandler(BaseControl_Unloaded);
            Loaded += new RoutedEventHandler(BaseControl_Loaded);
            IsVisibleChanged += new DependencyPropertyChangedEventHandler(BaseControl_IsVisibleChanged);
        }

        /// <summary>
        /// Fires on both show and hide; only showing with a pending skip triggers a replay.
        /// </summary>
        private void BaseControl_IsVisibleChanged(object? sender, DependencyPropertyChangedEventArgs e) {
            if (IsVisible && _updateSkippedWhileHidden) {
                ReplaySkippedUpdate();
            }
        }

        private void PendingTabItem_Selected(object? sender, RoutedEventArgs e) {
            // Acts only when the watched tab itself reports selected.
            if (_pendingTabItem?.IsSelected != true) {
                return;
            }

            DisarmTabSelectionWatch();
            if (_updateSkippedWhileHidden) {
                ReplaySkippedUpdate();
            }
        }

        private void ReplaySkippedUpdate() {
            _updateSkippedWhileHidden = false;
            // True only when an earlier update was recorded and the current FileObject differs
            // from it or the recorded one was collected; before the first allowed update nothing
            // is hidden.
            bool dataContextChanged = _updatedFor != null &&
                DataContext is FileObject replayedFileObject &&
                (!_updatedFor.TryGetTarget(out var updatedFileObject) ||
                 !ReferenceEquals(replayedFileObject, updatedFileObject));
            // The guard keeps a second replay from saving the already zero opacity as the value to
            // restore.
            if (dataContextChanged && !_hiddenForReplay) {
                _hiddenForReplay = true;
                _opacityBeforeReplay = Opacity;
                _hitTestBeforeReplay = IsHitTestVisible;
                Opacity = 0;
                IsHitTestVisible = false;
            }

            // Deferred to Background priority so the newly shown control finishes layout first;
            // the visibility check repeats because the control may be hidden again by then, and
            // finally restores opacity and hit testing even if the update throws.
            Dispatcher.BeginInvoke(() => {
                try {
                    if (IsControlVisibleForUpdate()) {
                        UpdateDataContext();
                    }
                } finally {
                    if (_hiddenForReplay) {
                        _hiddenForReplay = false;
                        Opacity = _opacityBeforeReplay;
                        IsHitTestVisible = _hitTestBeforeReplay;
                    }
                }
            }, System.Windows.Threading.DispatcherPriority.Background);
        }

        private void ArmTabSelectionWatch(TabItem tabItem) {
            // Watching the same tab again would add a second handler and replay twice.
            if (ReferenceEquals(_pendingTabItem, tabItem)) {
                return;
            }

            DisarmTabSelectionWatch();
            _pendingTabItem = tabItem;
            tabItem.AddHandler(Selector.SelectedEvent, new RoutedEventHandler(PendingTabItem_Selected));
        }

        private void DisarmTabSelectionWatch() {
            if (_pendingTabItem != null) {
                // Removing with a new delegate works because delegates compare equal by target and
                // method.
                _pendingTabItem.RemoveHandler(Selector.SelectedEvent, new RoutedEventHandler(PendingTabItem_Selected));
                _pendingTabItem = null;
            }
        }

        //Resume listening to the FileObject after the control is loaded again.
        private void BaseControl_Loaded(object? sender, RoutedEventArgs e) {
            // After Unloaded dropped the subscription, this restores it; the null check avoids
            // subscribing twice when DataContextChanged already did.
            if (_currentFileObject == null && DataContext is FileObject fileObject) {
                _currentFileObject = fileObject;
                _currentFileObject.PropertyChanged += new PropertyChangedEventHandler(OnFileObjectPropertyChanged);
            }
        }

        //Clean up the UserControl.
        private void BaseControl_Unloaded(object? sender, RoutedEventArgs e) {
            //Stop listening to the old FileObject.
            if (_currentFileObject != null) {
                _currentFileObject.PropertyChanged -= new PropertyChangedEventHandler(OnFileObjectPropertyChanged);
                _currentFileObject = null;
            }
            DisarmTabSelectionWatch();
        }

        //Updates the UserControl in response to having a new FileObject.
        protected void BaseControl_DataContextChanged(object? sender, DependencyPropertyChangedEventArgs e) {
            // Listen to new FileObject.
            if (_currentFileObject != null) {
                _currentFileObject.PropertyChanged -= new PropertyChangedEventHandler(OnFileObjectPropertyChanged);
                _currentFileObject = null;
            }

            // A new FileObject clears old visuals only if the subclass opts in, while a null or
            // non-FileObject context always clears them; UpdateDataContext runs in both cases.
            if (e.NewValue is FileObject newFileObject) {
                _currentFileObject = newFileObject;
                _currentFileObject.PropertyChanged += new PropertyChangedEventHandler(OnFileObjectPropertyChanged);
                if (ShouldClearVisualDataOnDataContextChange(newFileObject)) {
                    ClearVisualData();
                }
            } else {
                ClearVisualData();
            }

            //Update the UserControl.
            UpdateDataContext();
        }

        /// <summary>
        /// Provider override: returns true when a new DataContext FileObject should reset
        /// previously shown visual state before any pending query result is applied.
        /// </summary>
        protected virtual bool ShouldClearVisualDataOnDataContextChange(FileObject? newFileObject) => false;

        /// <summary>
        /// Provider override: clear any visual state in response to a new DataContext, without
        /// running the full query update. Called from BaseControl_DataContextChanged before
        /// UpdateDataContext(). Override only when the provider opts in via
        /// ShouldClearVisualDataOnDataContextChange.
        /// </summary>
        protected virtual void ClearVisualData() { }

        //Updates the UI of the UserControl in response to a change in the FileObject.
        protected virtual void OnFileObjectPropertyChanged(object? sender, PropertyChangedEventArgs e) { }

        //Updates the UI of the UserControl.
        public virtual void UpdateDataContext() { }

        protected bool IsControlVisibleForUpdate() {
            // Off the UI thread the tree cannot be inspected, so the update is allowed without
            // recording a skip or the FileObject.
            if (!Dispatcher.CheckAccess()) {
                return true;
            }

            if (!IsVisible) {
                _updateSkippedWhileHidden = true;
                return false;
            }

            // Walks visual ancestors starting with the control itself; the nearest unselected
            // TabItem is the one watched for selection.
            for (DependencyObject? ancestor = this; ancestor != null; ancestor = VisualTreeHelper.GetParent(ancestor)) {
                if (ancestor is TabItem tabItem && !tabItem.IsSelected) {
                    _updateSkippedWhileHidden = true;
                    ArmTabSelectionWatch(tabItem);
                    return false;
                }
            }

            // Only allowed updates are recorded, which is what ReplaySkippedUpdate compares
            // against.
            if (DataContext is FileObject fileObject) {
                if (_updatedFor == null) {
                    _updatedFor = new System.WeakReference<FileObject>(fileObject);
                } else {
                    _updatedFor.SetTarget(fileObject);
                }
            }

            return true;
        }

        /// <summary>
        /// Defaults to null; subclasses may override it.
        /// </summary>
        protected virtual IEnumerable? GetFileObjectCollection(IEnumerable fileObjectCollection) => null;

        /// <summary>
        /// Returns the nearest ancestor of type T, excluding the child itself, following the visual
        /// parent for visuals and 3D visuals and the logical parent for anything else, until the
        /// root gives null.
        /// </summary>
        public static T? FindVisualParent<T>(DependencyObject child) where T : DependencyObject {
            // get parent item
            DependencyObject parentObject = child is Visual || child is System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(child)
                : LogicalTreeHelper.GetParent(child);
            // we've reached the end of the tree
            if (parentObject == null) return null;
            // check if the parent matches the type we're looking for
            if (parentObject is T parent)
                return parent;
            else
            {
                return FindVisualParent<T>(parentObject);
            }
        }

        /// <summary>
        /// Unlike FindVisualParent, this also returns d itself when it is a T, and it follows only
        /// visual parents.
        /// </summary>
        protected T? GetParent<T>(DependencyObject d) where T : class {
            while (d != null) {
                if (d is T)
                    return d as T;
                d = VisualTreeHelper.GetParent(d);
            }
            return null;
        }

    }
}
