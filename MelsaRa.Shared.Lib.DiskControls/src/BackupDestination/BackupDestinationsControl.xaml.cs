using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelsaRa.Shared.Lib.Support;
using MelsaRa.Shared.Lib.UI;
using MelsaRa.Shared.Lib.UI.MVVM;
using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.Shared.Lib.DiskControls.Properties;

namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination
{
    public partial class BackupDestinationsControl : UserControl
    {
        private readonly IBackupDestinationService _service;
        private readonly IBackupDestinationEnvironment _environment;
        private readonly ObservableCollection<BackupDestinationItemViewModel> _items = new ObservableCollection<BackupDestinationItemViewModel>();
        private Point _dragStartPoint;
        private int _dragSourceIndex = -1;
        private IReadOnlyList<BackupDestinationType> _allowedTypes;
        private long _estimatedBackupSize;

        /// <summary>
        /// Fires after a change to the destination list has been saved - an add, edit, removal,
        /// new primary or new order - so whoever hosts the list can update its own state to match.
        /// </summary>
        public event EventHandler DestinationsChanged;

        /// <summary>Drives the Add card's descriptive text; set it to the types actually offered so Add lists those and nothing else.</summary>
        public IReadOnlyList<BackupDestinationType> AllowedTypes
        {
            get => _allowedTypes;
            set
            {
                _allowedTypes = value;
                UpdateAddCardSubtitle();
            }
        }

        /// <summary>Keeps the Add card's wording in step with <see cref="AllowedTypes"/> - it describes the types actually on offer.</summary>
        private void UpdateAddCardSubtitle()
        {
            // Narrow runs before Count and indexing, so the switch only ever sees the narrowed
            // list and never the raw AllowedTypes value.
            var types = BackupDestinationFeatures.Narrow(_allowedTypes);
            AddCardSubtitleText.Text = types.Count switch
            {
                4 => Properties.Resources.BackupDestinations_AddCardSubtitle,
                1 when types[0] == BackupDestinationType.LocalFolder => Properties.Resources.BackupDestinations_Type_LocalFolder_Desc,
                2 when types.Contains(BackupDestinationType.LocalFolder) && types.Contains(BackupDestinationType.NetworkShare) => Properties.Resources.BackupDestinations_AddCardSubtitle_NoCloud,
                _ => string.Join(", ", types.Select(BackupDestinationItemViewModel.GetTypeDisplay))
            };
        }

        /// <summary>
        /// Show the drag handle and let the list be reordered. When off, priority isn't
        /// exposed in this view and the order shows as configured. Single-select callers can
        /// also clear this: with no drag affordance there's nothing to do with the list but
        /// pick one of the destinations in it.
        /// </summary>
        public bool EnablePriorityUi
        {
            // A single destination has no "primary" - show that fixed to avoid confusion.
            get => _enablePriorityUi && BackupDestinationFeatures.MultipleDestinations;
            set
            {
                _enablePriorityUi = value;
                ApplyPriorityUi();
            }
        }
        /// <summary>
        /// Holds the requested value; the getter also needs MultipleDestinations, so reading the
        /// property back can give false after true was assigned.
        /// </summary>
        private bool _enablePriorityUi = true;

        private void ApplyPriorityUi()
        {
            PriorityHeaderText.Visibility = EnablePriorityUi ? Visibility.Visible : Visibility.Collapsed;
            // Reloads because every row copies PriorityUiVisible when it is built; flipping the
            // flag alone would leave existing rows stale.
            LoadDestinations();
        }

        /// <summary>
        /// Let the rows themselves pick: a click on one is reported through <see cref="DestinationSelected"/>, and
        /// <see cref="SelectedDestinationId"/> reads and sets which row is checked. Off by default.
        /// </summary>
        public bool EnableSelection
        {
            get => _enableSelection;
            set
            {
                _enableSelection = value;
                // Each row takes IsSelectable and IsSelected at build time, so a reload is the
                // only way existing rows pick up the change.
                LoadDestinations();
            }
        }
        private bool _enableSelection;

        /// <summary>The checked row. Assigning one that isn't listed checks nothing.</summary>
        public string SelectedDestinationId
        {
            get => _selectedDestinationId;
            set
            {
                _selectedDestinationId = value;
                // Sets the field before touching rows so that rows built by a later reload match
                // it; a value no row carries leaves every row unchecked.
                foreach (var i in _items) i.IsSelected = i.Id == value;
            }
        }
        private string _selectedDestinationId;

        /// <summary>Raised when the user picks a destination row, with that destination. Only raised while <see cref="EnableSelection"/> is on.</summary>
        public event EventHandler<BackupDestination> DestinationSelected;

        /// <summary>
        /// Raised when <see cref="SelectedDestinationId"/> no longer matches any row - the
        /// destination was removed - so the host can clear its own record too.
        /// </summary>
        public event EventHandler SelectionCleared;

        /// <summary>
        /// Store a newly plugged-in drive the moment it is detected, instead of showing it
        /// as a candidate row to press. Either way the arrival is scrolled into view.
        /// Off by default.
        /// </summary>
        public bool AutoAddDetectedDrives { get; set; }

        /// <summary>
        /// Size the backup is expected to take. Used to rank candidate drives and shown on
        /// each row; changing it re-reads the list.
        /// </summary>
        public long EstimatedBackupSize
        {
            get => _estimatedBackupSize;
            set
            {
                // Returns early on an equal value, so repeated assignment of the same size never
                // reloads the list or restarts the WebDAV queries.
                if (_estimatedBackupSize == value) return;
                _estimatedBackupSize = value;
                LoadDestinations();
            }
        }

        /// <summary>
        /// Show the primary feature. Needs something to choose between, so it's off with a
        /// single destination - there's nothing to hold primary over.
        /// </summary>
        public bool ShowPrimaryFeature
        {
            get => (bool)GetValue(ShowPrimaryFeatureProperty);
            set => SetValue(ShowPrimaryFeatureProperty, value);
        }

        public static readonly DependencyProperty ShowPrimaryFeatureProperty =
            DependencyProperty.Register(
                nameof(ShowPrimaryFeature),
                typeof(bool),
                typeof(BackupDestinationsControl),
                new PropertyMetadata(true, null, CoerceShowPrimaryFeature));

        /// <summary>
        /// Coercion forces false whenever MultipleDestinations is off, whatever the caller set.
        /// </summary>
        private static object CoerceShowPrimaryFeature(DependencyObject d, object baseValue)
            => (bool)baseValue && BackupDestinationFeatures.MultipleDestinations;

        public BackupDestinationsControl(IBackupDestinationService service, IBackupDestinationEnvironment environment)
        {
            InitializeComponent();
            _service = service ?? throw new ArgumentNullException(nameof(service));
            _environment = environment ?? throw new ArgumentNullException(nameof(environment));
            DestinationsList.ItemsSource = _items;
            PriorityHeaderText.Visibility = EnablePriorityUi ? Visibility.Visible : Visibility.Collapsed;
            UpdateAddCardSubtitle();
            // The coerce callback only runs when a value is set, so without this call the default
            // true would stand even with MultipleDestinations off.
            CoerceValue(ShowPrimaryFeatureProperty);

            // Drag only carries meaning when there's an order to change; otherwise it just
            // swallows clicks and feels broken.
            DestinationsList.PreviewMouseLeftButtonDown += DestinationsList_PreviewMouseLeftButtonDown;
            DestinationsList.PreviewMouseMove += DestinationsList_PreviewMouseMove;
            DestinationsList.Drop += DestinationsList_Drop;
            DestinationsList.DragOver += DestinationsList_DragOver;
            DestinationsList.MouseLeftButtonUp += DestinationsList_MouseLeftButtonUp;

            // A drive arriving or leaving is worth reacting to while the dialog is open - see
            // the watcher.
            _volumeWatcher = new VolumeChangeWatcher(this, ReloadAfterDeviceChange);

            // Runs last because it reads the flags, size and selection set above and needs the
            // watcher already in place.
            LoadDestinations();
        }

        /// <summary>
        /// Ids of drives stored automatically during this session. They keep their recommendation
        /// tag after becoming configured, and the set lives only as long as the control.
        /// </summary>
        private readonly HashSet<string> _drivesStoredHere = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed on the credential key with case ignored, so two rows that share one key share a
        /// single answer, and a null answer is cached too.
        /// </summary>
        private readonly Dictionary<string, DestinationCapacity> _remoteCapacityCache
            = new Dictionary<string, DestinationCapacity>(StringComparer.OrdinalIgnoreCase);
        private VolumeChangeWatcher _volumeWatcher;
        private CancellationTokenSource _capacityCts;

        /// <summary>Re-read the list - lets the host refresh the control after the list is adjusted elsewhere.</summary>
        public void Refresh() => LoadDestinations();

        private void ListScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            UpdateAddTilePlacement();
        }

        /// <summary>
        /// Reentrancy guard: moving AddTile between hosts changes layout and can raise
        /// ScrollChanged again while the move is still under way.
        /// </summary>
        private bool _updatingAddTilePlacement;

        private void UpdateAddTilePlacement()
        {
            if (_updatingAddTilePlacement)
                return;

            // Footer visibility is the only record of where AddTile sits right now.
            var floatingAtBottom = AddTileFooter.Visibility == Visibility.Visible;

            // When floating, stay there while the list plus the footer would overflow the view.
            // When inline, float as soon as the list needs to scroll.
            var shouldFloat = floatingAtBottom
                ? ListScroll.ExtentHeight + AddTileFooter.ActualHeight > ListScroll.ViewportHeight
                : ListScroll.ScrollableHeight > 0;

            if (shouldFloat == floatingAtBottom)
                return;

            _updatingAddTilePlacement = true;
            try
            {
                // Detach from the old host before attaching to the new one; a WPF element can have
                // only one visual parent.
                if (shouldFloat)
                {
                    AddTileInlineHost.Child = null;
                    AddTileFooterHost.Child = AddTile;
                    AddTileFooter.Visibility = Visibility.Visible;
                }
                else
                {
                    AddTileFooter.Visibility = Visibility.Collapsed;
                    AddTileFooterHost.Child = null;
                    AddTileInlineHost.Child = AddTile;
                }
            }
            finally
            {
                _updatingAddTilePlacement = false;
            }
        }

        private void BringDestinationIntoView(string destinationId)
        {
            var item = _items.FirstOrDefault(i => i.Id == destinationId);
            if (item == null)
                return;

            // Deferred to Loaded priority because after a reload the row containers are not
            // generated yet, and ContainerFromItem would return null.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
            {
                if (DestinationsList.ItemContainerGenerator.ContainerFromItem(item) is FrameworkElement container)
                    container.BringIntoView();
            }));
        }

        /// <summary>
        /// The watcher's come-back point. Re-reads the list and scrolls the newly arrived
        /// candidate into view; with <see cref="AutoAddDetectedDrives"/> on, the arrived
        /// drives are stored first and the first stored one is shown instead.
        /// </summary>
        private void ReloadAfterDeviceChange()
        {
            // What was already known as a candidate - so anything new afterwards is the
            // drive that just arrived, not one that was merely already in the list.
            var knownCandidates = new HashSet<string>(
                _items.Where(i => !i.IsConfigured).Select(i => i.Id),
                StringComparer.OrdinalIgnoreCase);

            // The snapshot above has to be taken before this call, since loading replaces every
            // row.
            LoadDestinations();

            var arrived = _items
                .Where(i => !i.IsConfigured && !knownCandidates.Contains(i.Id))
                .ToList();
            if (arrived.Count == 0)
                return;

            // Defaults to the first arrival, which sits first only because OrderForDisplay ranks
            // candidates, so the scroll lands on the best new drive.
            var target = arrived[0].Id;
            if (AutoAddDetectedDrives)
            {
                // Only the drives are stored; everything else stays a candidate until asked for.
                var stored = StoreArrivedDrives(arrived);
                // Null means every arrival was Fixed kind, so nothing changed and no second reload
                // is needed.
                if (stored != null)
                {
                    LoadDestinations();
                    target = stored;
                }
            }

            BringDestinationIntoView(target);
        }

        /// <summary>
        /// Store the drive roots among the newly arrived, returning the Id of the first
        /// one stored, or null when none was.
        /// </summary>
        private string StoreArrivedDrives(List<BackupDestinationItemViewModel> arrived)
        {
            string preferred = null;
            foreach (var candidate in arrived)
            {
                var found = candidate.Model;
                // Non-root paths count as Fixed in KindOf, so only removable and network drive
                // roots are stored automatically.
                if (KindOf(found) == DestinationDriveKind.Fixed)
                    continue;

                // Fresh copy so it carries no Configured flag.
                var stored = new BackupDestination
                {
                    Name = found.Name,
                    PathOrUri = found.PathOrUri,
                    Type = found.Type
                };
                // Id is read after Add, so it may be assigned there; the set and the preferred
                // value use whatever Id the service left on the object.
                _service.Add(stored);
                _drivesStoredHere.Add(stored.Id);

                if (preferred == null)
                    preferred = stored.Id;
            }

            // Saves and raises the event once for the whole batch, and only if something was
            // stored.
            if (preferred != null)
                SaveAndNotify();

            return preferred;
        }

        private void SaveAndNotify()
        {
            _service.SaveChanges();
            DestinationsChanged?.Invoke(this, EventArgs.Empty);
        }

        private Window OwnerWindow => Window.GetWindow(this);

        private void LoadDestinations()
        {
            // Rows are rebuilt from scratch, so each view model and its commands is replaced and
            // any row-level state not copied below is lost.
            _items.Clear();

            // Clear the portable-device cache once for the whole listing rather than per row.
            VolumeSecurity.InvalidatePortableCache();

            foreach (var destination in OrderForDisplay(_service.GetAll()))
            {
                var vm = new BackupDestinationItemViewModel(destination);
                vm.SetPrimaryCommand = new RelayCommand(() => SetPrimary(vm));
                vm.EditCommand = new RelayCommand(() => Edit(vm));
                vm.RemoveCommand = new RelayCommand(() => Remove(vm));
                vm.MoveUpCommand = new RelayCommand(() => MoveUp(vm));
                vm.MoveDownCommand = new RelayCommand(() => MoveDown(vm));
                vm.PriorityUiVisible = EnablePriorityUi;
                vm.IsSelectable = _enableSelection;
                vm.IsSelected = _enableSelection && destination.Id == _selectedDestinationId;
                vm.EstimatedBackupSize = _estimatedBackupSize;
                ApplySecurityFacts(vm);

                // Candidates are places found but not yet stored. They get the drive-kind subtitle
                // and a rank tag, and Fixed kind keeps its default subtitle.
                if (!destination.IsConfigured)
                {
                    // State the kind of drive and where it points rather than relying on its name.
                    var kind = KindOf(destination);
                    if (kind != DestinationDriveKind.Fixed)
                        vm.SubtitleOverride = KindDisplay(kind) + "  ·  " + destination.PathOrUri;
                    DriveRecommendations.ApplyTag(vm, RankCandidate(destination));
                }
                else if (_drivesStoredHere.Contains(destination.Id))
                {
                    // Held per-session, not on the destination - so storing one here never tags it
                    // for every consumer of the shared list.
                    DriveRecommendations.ApplyTag(vm, RankCandidate(destination));
                }

                _items.Add(vm);
            }

            // Only after every row is in.
            StartRemoteCapacityQueries();

            // Runs after the rows are in place, so a selection that vanished through removal or a
            // change elsewhere raises SelectionCleared exactly once.
            DropSelectionIfGone();
        }

        private static void ApplySecurityFacts(BackupDestinationItemViewModel vm)
        {
            vm.EncryptionStatus = VolumeSecurity.GetEncryptionStatus(vm.PathOrUri);
            vm.IsPortableDevice = VolumeSecurity.IsPortableDevice(vm.PathOrUri);
        }

        /// <summary>
        /// Clears the selection if the checked destination is no longer among the rows - so
        /// the host stops holding a record of one the user can no longer see or act on, most
        /// recently by removing it from this very list.
        /// </summary>
        private void DropSelectionIfGone()
        {
            // Does nothing while selection is off, even if a stale id is held.
            if (!_enableSelection)
                return;
            if (string.IsNullOrEmpty(_selectedDestinationId))
                return;
            if (_items.Any(i => i.Id == _selectedDestinationId))
                return;

            _selectedDestinationId = null;
            SelectionCleared?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The destinations already chosen first, in their priority order, then the places they
        /// could be chosen from - the best one of those leading, most free space first among equals.
        /// </summary>
        private IEnumerable<BackupDestination> OrderForDisplay(List<BackupDestination> destinations)
            => destinations.Where(d => d.IsConfigured)
               .Concat(destinations.Where(d => !d.IsConfigured)
                                   .OrderBy(RankCandidate)
                                   .ThenByDescending(d => d.FreeSpace));

        /// <summary>
        /// A candidate's kind: anything other than a drive root counts as fixed; a drive root
        /// is network when its type is a network share, removable otherwise.
        /// </summary>
        private static DestinationDriveKind KindOf(BackupDestination candidate)
        {
            if (!IsDriveRoot(candidate.PathOrUri))
                return DestinationDriveKind.Fixed;

            return candidate.Type == BackupDestinationType.NetworkShare
                ? DestinationDriveKind.Network
                : DestinationDriveKind.Removable;
        }

        /// <summary>
        /// True only when the path equals its own root once trailing separators are dropped. For
        /// example "E:\" and "E:" are roots, while "E:\Backups" is not; null, empty or rootless
        /// input gives false.
        /// </summary>
        private static bool IsDriveRoot(string pathOrUri)
        {
            if (string.IsNullOrEmpty(pathOrUri))
                return false;

            try
            {
                var root = Path.GetPathRoot(pathOrUri);
                return !string.IsNullOrEmpty(root)
                    && string.Equals(
                        root.TrimEnd(Path.DirectorySeparatorChar),
                        pathOrUri.TrimEnd(Path.DirectorySeparatorChar),
                        StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // A path that Path rejects counts as not a root, so the row falls back to Fixed
                // instead of breaking the listing.
                return false;
            }
        }

        private static string KindDisplay(DestinationDriveKind kind) => kind switch
        {
            DestinationDriveKind.Network => Properties.Resources.BackupDestinations_Drive_Kind_Network,
            DestinationDriveKind.Fixed => Properties.Resources.BackupDestinations_Drive_Kind_Fixed,
            _ => Properties.Resources.BackupDestinations_Drive_Kind_Removable
        };

        /// <summary>
        /// The third argument is always false here.
        /// </summary>
        private DriveRecommendation RankCandidate(BackupDestination candidate)
            => DriveRecommendations.Evaluate(
                KindOf(candidate),
                candidate.FreeSpace,
                false,
                _estimatedBackupSize);

        /// <summary>
        /// Cancels any query still flying from an earlier listing, then asks the WebDAV rows
        /// for their capacity. Without the cancel, a list re-read on every change would let
        /// answers for rows no longer on screen land late.
        /// </summary>
        private void StartRemoteCapacityQueries()
        {
            _capacityCts?.Cancel();
            // Cleared before the early return, so a later listing with no WebDAV rows still leaves
            // no token live.
            _capacityCts = null;

            var remote = _items.Where(i => i.Type == BackupDestinationType.WebDav).ToList();
            if (remote.Count == 0)
                return;

            // A new source for each listing; only queries started under this token can still write
            // to rows.
            var cts = new CancellationTokenSource();
            _capacityCts = cts;

            foreach (var item in remote)
                _ = ApplyRemoteCapacityAsync(item, cts.Token);
        }

        private async System.Threading.Tasks.Task ApplyRemoteCapacityAsync(
            BackupDestinationItemViewModel item, CancellationToken cancellationToken)
        {
            try
            {
                var destination = item.Model;
                // Rehydrate runs before the credential key is read, so the key comes from the
                // rehydrated destination.
                BackupDestinationUri.Rehydrate(destination);

                // A cache for as long as the control is up, keyed on the credential key rather
                // than the destination's Id, so the server isn't asked again on every listing.
                var credentialKey = destination.GetCredentialKey();
                if (!_remoteCapacityCache.TryGetValue(credentialKey, out var capacity))
                {
                    string password = null;
                    if (_environment.TryGetCredential(
                        credentialKey, out var storedUser, out var storedPassword))
                    {
                        password = storedPassword;

                        // Fill in the user name from the stored credential when none is set.
                        if (string.IsNullOrEmpty(destination.WebDavUsername)
                            && !string.IsNullOrEmpty(storedUser))
                            destination.WebDavUsername = storedUser;
                    }

                    capacity = await WebDavDestinationConnector.TryGetCapacityAsync(
                        destination, password, cancellationToken);

                    // Checked after the await so a cancelled listing never writes to the shared
                    // cache or to discarded rows.
                    if (cancellationToken.IsCancellationRequested)
                        return;

                    _remoteCapacityCache[credentialKey] = capacity;
                }

                // A probe that answers nothing leaves the card as it was.
                if (capacity == null || cancellationToken.IsCancellationRequested)
                    return;

                // Writes into the model the row wraps; Refresh makes the card pick up the new
                // figures.
                destination.TotalSpace = capacity.TotalSpace;
                destination.FreeSpace = capacity.FreeSpace;
                item.Refresh();
            }
            catch (OperationCanceledException)
            {
                // The listing moved on before this one answered - let it.
            }
            catch (Exception)
            {
                // A probe that cannot answer just leaves the card as it was.
            }
        }

        private void AddTile_Click(object sender, MouseButtonEventArgs e) => Add();

        /// <summary>
        /// The picker/edit dialog's view of the user's choices. Only the primary option
        /// tracks <see cref="EnablePriorityUi"/> - on a single-select (restore) list there
        /// is no concept of a primary destination.
        /// </summary>
        private BackupDestinationDialogOptions DialogOptions => new BackupDestinationDialogOptions
        {
            AllowedTypes = _allowedTypes,
            ShowSetAsPrimaryOption = EnablePriorityUi,
            ProposedBackupSize = _estimatedBackupSize
        };

        private void Add()
        {
            var destination = BackupDestinationDialogs.ShowAddFlow(_environment, DialogOptions, OwnerWindow);
            if (destination != null)
            {
                _service.Add(destination);
                SaveAndNotify();
                // Set before reloading so the new row is built checked and DropSelectionIfGone
                // keeps it.
                if (_enableSelection)
                    _selectedDestinationId = destination.Id;
                LoadDestinations();

                // Keep the new destination visible after the add.
                BringDestinationIntoView(destination.Id);

                // Raised after the reload so the host sees a list that already holds the new
                // destination.
                if (_enableSelection)
                    DestinationSelected?.Invoke(this, destination);
            }
        }

        /// <summary>
        /// A click on a row selects it and reports it through <see cref="DestinationSelected"/>.
        /// </summary>
        private void DestinationsList_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_enableSelection)
                return;

            var item = TreeSearch.FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
            if (!(item?.DataContext is BackupDestinationItemViewModel destination))
                return;

            // The setter checks this row and unchecks the rest without a reload.
            SelectedDestinationId = destination.Id;
            DestinationSelected?.Invoke(this, destination.Model);
        }

        private void SetPrimary(BackupDestinationItemViewModel item)
        {
            _service.SetPrimary(item.Id);
            SaveAndNotify();
            LoadDestinations();
        }

        private void Edit(BackupDestinationItemViewModel item)
        {
            var edited = BackupDestinationDialogs.ShowEdit(item.Model, _environment, DialogOptions, OwnerWindow);
            if (edited != null)
            {
                _service.Update(edited);
                SaveAndNotify();
                LoadDestinations();
            }
        }

        private void Remove(BackupDestinationItemViewModel item)
        {
            if (MessageBoxEx.Show(
                    string.Format(Properties.Resources.BackupDestinations_RemoveConfirm, item.Name),
                    Properties.Resources.BackupDestinations_Remove,
                    MessageBoxButton.YesNo, MessageBoxImage.Question, false) == MessageBoxResult.Yes)
            {
                _service.Remove(item.Id);
                SaveAndNotify();
                LoadDestinations();
            }
        }

        private void MoveUp(BackupDestinationItemViewModel item)
        {
            var index = _items.IndexOf(item);
            // Index 0 is already first, and -1 means the row is no longer listed; neither is sent
            // to the service.
            if (index <= 0) return;
            _service.MovePriority(item.Id, -1);
            SaveAndNotify();
            LoadDestinations();
        }

        private void MoveDown(BackupDestinationItemViewModel item)
        {
            var index = _items.IndexOf(item);
            // Also refuses the last row, so the service is never asked to move past the end.
            if (index < 0 || index >= _items.Count - 1) return;
            _service.MovePriority(item.Id, 1);
            SaveAndNotify();
            LoadDestinations();
        }

        private void DestinationsList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Recorded in root coordinates to match GetPosition(null) on move; it is recorded even
            // while reordering is off.
            _dragStartPoint = e.GetPosition(null);
        }

        private void DestinationsList_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (!EnablePriorityUi)
                return; // ordering isn't exposed - dragging shouldn't do anything here

            if (e.LeftButton != MouseButtonState.Pressed)
                return;

            var mousePos = e.GetPosition(null);
            var diff = _dragStartPoint - mousePos;

            // A drag starts only after the pointer passes the system drag distance, so an ordinary
            // click still reaches MouseLeftButtonUp for selection.
            if (Math.Abs(diff.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(diff.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;

            var listItem = TreeSearch.FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
            if (listItem == null)
                return;

            var dragged = listItem.DataContext as BackupDestinationItemViewModel;
            if (dragged == null)
                return;

            // The start index is kept here because the list is reloaded before a later drop could
            // look for it.
            _dragSourceIndex = _items.IndexOf(dragged);
            var data = new DataObject("BackupDestinationItem", dragged);
            // Blocks until the drop or cancel finishes, and the drop handler may reload the list
            // during that time.
            DragDrop.DoDragDrop(listItem, data, DragDropEffects.Move);
        }

        private void DestinationsList_DragOver(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent("BackupDestinationItem"))
            {
                // Foreign data is refused and marked handled, so the cursor shows no drop.
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            e.Effects = DragDropEffects.Move;
            e.Handled = true;
        }

        private void DestinationsList_Drop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent("BackupDestinationItem"))
                return;

            if (!(e.Data.GetData("BackupDestinationItem") is BackupDestinationItemViewModel dragged))
                return;

            var target = TreeSearch.FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
            int targetIndex;
            if (target != null)
            {
                var targetItem = target.DataContext as BackupDestinationItemViewModel;
                // Dropping on empty space or on a row without a model moves the item to the end.
                targetIndex = targetItem != null ? _items.IndexOf(targetItem) : _items.Count - 1;
            }
            else
            {
                targetIndex = _items.Count - 1;
            }

            // A drop with no recorded start, or onto its own row, does nothing but reset the
            // index.
            if (_dragSourceIndex < 0 || _dragSourceIndex == targetIndex)
            {
                _dragSourceIndex = -1;
                return;
            }

            // Reorders by repeated single steps. For example moving from 1 to 4 calls
            // MovePriority(+1) three times, followed by one save.
            var direction = targetIndex > _dragSourceIndex ? 1 : -1;
            var steps = Math.Abs(targetIndex - _dragSourceIndex);
            for (var i = 0; i < steps; i++)
            {
                _service.MovePriority(dragged.Id, direction);
            }

            SaveAndNotify();
            _dragSourceIndex = -1;
            LoadDestinations();
        }
    }
}
