using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using MelsaRa.DiskCommander.LibEngine.DataStructures;
using MelsaRa.DiskCommander.WinApp.Logic.Duplicates;
using MelsaRa.DiskCommander.WinApp.Properties;
using MelsaRa.Shared.Lib.UI.MVVM;

namespace MelsaRa.DiskCommander.WinApp.ViewModels;

/// <summary>
/// A single file occurrence within a duplicate group.
/// </summary>
public class DuplicateFileVM : ObservableObject
{
    #region Fields

    private readonly DuplicateGroupVM _group;
    private bool _isKept;
    private string _keepReason = string.Empty;
    private bool? _isInCloud;

    #endregion

    #region Constructors

    public DuplicateFileVM(DuplicateGroupVM group, FileObject fileObject, OwnedLocation ownedLocation = OwnedLocation.None)
    {
        // The group reference is used for selection and keeping, so the entry must belong to that
        // group.
        _group = group;
        FileObject = fileObject;
        OwnedLocation = ownedLocation;
        // This subscription keeps the entry reachable from the FileObject until Detach is called.
        FileObject.PropertyChanged += FileObject_PropertyChanged;
    }

    #endregion

    #region Properties

    /// <summary>
    /// The owned-location category this occurrence was found in (see <see cref="OwnedLocations"/>).
    /// </summary>
    public OwnedLocation OwnedLocation { get; }

    /// <summary>
    /// Whether this occurrence was found in one of the user's own documents/media directories.
    /// </summary>
    public bool IsInOwnedLocation => OwnedLocation != OwnedLocation.None;

    /// <summary>
    /// The place this occurrence was found on. Set when a result from a place is displayed;
    /// <see langword="null"/> for results of earlier searches.
    /// </summary>
    public DuplicatePlace? Place { get; internal set; }

    /// <summary>
    /// Name of the place this occurrence was found on, for display by the entry.
    /// </summary>
    public string PlaceName => Place?.Root.Name ?? string.Empty;

    /// <summary>
    /// Whether the entry shows the place, which a Places search makes worth showing.
    /// </summary>
    public bool HasPlace => Place != null && _group.ShowsPlaces;

    /// <summary>
    /// Whether the file changed since a previous search, which it marks.
    /// </summary>
    public bool IsChangedSince => DuplicateResultStore.IsChangedSince(FileObject);

    /// <summary>
    /// Whether the file has no recorded checking yet, which the search also marks.
    /// </summary>
    public bool IsUnchecked => DuplicateResultStore.IsUnchecked(FileObject);

    /// <summary>
    /// Tag text shown next to an owned-location occurrence.
    /// </summary>
    public string OwnedLocationText =>
        IsInOwnedLocation
            ? string.Format(
                CultureInfo.CurrentCulture,
                Resources.Dup_Owned_Tag,
                OwnedLocations.Label(OwnedLocation))
            : string.Empty;

    /// <summary>
    /// Tooltip explaining why this occurrence is treated as owned.
    /// </summary>
    public string OwnedLocationToolTip => OwnedLocations.Explanation(OwnedLocation);

    /// <summary>
    /// The plugin-reported reason this occurrence is the one to keep, or empty when no plugin
    /// has an opinion. The group carries at most one such reason (<see cref="DuplicateGroupVM.KeepReason"/>).
    /// </summary>
    public string KeepReason
    {
        get => _keepReason;
        internal set
        {
            if (_keepReason != value)
            {
                // The three dependent properties are raised together, since KeepReasonText and
                // HasKeepReason both derive from this value.
                _keepReason = value;
                RaisePropertyChanged(nameof(KeepReason));
                RaisePropertyChanged(nameof(KeepReasonText));
                RaisePropertyChanged(nameof(HasKeepReason));
            }
        }
    }

    /// <summary>
    /// Tag text shown next to the occurrence a plugin reasons should be kept.
    /// </summary>
    public string KeepReasonText =>
        _keepReason.Length > 0
            ? string.Format(CultureInfo.CurrentCulture, Resources.Dup_KeepReason_Tag, _keepReason)
            : string.Empty;

