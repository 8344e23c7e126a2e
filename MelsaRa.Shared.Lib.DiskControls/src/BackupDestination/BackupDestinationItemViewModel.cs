using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination
{
    /// <summary>
    /// View model representing a single backup destination in the UI.
    /// </summary>
    public class BackupDestinationItemViewModel : INotifyPropertyChanged
    {
        private BackupDestination _model;
        private bool _isSelected;

        /// <summary>
        /// False on an edition that supports one backup destination only: the
        /// "Primary" badge is suppressed because with a single destination
        /// there is nothing to be primary relative to.
        /// </summary>
        public bool PriorityUiVisible { get; set; } = true;

        /// <summary>
        /// Whether the legend axis under the fill bar is painted. Also selects
        /// the width of the fill bar (see <see cref="FillBarWidth"/>).
        /// </summary>
        public bool ShowLegend { get; set; } = true;

        /// <summary>
        /// Encryption state of the destination's volume. <c>Unknown</c> hides
        /// the badge for an unprotected drive; an unprotected portable drive is
        /// shown as a warning.
        /// </summary>
        public MelsaRa.Shared.Lib.Support.VolumeEncryptionStatus EncryptionStatus { get; set; }
            = MelsaRa.Shared.Lib.Support.VolumeEncryptionStatus.Unknown;

        /// <summary>
        /// Optional state tag rendered as a tone-coloured pill on the row.
        /// Empty hides the pill. The accompanying tone is set on
        /// <see cref="TagTone"/>.
        /// </summary>
        public string TagText { get; set; } = string.Empty;

        /// <summary>
        /// Visual tone of <see cref="TagText"/> — picks which semantic colour
        /// the theme paints the pill in. Ignored when <see cref="TagText"/> is
        /// empty.
        /// </summary>
        public MelsaRa.Shared.Lib.UI.Controls.PillTone TagTone { get; set; }
            = MelsaRa.Shared.Lib.UI.Controls.PillTone.Neutral;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="model">Underlying destination.</param>
        public BackupDestinationItemViewModel(BackupDestination model)
        {
            _model = model;
        }

        /// <summary>Underlying model.</summary>
        public BackupDestination Model => _model;

        /// <summary>Unique ID.</summary>
        public string Id => _model.Id;

        /// <summary>Display name.</summary>
        public string Name => _model.Name;

        /// <summary>Path or URI.</summary>
        public string PathOrUri => _model.PathOrUri;

        /// <summary>Destination type.</summary>
        public BackupDestinationType Type => _model.Type;

        /// <summary>Validation status.</summary>
        public BackupDestinationStatus Status => _model.Status;

        /// <summary>True if primary destination.</summary>
        public bool IsPrimary => _model.IsPrimary;

        /// <summary>Priority index.</summary>
        public int Priority => _model.Priority;

        /// <summary>True if online.</summary>
        public bool IsAvailable => _model.IsAvailable;

        /// <summary>True if config complete.</summary>
        public bool IsConfigured => _model.IsConfigured;

        /// <summary>Whether to show primary badge.</summary>
        public bool ShowPrimaryBadge => IsPrimary && PriorityUiVisible;

        /// <summary>
        /// Host override for whether the row can be selected.
        /// </summary>
        public bool IsSelectable { get; set; }

        /// <summary>
        /// Width of the fill bar inside the row. Wider on surfaces that draw the
        /// legend axis under the bar, narrower otherwise.
        /// </summary>
        public double FillBarWidth => ShowLegend ? 440 : 360;

        /// <summary>
        /// Optional host-supplied subtitle override.
        /// </summary>
        /// <remarks>
        /// When set, replaces the default <c>"&lt;type&gt;  ·  &lt;path&gt;"</c>
        /// line under the name.
        /// </remarks>
        public string? SubtitleOverride { get; set; }

        /// <summary>
        /// Subtitle line shown under the name. Host may override via
        /// <see cref="SubtitleOverride"/>; otherwise the standard
        /// type + path is rendered.
        /// </summary>
        public string Subtitle => SubtitleOverride ?? TypeDisplay + "  ·  " + PathOrUri;

        /// <summary>
        /// True when this is a physical, removable backup device (portable
        /// drive).
        /// </summary>
        public bool IsPortableDevice { get; set; }

        /// <summary>True when the reported status marks the destination's
        /// volume as protected.</summary>
        private bool IsVolumeProtected =>
            MelsaRa.Shared.Lib.Support.VolumeSecurity.MeansProtected(EncryptionStatus);

        /// <summary>Whether the destination is a portable drive whose volume is
        /// known to be unprotected — the case promoted to a warning.</summary>
        public bool IsUnprotectedPortable =>
            IsPortableDevice && !IsVolumeProtected &&
            EncryptionStatus != MelsaRa.Shared.Lib.Support.VolumeEncryptionStatus.Unknown;

        /// <summary>True when the destination's volume encryption should be shown as a
        /// row badge — the volume is protected, or it is an unprotected portable
        /// drive.</summary>
        public bool ShowEncryptionBadge => IsVolumeProtected || IsUnprotectedPortable;

        /// <summary>True when the badge marks a protection gap — an unprotected
        /// portable drive.</summary>
        public bool EncryptionBadgeIsWarning => IsUnprotectedPortable;

        /// <summary>Glyph for the row badge: closed lock when the volume is
        /// protected, open lock otherwise.</summary>
        public string EncryptionBadgeGlyph => IsVolumeProtected ? "\uE72E" : "\uE785";

        /// <summary>Text for the row badge — distinguishes the closed (protected) lock
        /// from the open one, since the glyphs alone are ambiguous.</summary>
        public string EncryptionBadgeText => IsVolumeProtected ? Properties.Resources.BackupDestinations_Badge_Encrypted : Properties.Resources.BackupDestinations_Badge_NotEncrypted;

        /// <summary>Label shown beside the icon when the volume is unprotected,
        /// or empty for a protected one.</summary>
        public string EncryptionBadgeLabel => IsVolumeProtected ? string.Empty : "\u00A0" + EncryptionBadgeText;

        /// <summary>Whether <see cref="TagText"/> is shown. False keeps the pill
        /// collapsed so destinations without a tag don’t reserve empty space.</summary>
        public bool ShowTag => !string.IsNullOrEmpty(TagText);

        /// <summary>Whether this destination is currently selected.</summary>
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Assigning the current value raises no event, so bindings do not re-evaluate for
                // a no-op.
                if (_isSelected == value) return;
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }

        /// <summary>Free space display string.</summary>
        public string FreeSpaceDisplay
        {
            get
            {
                // Zero or negative free space is treated as unknown and gives an empty string
                // rather than "0.0 KB".
                if (_model.FreeSpace <= 0)
                    return string.Empty;

                return string.Format(
                    Shared.Lib.UI.Properties.Resources.BackupDestination_FreeSpace,
                    FormatSize(_model.FreeSpace));
            }
        }

        /// <summary>Total size display string.</summary>
        public string TotalSpaceDisplay
        {
            get
            {
                if (_model.TotalSpace <= 0)
                    return string.Empty;

                return FormatSize(_model.TotalSpace);
            }
        }

        /// <summary>Backup usage display string.</summary>
        public string UsedByBackupsDisplay
        {
            get
            {
                if (_model.UsedByBackups <= 0)
                    return string.Empty;

                return FormatSize(_model.UsedByBackups);
            }
        }

        /// <summary>Status display string.</summary>
        public string StatusDisplay
        {
            get
            {
                return _model.Status switch
                {
                    BackupDestinationStatus.Available => Properties.Resources.BackupDestinations_Status_Available,
                    BackupDestinationStatus.NotAvailable => Properties.Resources.BackupDestinations_Status_NotAvailable,
                    BackupDestinationStatus.NotConfigured => Shared.Lib.UI.Properties.Resources.BackupDestination_NotConfigured,
                    _ => string.Empty,
                };
            }
        }

        /// <summary>Type display string.</summary>
        public string TypeDisplay => GetTypeDisplay(_model.Type);

        /// <summary>Returns localized label for a destination type.</summary>
        /// <param name="type">Destination type.</param>
        /// <returns>Localized type name.</returns>
        public static string GetTypeDisplay(BackupDestinationType type)
        {
            return type switch
            {
                BackupDestinationType.LocalFolder => Properties.Resources.BackupDestinations_Type_LocalFolder,
                BackupDestinationType.NetworkShare => Properties.Resources.BackupDestinations_Type_NetworkShare,
                BackupDestinationType.WebDav => Properties.Resources.BackupDestinations_Type_WebDav,
                BackupDestinationType.S3Compatible => Properties.Resources.BackupDestinations_Type_S3Compatible,
                _ => string.Empty,
            };
        }

        /// <summary>Priority display text.</summary>
        public string PriorityDisplay
        {
            get
            {
                if (_model.IsPrimary)
                    return $"{_model.Priority + 1} ({Properties.Resources.BackupDestinations_Primary})";

                return (_model.Priority + 1).ToString();
            }
        }

        /// <summary>Whether reported volume capacity is present.</summary>
        public bool HasKnownCapacity => _model.TotalSpace > 0;

        /// <summary>Used space as a percent of total capacity.</summary>
        public double TotalUsedPercentage
        {
            get
            {
                if (_model.TotalSpace <= 0)
                    return 0;

                // Used space is derived as total minus free and clamped at zero if free is
                // reported above total. Example: 1000 GB total and 250 GB free gives 75%.
                double used = _model.TotalSpace - _model.FreeSpace;
                if (used < 0) used = 0;
                return (used / (double)_model.TotalSpace) * 100;
            }
        }

        /// <summary>Backups percentage.</summary>
        public double BackupsUsedPercentage
        {
            get
            {
                if (_model.TotalSpace <= 0 || _model.UsedByBackups <= 0)
                    return 0;

                // Example: 400 GB of backups on a 1000 GB volume gives 40%. Nothing caps this at
                // 100, so backups larger than the reported total exceed it.
                return ((double)_model.UsedByBackups / _model.TotalSpace) * 100;
            }
        }

        /// <summary>
        /// Other volume usage percentage, excluding backup space.
        /// </summary>
        public double OtherUsedPercentage
        {
            get
            {
                // Other usage is what remains of the used share after backups. Example: 75% used
                // with 40% backups leaves 35%. The result is clamped at zero when backups exceed
                // the volume's measured use.
                double other = TotalUsedPercentage - BackupsUsedPercentage;
                return other > 0 ? other : 0;
            }
        }

        /// <summary>
        /// Host-supplied estimate of the current backup size, in bytes. Used to
        /// position the estimated-size marker on the capacity bar and to flag
        /// shortfalls when the free space cannot cover the run. Zero hides the
        /// marker.
        /// </summary>
        public long EstimatedBackupSize { get; set; }

        /// <summary>
        /// Percentage of total capacity occupied by the estimated backup size.
        /// </summary>
        public double EstimatedBackupPercentage
        {
            get
            {
                if (_model.TotalSpace <= 0 || EstimatedBackupSize <= 0)
                    return 0;

                // There is no upper cap here. An estimate larger than the volume gives a value
                // over 100, which the view has to tolerate.
                return ((double)EstimatedBackupSize / _model.TotalSpace) * 100;
            }
        }

        /// <summary>True when an estimated backup size is available to display.</summary>
        public bool ShowEstimatedLegend => EstimatedBackupSize > 0 && HasKnownCapacity;

        /// <summary>
        /// Bytes by which the estimated backup exceeds the destination's free
        /// space. Zero when the backup fits or no estimate is set.
        /// </summary>
        public long MissingSpaceBytes
        {
            get
            {
                // Without a known total the shortfall is reported as zero, even when free space
                // alone is known. No missing-space marker then appears.
                if (!HasKnownCapacity || EstimatedBackupSize <= 0)
                    return 0;

                // Example: a 100 GB estimate against 61.5 GB free leaves 38.5 GB missing. A free
                // space of zero or below is used as-is here.
                long shortfall = EstimatedBackupSize - _model.FreeSpace;
                return shortfall > 0 ? shortfall : 0;
            }
        }

        /// <summary>True when the estimated backup would not fit in the free space.</summary>
        public bool ShowMissingSpaceLegend => MissingSpaceBytes > 0;

        /// <summary>Legend text for the missing-space marker, e.g. "Missing space (38.5 GB)".</summary>
        public string MissingSpaceLabel
        {
            get
            {
                var bytes = MissingSpaceBytes;
                if (bytes <= 0)
                    return string.Empty;

                return Properties.Resources.SummaryBackupControl_Storage_MissingSpace
                    + " (" + FormatSize(bytes) + ")";
            }
        }

        /// <summary>Display text for the estimated backup size legend.</summary>
        public string EstimatedBackupLabel
        {
            get
            {
                if (EstimatedBackupSize <= 0)
                    return string.Empty;

                return string.Format(
                    Properties.Resources.BackupDestinations_ThisBackup,
                    FormatSize(EstimatedBackupSize));
            }
        }

        /// <summary>Caption like "340.6 GB free of 1.8 TB", or "Capacity unknown" when totals are unavailable.</summary>
        public string CapacityCaption =>
            HasKnownCapacity
                ? string.Format(Properties.Resources.BackupDestinations_FreeOfTotal, FormatSize(_model.FreeSpace), FormatSize(_model.TotalSpace))
                : Properties.Resources.BackupDestinations_CapacityUnknown;

        /// <summary>True when there is measurable backup usage to show on the bar.</summary>
        public bool ShowBackupsLegend => HasKnownCapacity && _model.UsedByBackups > 0;

        /// <summary>Display text for the backup usage legend.</summary>
        public string UsedByBackupsLabel
        {
            get
            {
                if (_model.UsedByBackups <= 0)
                    return string.Empty;

                return string.Format(
                    Properties.Resources.BackupDestinations_Legend_Backups,
                    FormatSize(_model.UsedByBackups));
            }
        }

        /// <summary>Set as primary command.</summary>
        public ICommand? SetPrimaryCommand { get; set; }

        /// <summary>Edit command.</summary>
        public ICommand? EditCommand { get; set; }

        /// <summary>Remove command.</summary>
        public ICommand? RemoveCommand { get; set; }

        /// <summary>Move up command.</summary>
        public ICommand? MoveUpCommand { get; set; }

        /// <summary>Move down command.</summary>
        public ICommand? MoveDownCommand { get; set; }

        /// <summary>Refreshes all display properties.</summary>
        public void Refresh()
        {
            // Every displayed value is computed from the model or from plain settable properties
            // that raise no event of their own. After changing the model's figures or
            // EstimatedBackupSize, EncryptionStatus or IsPortableDevice, call this so bindings
            // pick up the new values. Any new derived property needs adding to this list.
            OnPropertyChanged(nameof(Name));
            OnPropertyChanged(nameof(PathOrUri));
            OnPropertyChanged(nameof(Subtitle));
            OnPropertyChanged(nameof(IsPrimary));
            OnPropertyChanged(nameof(ShowPrimaryBadge));
            OnPropertyChanged(nameof(Priority));
            OnPropertyChanged(nameof(FreeSpaceDisplay));
            OnPropertyChanged(nameof(StatusDisplay));
            OnPropertyChanged(nameof(PriorityDisplay));
            OnPropertyChanged(nameof(HasKnownCapacity));
            OnPropertyChanged(nameof(TotalUsedPercentage));
            OnPropertyChanged(nameof(BackupsUsedPercentage));
            OnPropertyChanged(nameof(OtherUsedPercentage));
            OnPropertyChanged(nameof(EstimatedBackupPercentage));
            OnPropertyChanged(nameof(ShowEstimatedLegend));
            OnPropertyChanged(nameof(EstimatedBackupLabel));
            OnPropertyChanged(nameof(MissingSpaceBytes));
            OnPropertyChanged(nameof(ShowMissingSpaceLegend));
            OnPropertyChanged(nameof(MissingSpaceLabel));
            OnPropertyChanged(nameof(CapacityCaption));
            OnPropertyChanged(nameof(UsedByBackupsDisplay));
            OnPropertyChanged(nameof(UsedByBackupsLabel));
            OnPropertyChanged(nameof(ShowBackupsLegend));
            OnPropertyChanged(nameof(ShowEncryptionBadge));
            OnPropertyChanged(nameof(EncryptionBadgeIsWarning));
            OnPropertyChanged(nameof(EncryptionBadgeGlyph));
            OnPropertyChanged(nameof(EncryptionBadgeText));
            OnPropertyChanged(nameof(EncryptionBadgeLabel));
        }

        private static string FormatSize(long bytes)
        {
            // Units are binary (1024-based) with one decimal. 1536 bytes gives "1.5 KB", and
            // anything under 1 KB is still shown in KB, so 512 bytes gives "0.5 KB".
            if (bytes >= 1024L * 1024L * 1024L * 1024L)
                return $"{bytes / (1024.0 * 1024.0 * 1024.0 * 1024.0):F1} TB";
            if (bytes >= 1024L * 1024L * 1024L)
                return $"{bytes / (1024.0 * 1024.0 * 1024.0):F1} GB";
            if (bytes >= 1024L * 1024L)
                return $"{bytes / (1024.0 * 1024.0):F1} MB";
            return $"{bytes / 1024.0:F1} KB";
        }

        /// <summary>Event raised when a property changes.</summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>Raises PropertyChanged event.</summary>
        /// <param name="propertyName">Name of changed property.</param>
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            // The null-conditional call skips raising when nothing is subscribed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
