using System;
using System.Threading.Tasks;
using System.Windows;
using MelsaRa.DiskCommander.WinApp.Logic;
using MelsaRa.DiskCommander.WinApp.UI.Charts.Core;
using MelsaRa.Shared.Lib.UI.Converter;
using Resources = MelsaRa.DiskCommander.WinApp.Properties.Resources;

namespace MelsaRa.DiskCommander.WinApp.Dialogs
{
    /// <summary>
    /// Drive information dialog showing capacity, file system details, and hardware information.
    /// </summary>
    public partial class DriveInformationDialog : Window
    {
        /// <summary>
        /// Whether <see cref="DriveInformationDialog"/> can show the drive a file or
        /// drive object lives on. (False for remote objects, which don't have a
        /// local volume.)
        /// </summary>
        public static bool CanShowFor(FileObject? fileObject)
        {
            // A null object and an object without a volume both give false here, so callers can
            // use this check to enable a menu entry.
            FileObject volume = fileObject?.GetVolume;
            return volume != null && !volume.IsRemoteSnapshot;
        }

        /// <summary>
        /// Shows the drive information dialog for the drive a file or drive object
        /// lives on. Nothing is shown if the object has no volume.
        /// </summary>
        /// <param name="fileObject">The object whose drive to show.</param>
        /// <param name="owner">The window to own the dialog (optional).</param>
        public static void ShowFor(FileObject? fileObject, Window? owner)
        {
            // Unlike CanShowFor, this does not reject remote snapshots. Callers are expected to
            // check CanShowFor before calling this.
            FileObject volume = fileObject?.GetVolume;
            if (volume == null)
                return;

            DriveInformationDialog dialog = new(volume);
            // A window cannot own itself, so that case is skipped and the dialog opens without an
            // owner.
            if (owner != null && owner != dialog)
                dialog.Owner = owner;

            // The dialog is modal. Any hardware lookup still running keeps going after Loaded, and
            // its result is dropped if the window has closed by then.
            dialog.ShowDialog();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DriveInformationDialog"/> class.
        /// </summary>
        /// <param name="volumeObject">The file object representing the drive/volume.</param>
        public DriveInformationDialog(FileObject volumeObject)
        {
            // The named text blocks exist only after InitializeComponent, so every field update
            // has to come after this call.
            InitializeComponent();

            // Set section headers with the volume name
            string volumeName = string.IsNullOrEmpty(volumeObject.Name)
                ? Properties.Resources.Drive
                : volumeObject.Name;

            // Update header texts with the volume name directly
            StatusHeaderText.Text = string.Format(Properties.Resources.DiskInfo_StatusHeader, volumeName);
            // Each section header uses its own resource format. Each format takes the volume name
            // as placeholder {0}, and the generic "Drive" text is used when the volume has no
            // name.
            DetailHeaderText.Text = string.Format(Properties.Resources.DiskInfo_DetailHeader, volumeName);
            HardwareHeaderText.Text = string.Format(Properties.Resources.DiskInfo_HardwareHeader, volumeName);


            // Update capacity information
            UpdateCapacity(volumeObject);

            // Update pie chart with capacity data (always available)
            UpdatePieChart(volumeObject);

            // Get hardware info if already loaded (non-blocking). Otherwise show a
            // placeholder and load in a background thread.
            DiskHardwareInfo? hwInfo = volumeObject.HardwareInfoIfKnown;
            // Cached hardware info fills the dialog at once. Otherwise every field shows
            // "Determining" until LoadHardwareAsync replaces it.
            if (hwInfo != null)
            {
                UpdateDetailedInformation(volumeObject, hwInfo);
                UpdateHardwareInformation(hwInfo);
            }
            else
            {
                UpdateDetailedInformation(volumeObject, null, Properties.Resources.DiskInfo_Determining);
                ShowHardwareText(Properties.Resources.DiskInfo_Determining);
                // The load is deferred to Loaded so the window appears before the slow query
                // starts. The handler is async void, which is why LoadHardwareAsync catches its
                // own exceptions.
                Loaded += async (_, _) => await LoadHardwareAsync(volumeObject);
            }
        }

        /// <summary>
        /// Reads HardwareInfo on a pool thread so the UI stays responsive. The continuation comes
        /// back on the UI thread, because await captures the WPF dispatcher context.
        /// </summary>
        private async Task LoadHardwareAsync(FileObject volumeObject)
        {
            DiskHardwareInfo? hwInfo;
            try
            {
                hwInfo = await Task.Run(() => volumeObject.HardwareInfo);
            }
            catch (Exception ex)
            {
                // A failed lookup is logged and then treated like missing info, so the user sees
                // "not available" instead of an exception.
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error(nameof(LoadHardwareAsync), ex);
                hwInfo = null;
            }

            // Writing to text blocks after the window has closed is pointless, so the result is
            // dropped.
            if (!IsLoaded)
                return; // window was closed while we were loading

            // Both sections get refreshed because the file system, serial number and cluster
            // fields in the detail section also come from the hardware info.
            UpdateDetailedInformation(volumeObject, hwInfo);
            UpdateHardwareInformation(hwInfo);
        }

        /// <summary>
        /// Updates the capacity fields in the "Status" section (Size / Free Space but no pie chart).
        /// </summary>
        /// <param name="volumeObject">The file object representing the drive/volume.</param>
        private void UpdateCapacity(FileObject volumeObject)
        {
            // These are the formatted figures with two decimals. The detail section shows the same
            // values in plain bytes.
            long totalBytes = volumeObject.DriveTotalSize;
            long freeBytes = volumeObject.DriveAvailableFreeSpace;

            SizeText.Text = Converter.ConvertBytes(totalBytes, 2, true);
            FreeSpaceText.Text = Converter.ConvertBytes(freeBytes, 2, true);
        }

        /// <summary>
        /// Updates the detailed file system information section.
        /// </summary>
        /// <param name="volumeObject">The file object representing the drive/volume.</param>
        /// <param name="hwInfo">The hardware and volume info, or null if it isn't known.</param>
        /// <param name="pending">
        /// When non-null, used as a placeholder for the not-yet-known fields (file
        /// system / serial / cluster info) while the hardware info is being
        /// determined; null once it's known.
        /// </param>
        private void UpdateDetailedInformation(FileObject volumeObject, DiskHardwareInfo? hwInfo, string? pending = null)
        {
            // While loading, the "Determining" text takes the place of "not available", so both
            // states can share one code path.
            string notAvailable = pending ?? Properties.Resources.DiskInfo_NotAvailable;

            // File system type — from the cached hardware info, or Not Available
            if (hwInfo != null && !string.IsNullOrEmpty(hwInfo.FileSystemType))
            {
                FileSystemText.Text = hwInfo.FileSystemType;
            }
            else
            {
                FileSystemText.Text = notAvailable;
            }

            // Volume label from file object — always available
            string label = volumeObject.VolumeLabel;
            VolumeNameText.Text = !string.IsNullOrEmpty(label) ? label : Properties.Resources.DiskInfo_NoLabel;

            // Volume serial number — from the cached hardware info, or Not Available
            if (hwInfo != null && !string.IsNullOrEmpty(hwInfo.VolumeSerialNumber))
            {
                SerialNumberText.Text = hwInfo.VolumeSerialNumber;
            }
            else
            {
                SerialNumberText.Text = notAvailable;
            }

            // Size and free space in plain bytes
            long totalBytes = volumeObject.DriveTotalSize;
            long freeBytes = volumeObject.DriveAvailableFreeSpace;
            // The negative-to-ulong cast would wrap, so this relies on the drive sizes never being
            // negative.
            DetailSizeText.Text = Converter.ConvertBytesPlain((ulong)totalBytes, true);
            DetailFreeSpaceText.Text = Converter.ConvertBytesPlain((ulong)freeBytes, true);

            // Cluster / sector info — from the cached hardware info, or Not Available
            if (hwInfo != null)
            {
                BytesPerSectorText.Text = hwInfo.BytesPerSector.HasValue ? $"{hwInfo.BytesPerSector.Value}" : notAvailable;
                SectorsPerClusterText.Text = hwInfo.SectorsPerCluster.HasValue ? $"{hwInfo.SectorsPerCluster.Value}" : notAvailable;
                ClusterSizeText.Text = hwInfo.ClusterSize.HasValue ? $"{hwInfo.ClusterSize.Value}" : notAvailable;

                // A zero cluster size would cause a divide-by-zero, so it is treated as unknown.
                if (hwInfo.ClusterSize.HasValue && hwInfo.ClusterSize.Value > 0)
                {
                    // Integer division floors the result. For example, 1,000,000,000 bytes with
                    // 4096-byte clusters gives 244,140 clusters, and any partial cluster is
                    // dropped.
                    long totalClusters = totalBytes / hwInfo.ClusterSize.Value;
                    long freeClusters = freeBytes / hwInfo.ClusterSize.Value;

                    ClustersTotalText.Text = Converter.PrettyNumberConverter(totalClusters);
                    ClustersFreeText.Text = Converter.PrettyNumberConverter(freeClusters);
                }
                else
                {
                    ClustersTotalText.Text = notAvailable;
                    ClustersFreeText.Text = notAvailable;
                }
            }
            else
            {
                ClustersTotalText.Text = notAvailable;
                ClustersFreeText.Text = notAvailable;
                ClusterSizeText.Text = notAvailable;
                SectorsPerClusterText.Text = notAvailable;
                BytesPerSectorText.Text = notAvailable;
            }
        }

        /// <summary>
        /// Updates the disk usage slices in the Status section donut.
        /// </summary>
        private void UpdatePieChart(FileObject volumeObject)
        {
            long totalBytes = volumeObject.DriveTotalSize;
            long freeBytes = volumeObject.DriveAvailableFreeSpace;
            long usedBytes = volumeObject.DriveUsedSpace;

            // This avoids dividing by zero. The donut is simply left empty when the drive reports
            // no size.
            if (totalBytes == 0)
                return; // Cannot build a valid pie chart

            // Used and free come from separate properties, so the two percentages do not have to
            // add up to exactly 100.
            double usedPercentage = (usedBytes / (double)totalBytes) * 100;
            double freePercentage = (freeBytes / (double)totalBytes) * 100;

            DiskUsagePieChart.SetSlices(BuildCapacitySlices(usedPercentage, freePercentage));
        }

        /// <summary>
        /// Builds the "Disk Usage" donut: used (intensity-banded, red when nearly full)
        /// vs. free headroom (neutral grey — free space isn't a health signal).
        /// </summary>
        private static System.Collections.Generic.List<DonutSlice> BuildCapacitySlices(
            double usedPercent, double freePercent)
        {
            return new System.Collections.Generic.List<DonutSlice>
            {
                new(Properties.Resources.DiskInfo_Used, usedPercent, ChartTheme.CapacityBrush(usedPercent))
                {
                    // F1 gives one decimal place, so 73.456 is shown as "73.5% Used".
                    DisplayText = $"{usedPercent:F1}% {Properties.Resources.DiskInfo_Used}"
                },
                new(Properties.Resources.DiskInfo_FreeShort, freePercent, ChartTheme.CapacityTrackBrush)
                {
                    DisplayText = $"{freePercent:F1}% {Properties.Resources.DiskInfo_FreeShort}"
                }
            };
        }

        /// <summary>
        /// Updates the Hardware section fields from the cached DiskHardwareInfo.
        /// </summary>
        private void UpdateHardwareInformation(DiskHardwareInfo? hwInfo)
        {
            // This is the plain "not available" text, not the loading placeholder, because this
            // method runs only after the info is known or has failed.
            string notAvailable = Properties.Resources.DiskInfo_NotAvailable;

            if (hwInfo == null)
            {
                // No hardware info — show message
                HW_NotAvailableText.Visibility = Visibility.Visible;
                // When no info is available, the admin-required note is shown twice: once in every
                // field and once in the separate message below them.
                ShowHardwareText(Properties.Resources.DiskInfo_NotAvailable_AdminRequired);
                return;
            }

            // Hide the "not available" message when we have data
            HW_NotAvailableText.Visibility = Visibility.Collapsed;

            // Populate all hardware fields
            HW_ModelText.Text = !string.IsNullOrEmpty(hwInfo.Model) ? hwInfo.Model : notAvailable;
            HW_ManufacturerText.Text = !string.IsNullOrEmpty(hwInfo.Manufacturer) ? hwInfo.Manufacturer : notAvailable;
            HW_SerialNumberText.Text = !string.IsNullOrEmpty(hwInfo.SerialNumber) ? hwInfo.SerialNumber : notAvailable;
            HW_FirmwareVersionText.Text = !string.IsNullOrEmpty(hwInfo.FirmwareVersion) ? hwInfo.FirmwareVersion : notAvailable;
            HW_MediaTypeText.Text = !string.IsNullOrEmpty(hwInfo.MediaType) ? hwInfo.MediaType : notAvailable;
            HW_InterfaceTypeText.Text = !string.IsNullOrEmpty(hwInfo.InterfaceType) ? hwInfo.InterfaceType : notAvailable;
            HW_BusTypeText.Text = !string.IsNullOrEmpty(hwInfo.BusType) ? hwInfo.BusType : notAvailable;
            HW_StatusText.Text = !string.IsNullOrEmpty(hwInfo.Status) ? hwInfo.Status : notAvailable;
            HW_DeviceIDText.Text = !string.IsNullOrEmpty(hwInfo.DeviceID) ? hwInfo.DeviceID : notAvailable;
            HW_PNPDeviceIDText.Text = !string.IsNullOrEmpty(hwInfo.PNPDeviceID) ? hwInfo.PNPDeviceID : notAvailable;

            // Physical disk low-level info
            HW_TotalSectorsText.Text = hwInfo.TotalSectors.HasValue
                ? Converter.PrettyNumberConverter(hwInfo.TotalSectors.Value) : notAvailable;
            // The "bytes" unit here is a literal string and is not localized.
            HW_PhysicalBlockSizeText.Text = hwInfo.PhysicalBlockSize.HasValue
                ? $"{hwInfo.PhysicalBlockSize.Value} bytes" : notAvailable;

            // Volume info
            HW_PartitionCountText.Text = hwInfo.PartitionCount.HasValue
                ? hwInfo.PartitionCount.Value.ToString() : notAvailable;
            HW_PartitionStyleText.Text = !string.IsNullOrEmpty(hwInfo.PartitionStyle)
                ? hwInfo.PartitionStyle : notAvailable;
            HW_VolumeSerialNumberText.Text = !string.IsNullOrEmpty(hwInfo.VolumeSerialNumber)
                ? hwInfo.VolumeSerialNumber : notAvailable;
            HW_CompressedText.Text = hwInfo.Compressed.HasValue
                ? (hwInfo.Compressed.Value ? Properties.Resources.Yes : Properties.Resources.No)
                : notAvailable;
            HW_SupportsCompressionText.Text = hwInfo.SupportsFileBasedCompression.HasValue
                ? (hwInfo.SupportsFileBasedCompression.Value ? Properties.Resources.Yes : Properties.Resources.No)
                : notAvailable;

            // Drive health
            HW_SmartStatusText.Text = !string.IsNullOrEmpty(hwInfo.SmartStatus) ? hwInfo.SmartStatus : notAvailable;
        }

        /// <summary>
        /// Shows a text message across all hardware fields.
        /// </summary>
        /// <param name="text">The text to display.</param>
        private void ShowHardwareText(string text)
        {
            // This list has to name the same fields that UpdateHardwareInformation fills. A field
            // added there but left out here would keep stale text.
            HW_ModelText.Text = text;
            HW_ManufacturerText.Text = text;
            HW_SerialNumberText.Text = text;
            HW_FirmwareVersionText.Text = text;
            HW_InterfaceTypeText.Text = text;
            HW_MediaTypeText.Text = text;
            HW_BusTypeText.Text = text;
            HW_DeviceIDText.Text = text;
            HW_StatusText.Text = text;
            HW_PartitionCountText.Text = text;
            HW_VolumeSerialNumberText.Text = text;
            HW_CompressedText.Text = text;
            HW_TotalSectorsText.Text = text;
            HW_PhysicalBlockSizeText.Text = text;
            HW_SmartStatusText.Text = text;
            HW_PartitionStyleText.Text = text;
            HW_PNPDeviceIDText.Text = text;
            HW_SupportsCompressionText.Text = text;
        }

        /// <summary>
        /// Handles the Close button click event.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // IsCancel on the button already lets Escape close the dialog through the same
            // handler.
            Close();
        }
    }
}