    /// <summary>
    /// Whether a plugin has a reason this occurrence should be kept, which the entry marks.
    /// </summary>
    public bool HasKeepReason => _keepReason.Length > 0;

    /// <summary>
    /// Whether this occurrence is stored in a cloud provider (OneDrive...). Such occurrences
    /// are offered in the "Select in cloud" group since selecting them selects cloud-stored
    /// copies. Cached on first read; cloud status does not change during a search.
    /// </summary>
    public bool IsInCloud
    {
        get
        {
            // non-null means the cached value is available so simply provide it
            bool value = _isInCloud.GetValueOrDefault();
            // The cache is filled on first read only; later changes to IsCloudObject are not
            // reflected.
            if (_isInCloud == null)
            {
                value = FileObject.IsCloudObject;
                _isInCloud = value;
            }

            return value;
        }
    }

    /// <summary>
    /// Exposes access to the underlying FileObject.
    /// </summary>
    public FileObject FileObject { get; }

    /// <summary>
    /// File name including extension
    /// </summary>
    public string Name => FileObject.Name ?? string.Empty;

    /// <summary>
    /// Directory of the file.
    /// </summary>
    public string PathText => FileObject.OriginalPath;

    /// <summary>
    /// Combined name and directory
    /// </summary>
    public string NameAndFolderText =>
        Name.Length > 0 ? $"{Name}  ·  {PathText}" : PathText;

    /// <summary>
    /// Full path including file name.
    /// </summary>
    public string FullPathText => Name.Length > 0 ? Path.Join(PathText, Name) : PathText;

    /// <summary>
    /// Last modified stamp for tooltip-friendly display.
    /// </summary>
    public string ModifiedText => FileObject.ModifiedDate.ToString("g", CultureInfo.CurrentCulture);

    /// <summary>
    /// Whether the group explicitly keeps this one occurrence.
    /// Keeping it switches removal off and cannot be switched off directly.
    /// </summary>
    public bool IsKept
    {
        get => _isKept;
        internal set
        {
            if (value != _isKept)
            {
                _isKept = value;
                // Becoming kept also unmarks the file for removal; becoming unkept leaves the
                // selection as it is.
                if (_isKept)
                {
                    _group.Selection.Set(FileObject, false);
                }

                RaisePropertyChanged(nameof(IsKept));
                RaisePropertyChanged(nameof(CanMarkForRemoval));
            }
        }
    }

    /// <summary>
    /// False when this occurrence is the keeper, since it may not be removed.
    /// </summary>
    public bool CanMarkForRemoval => !_isKept;

    /// <summary>
    /// Whether this occurrence is marked for removal. Mirrors the file's own
    /// <see cref="FileObject.IsDuplicateSelected"/>,
    /// so a group's selection can be set from outside (e.g. <c>DeleteDuplicatesInCloudCommand</c>)
    /// and be seen by the entry. A kept occurrence may not be marked for removal.
    /// </summary>
    public bool IsMarkedForRemoval
    {
        get => _group.Selection.Contains(FileObject);
        set
        {
            // Marking a kept occurrence is silently ignored, while unmarking it is still passed
            // through.
            if (IsKept && value)
            {
                return;
            }

            // Set only marks the file; the raised events keep the entry in sync.
            _group.Selection.Set(FileObject, value);
        }
    }

    #endregion

    #region Public Methods

    public void KeepThis()
    {
        // The group decides the keeper, so it can unset the previous one; IsKept cannot be set
        // from outside the assembly.
        _group.SetKeeper(this);
    }

    #endregion

    #region Private Methods

    private void FileObject_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(FileObject.IsDuplicateSelected))
        {
            // reflect changes that may be done on behalf from outside
            RaisePropertyChanged(nameof(IsMarkedForRemoval));
            // The group is told about every selection change of this file, including ones made by
            // other code.
            _group.NotifySelectionChanged();
        }
    }

    /// <summary>
    /// Detaches from the file's change events. The file may outlive the entry.
    /// </summary>
    internal void Detach() => FileObject.PropertyChanged -= FileObject_PropertyChanged;

    #endregion
}
