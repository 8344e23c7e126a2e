/*
 * Shows disk information for the FileObject set as the control's DataContext. When the DataContext
 * changes, the control moves its PropertyChanged subscription to the new object and calls
 * UpdateData. UpdateData picks one of two layouts. A sub-root that is not a volume gets a summary
 * list with one row and mini pie chart per volume. Any other object gets the status, detail and
 * hardware sections and a large pie chart for its volume. Later changes to the analysis-related
 * properties of the watched object rebuild the view on the dispatcher thread.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using FileObject = MelsaRa.DiskStat.WinApp.FileObject;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskStat.WinApp.Logic;
using MelsaRa.DiskStat.WinApp.Properties;
using MelsaRa.DiskStat.WinApp.UI.Charts;
using MelsaRa.Shared.Lib.UI.Converter;
using OxyPlot;
using OxyPlot.Series;

namespace MelsaRa.DiskStat.WinApp.UI.MainControls
{
    /// <summary>
    /// Interaction logic for DiskInformationControl.xaml
    /// </summary>
    public partial class DiskInformationControl : UserControl
    {
        #region member attributes

        /// <summary>
        /// Object whose PropertyChanged event this control is subscribed to, kept so the handler
        /// can be removed when the DataContext changes. If the new DataContext is not a FileObject,
        /// the field keeps the previous object although its handler was already removed; removing
        /// it again on the next change has no effect.
        /// </summary>
        FileObject _currentFileObject;

        #endregion member attributes

        #region ctor

        public DiskInformationControl()
        {
            // Creates the named XAML elements (sections, text blocks, charts) that every Update
            // method writes to, so no update may run before this call.
            InitializeComponent();
        }

        #endregion ctor

        #region methods

        /// <summary>
        /// Aktualisiert die Anzeige basierend auf dem aktuellen FileObject
        /// </summary>
        public void UpdateData()
        {
            // A null or non-FileObject DataContext returns without touching any section, so the
            // control keeps showing whatever it displayed last.
            FileObject fileObject = DataContext as FileObject;
            if (fileObject == null)
                return;

            // Only the combination IsSubRoot true and IsVolume false selects the summary. An
            // object that is both a sub-root and a volume, or an ordinary folder or file, goes to
            // the detailed view.
            if (fileObject.IsSubRoot && !fileObject.IsVolume)
            {
                UpdateDriveSummaryView(fileObject);
            }
            else
            {
                UpdateDetailedView(fileObject);
            }
        }

        /// <summary>
        /// Erstellt die Laufwerksübersicht für SubRoot-Ebene
        /// </summary>
        private void UpdateDriveSummaryView(FileObject subRootObject)
        {
            // Sections ein-/ausblenden
            DriveSummarySection.Visibility = Visibility.Visible;
            // Exactly the inverse of the visibility settings in UpdateDetailedView, so only one
            // layout is ever visible after an update.
            StatusSection.Visibility = Visibility.Collapsed;
            DetailSection.Visibility = Visibility.Collapsed;
            HardwareSection.Visibility = Visibility.Collapsed;

            // Alle Volumes aus dem SubRoot sammeln
            List<DriveSummaryItem> driveSummaryItems = new List<DriveSummaryItem>();

            // A computer node is searched two levels deep (its sub-root children, then their
            // volume children); any other sub-root is searched one level. Children that are null,
            // or that are not sub-roots or volumes respectively, are skipped, and a null Children
            // collection simply yields no rows.
            if (subRootObject.IsComputer)
            {
                // Bei Computer alle SubRoots und deren Volumes durchsuchen
                if (subRootObject.Children != null)
                {
                    foreach (FileObject subRoot in subRootObject.Children.Where(sr => sr != null && sr.IsSubRoot))
                    {
                        if (subRoot.Children != null)
                        {
                            foreach (FileObject volume in subRoot.Children.Where(d => d != null && d.IsVolume))
                            {
                                // Rows appear in the order the volumes occur in the child
                                // collections, grouped by sub-root for a computer node.
                                driveSummaryItems.Add(CreateDriveSummaryItem(volume));
                            }
                        }
                    }
                }
            }
            else
            {
                // Bei einzelnem SubRoot die direkten Volume-Kinder durchsuchen
                if (subRootObject.Children != null)
                {
                    foreach (FileObject volume in subRootObject.Children.Where(d => d != null && d.IsVolume))
                    {
                        driveSummaryItems.Add(CreateDriveSummaryItem(volume));
                    }
                }
            }

            // A new list is assigned on every update, replacing the previous rows; when no volumes
            // were found, the list is empty and no rows are shown.
            DriveSummaryList.ItemsSource = driveSummaryItems;
        }

        /// <summary>
        /// Erstellt ein DriveSummaryItem für ein Volume
        /// </summary>
        private DriveSummaryItem CreateDriveSummaryItem(FileObject drive)
        {
            // WICHTIG: Verwende die "Drive*" Properties,
            // nicht die Folder-Properties!
            long totalSize = drive.DriveTotalSize;
            // Used and free space are read separately rather than derived from each other, so each
            // slice reflects its own drive property.
            long freeSpace = drive.DriveAvailableFreeSpace;
            long usedSpace = drive.DriveUsedSpace;

            // Mini Pie Chart erstellen
            PlotModel pieChartModel = new PlotModel
            {
                Background = OxyColors.Transparent,
                TextColor = ChartHelpers.TextColor,
                DefaultFont = SharedConfig.DefaultFont,
                DefaultFontSize = SharedConfig.DefaultFontSizeCompact,
                PlotMargins = new OxyThickness(0)
            };

            // Nur wenn totalSize > 0 ist, Chart erstellen
            if (totalSize > 0)
            {
                // A full 360 degree pie with no inner hole and no text inside the slices; the
                // outside label shows the slice value, which is already a percentage, with one
                // decimal.
                PieSeries pieSeries = new PieSeries
                {
                    StrokeThickness = 2,
                    InsideLabelPosition = 0.5,
                    AngleSpan = 360,
                    StartAngle = 0,
                    InnerDiameter = 0,
                    OutsideLabelFormat = "{0:F1}%",
                    InsideLabelFormat = ""
                };

                // Example: total 500 GB, used 350 GB, free 150 GB gives 70.0 and 30.0. The cast to
                // double keeps the fraction, which long division would drop to 0. The two values
                // add up to 100 only when used plus free equals total.
                double usedPercent = (double)usedSpace / totalSize * 100;
                double freePercent = (double)freeSpace / totalSize * 100;

                // The label puts the percentage before the localized word, for example "70.0% "
                // followed by the used text.
                string usedLabel = $"{usedPercent:F1}% {Properties.Resources.DiskInfo_Used}";
                pieSeries.Slices.Add(new PieSlice(usedLabel, usedPercent)
                {
                    Fill = ChartHelpers.DiskInfoPieChartUsedColor,
                    IsExploded = false,
                });

                // In the mini chart both slices stay flat; only the detailed chart explodes the
                // free slice.
                string freeLabel = $"{freePercent:F1}% {Properties.Resources.DiskInfo_FreeShort}";
                pieSeries.Slices.Add(new PieSlice(freeLabel, freePercent)
                {
                    Fill = ChartHelpers.DiskInfoPieChartFreeColor,
                    IsExploded = false
                });

                // With a total size of zero this line is not reached, and the row still gets a
                // PlotModel, but one without any series, so an empty chart is shown instead of
                // dividing by zero.
                pieChartModel.Series.Add(pieSeries);
            }

            // A null volume label falls back to the no-label text, but an empty label stays empty
            // here, whereas the detail view treats empty and null alike.
            return new DriveSummaryItem
            {
                DriveLetter = drive.Name ?? "",
                DriveName = drive.VolumeLabel ?? Properties.Resources.DiskInfo_NoLabel,
                SizeFormatted = Converter.ConvertBytes(totalSize, 2, true),
                FreeFormatted = Converter.ConvertBytes(freeSpace, 2, true),
                UsedFormatted = Converter.ConvertBytes(usedSpace, 2, true),
                PieChartModel = pieChartModel
            };
        }

        /// <summary>
        /// Aktualisiert die Detailansicht für Volume-Ebene
        /// </summary>
        private void UpdateDetailedView(FileObject fileObject)
        {
            // Sections ein-/ausblenden
            DriveSummarySection.Visibility = Visibility.Collapsed;
            // Shows the three detail sections and hides the summary, the reverse of
            // UpdateDriveSummaryView.
            StatusSection.Visibility = Visibility.Visible;
            DetailSection.Visibility = Visibility.Visible;
            HardwareSection.Visibility = Visibility.Visible;

            // If this yields null, the sections have already been made visible but keep the texts
            // and chart from the previous update.
            FileObject volumeObject = fileObject.GetVolumeOrSubRoot;
            if (volumeObject == null)
                return;

            // Header-Texte setzen
            string driveLetter = volumeObject.Name ?? Properties.Resources.Drive;
            // Each header resource is used as a format string whose {0} receives the volume name,
            // or the generic drive text when the name is null.
            StatusHeaderText.Text = string.Format(Properties.Resources.DiskInfo_StatusHeader, driveLetter);
            DetailHeaderText.Text = string.Format(Properties.Resources.DiskInfo_DetailHeader, driveLetter);
            HardwareHeaderText.Text = string.Format(Properties.Resources.DiskInfo_HardwareHeader, driveLetter);

            // The four calls write to disjoint sets of elements, so their order does not affect
            // the result; all of them read the same volume object.
            UpdateStatusInformation(volumeObject);
            UpdateDetailedInformation(volumeObject);
            UpdateHardwareInformation(volumeObject);
            UpdatePieChart(volumeObject);
        }

        /// <summary>
        /// Aktualisiert Statusinformationen
        /// </summary>
        private void UpdateStatusInformation(FileObject volumeObject)
        {
            // WICHTIG: Verwende die "Drive*" Properties,
            // nicht die Folder-Properties!
            long size = volumeObject.DriveTotalSize;
            // Total and free space come from the drive properties, not from the analyzed folder
            // size, so they are available before any analysis has run.
            long freeSpace = volumeObject.DriveAvailableFreeSpace;

            SizeText.Text = Converter.ConvertBytes(size, 2, true);
            FreeSpaceText.Text = Converter.ConvertBytes(freeSpace, 2, true);

            // A null AnalysisDate means the volume has not been scanned, and all three count
            // fields show the not-analyzed text instead of zeros.
            if (volumeObject.AnalysisDate != null)
            {
                long fileCount = volumeObject.FileCount;
                long folderCount = volumeObject.FolderCount;

                AnalyzedFoldersText.Text = Converter.PrettyNumberConverter(folderCount);
                AnalyzedFilesText.Text = Converter.PrettyNumberConverter(fileCount);
                // The combined field is the plain sum, for example 1,200 files and 300 folders
                // give 1,500.
                FilesAndFoldersText.Text = Converter.PrettyNumberConverter(fileCount + folderCount);
            }
            else
            {
                AnalyzedFoldersText.Text = Properties.Resources.DiskInfo_NotAnalyzed;
                AnalyzedFilesText.Text = Properties.Resources.DiskInfo_NotAnalyzed;
                FilesAndFoldersText.Text = Properties.Resources.DiskInfo_NotAnalyzed;
            }
        }

        /// <summary>
        /// Aktualisiert Detailinformationen
        /// </summary>
        private void UpdateDetailedInformation(FileObject volumeObject)
        {
            // Hardware-Info holen (falls verfügbar)
            DiskHardwareInfo? hardwareInfo = volumeObject.HardwareInfo;

            // Dateisystem-Typ (von Hardware-Info)
            if (hardwareInfo != null && !string.IsNullOrEmpty(hardwareInfo.FileSystemType))
            {
                // The file system type is taken only from the hardware info; there is no other
                // source for it here.
                FileSystemText.Text = hardwareInfo.FileSystemType;
            }
            else
            {
                FileSystemText.Text = Properties.Resources.DiskInfo_NotAvailable;
            }

            // Volume-Name
            string? volumeLabel = volumeObject.VolumeLabel;
            // Null and empty labels both show the no-label text.
            VolumeNameText.Text = !string.IsNullOrEmpty(volumeLabel) ? volumeLabel : Properties.Resources.DiskInfo_NoLabel;

            // Seriennummer (von Hardware-Info)
            if (hardwareInfo != null && !string.IsNullOrEmpty(hardwareInfo.VolumeSerialNumber))
            {
                // The serial number shown here is the logical volume serial number, the same value
                // the hardware section shows in its volume serial field.
                SerialNumberText.Text = hardwareInfo.VolumeSerialNumber;
            }
            else
            {
                SerialNumberText.Text = Properties.Resources.DiskInfo_NotAvailable;
            }

            // WICHTIG: Verwende die "Drive*" Properties
            long totalSize = volumeObject.DriveTotalSize;
            long freeSpace = volumeObject.DriveAvailableFreeSpace;

            // The detail section formats the same sizes as the status section, but through
            // ConvertBytesPlain instead of ConvertBytes.
            DetailSizeText.Text = Converter.ConvertBytesPlain(
                (ulong)totalSize, true);
            DetailFreeSpaceText.Text = Converter.ConvertBytesPlain(
                (ulong)freeSpace, true);

            // Hardware-Info für Cluster-Details nutzen
            if (hardwareInfo != null)
            {
                // Each cluster value is checked on its own, so partial hardware info shows the
                // known values and the not-available text for the rest.
                BytesPerSectorText.Text = hardwareInfo.BytesPerSector.HasValue ? $"{hardwareInfo.BytesPerSector.Value}" : Properties.Resources.DiskInfo_NotAvailable;
                SectorsPerClusterText.Text = hardwareInfo.SectorsPerCluster.HasValue ? $"{hardwareInfo.SectorsPerCluster.Value}" : Properties.Resources.DiskInfo_NotAvailable;
                ClusterSizeText.Text = hardwareInfo.ClusterSize.HasValue ? $"{hardwareInfo.ClusterSize.Value}" : Properties.Resources.DiskInfo_NotAvailable;

                // Cluster-Anzahl berechnen (falls Cluster-Größe bekannt)
                if (hardwareInfo.ClusterSize.HasValue && hardwareInfo.ClusterSize.Value > 0)
                {
                    // Integer division truncates; for example 1,000,204,886,016 bytes with a
                    // 4,096-byte cluster gives 244,190,646 clusters, and 10,000 free bytes would
                    // give 2. The greater-than-zero check above prevents division by zero.
                    long totalClusters = totalSize / hardwareInfo.ClusterSize.Value;
                    long freeClusters = freeSpace / hardwareInfo.ClusterSize.Value;

                    ClustersTotalText.Text = Converter.PrettyNumberConverter(totalClusters);
                    ClustersFreeText.Text = Converter.PrettyNumberConverter(freeClusters);
                }
                else
                {
                    // A missing or zero cluster size leaves the cluster counts unknown, even
                    // though sector and cluster values may have been shown above.
                    ClustersTotalText.Text = Properties.Resources.DiskInfo_NotAvailable;
                    ClustersFreeText.Text = Properties.Resources.DiskInfo_NotAvailable;
                }
            }
            else
            {
                // Keine Hardware-Info verfügbar
                ClustersTotalText.Text = Properties.Resources.DiskInfo_NotAvailable;
                // With no hardware info at all, all five cluster-related fields get the same
                // not-available text.
                ClustersFreeText.Text = Properties.Resources.DiskInfo_NotAvailable;
                ClusterSizeText.Text = Properties.Resources.DiskInfo_NotAvailable;
                SectorsPerClusterText.Text = Properties.Resources.DiskInfo_NotAvailable;
                BytesPerSectorText.Text = Properties.Resources.DiskInfo_NotAvailable;
            }
        }

        /// <summary>
        /// Aktualisiert Piechart
        /// </summary>
        private void UpdatePieChart(FileObject volumeObject)
        {
            // WICHTIG: Verwende die "Drive*" Properties
            long totalSize = volumeObject.DriveTotalSize;
            // This reads the same three drive properties as CreateDriveSummaryItem, so summary
            // rows and the detailed chart show the same percentages for a volume.
            long freeSpace = volumeObject.DriveAvailableFreeSpace;
            long usedSpace = volumeObject.DriveUsedSpace;

            // With a zero total, the method returns before assigning a model, so DiskUsagePieChart
            // keeps the chart of the previously shown volume.
            if (totalSize == 0)
                return;

            // The chart style matches the mini charts in the summary list: transparent background,
            // shared font and compact size, and no plot margins.
            PlotModel plotModel = new PlotModel
            {
                Background = OxyColors.Transparent,
                TextColor = ChartHelpers.TextColor,
                DefaultFont = SharedConfig.DefaultFont,
                DefaultFontSize = SharedConfig.DefaultFontSizeCompact,
                PlotMargins = new OxyThickness(0)
            };

            // The series settings are the same as in the mini charts; the empty inside format
            // keeps the slice faces free of text.
            PieSeries pieSeries = new PieSeries
            {
                StrokeThickness = 2,
                InsideLabelPosition = 0.5,
                AngleSpan = 360,
                StartAngle = 0,
                InnerDiameter = 0,
                OutsideLabelFormat = "{0:F1}%",
                InsideLabelFormat = "" // Keine Labels im Pie-Chart
            };

            // Example: 120 GB used and 80 GB free of 200 GB gives 60.0 and 40.0.
            double usedPercent = (double)usedSpace / totalSize * 100;
            double freePercent = (double)freeSpace / totalSize * 100;

            // Labels mit Prozentzahl vor dem Text
            string usedLabel = $"{usedPercent:F1}% {Properties.Resources.DiskInfo_Used}";
            // The used slice is added first and so starts at angle 0; the slice order also sets
            // the legend order.
            pieSeries.Slices.Add(new PieSlice(usedLabel, usedPercent)
            {
                IsExploded = false,
                Fill = ChartHelpers.DiskInfoPieChartUsedColor,
            });

            string freeLabel = $"{freePercent:F1}% {Properties.Resources.DiskInfo_FreeShort}";
            // Only the free slice is exploded, which sets it apart in the larger chart.
            pieSeries.Slices.Add(new PieSlice(freeLabel, freePercent)
            {
                IsExploded = true,
                Fill = ChartHelpers.DiskInfoPieChartFreeColor
            });

            plotModel.Series.Add(pieSeries);

            // The legend sits below the chart, outside the plot area and laid out horizontally.
            // The mini charts in the summary have no legend.
            plotModel.Legends.Add(new OxyPlot.Legends.Legend
            {
                LegendPosition = OxyPlot.Legends.LegendPosition.BottomCenter,
                LegendPlacement = OxyPlot.Legends.LegendPlacement.Outside,
                LegendOrientation = OxyPlot.Legends.LegendOrientation.Horizontal,
                LegendTextColor = ChartHelpers.TextColor,
                LegendFont = SharedConfig.DefaultFont,
                LegendFontSize = SharedConfig.DefaultFontSizeCompact
            });

            // A new model is built and assigned on each update rather than changing the existing
            // one, so the old series and legend are not carried over.
            DiskUsagePieChart.Model = plotModel;
        }

        /// <summary>
        /// Aktualisiert Hardwareinformationen
        /// </summary>
        private void UpdateHardwareInformation(FileObject volumeObject)
        {
            // Hardware info may be null; in that case every hardware field is filled with a single
            // fallback message.
            DiskHardwareInfo? hardwareInfo = volumeObject.HardwareInfo;
            // Starts as the plain not-available text; it is replaced only in the null branch
            // below.
            string notAvailableMsg = Properties.Resources.DiskInfo_NotAvailable;

            // Without any hardware info the notice element is shown, and all eighteen hardware
            // fields get the admin-required variant of the message. The method then returns before
            // any field is read.
            if (hardwareInfo == null)
            {
                HW_NotAvailableText.Visibility = Visibility.Visible;
                notAvailableMsg = Properties.Resources.DiskInfo_NotAvailable_AdminRequired;


                HW_ModelText.Text = notAvailableMsg;
                HW_ManufacturerText.Text = notAvailableMsg;
                HW_SerialNumberText.Text = notAvailableMsg;
                HW_FirmwareVersionText.Text = notAvailableMsg;
                HW_InterfaceTypeText.Text = notAvailableMsg;
                HW_MediaTypeText.Text = notAvailableMsg;
                HW_BusTypeText.Text = notAvailableMsg;
                HW_DeviceIDText.Text = notAvailableMsg;
                HW_StatusText.Text = notAvailableMsg;
                HW_PartitionCountText.Text = notAvailableMsg;
                HW_VolumeSerialNumberText.Text = notAvailableMsg;
                HW_CompressedText.Text = notAvailableMsg;
                HW_TotalSectorsText.Text = notAvailableMsg;
                HW_PhysicalBlockSizeText.Text = notAvailableMsg;
                HW_SmartStatusText.Text = notAvailableMsg;
                HW_PartitionStyleText.Text = notAvailableMsg;
                HW_PNPDeviceIDText.Text = notAvailableMsg;
                HW_SupportsCompressionText.Text = notAvailableMsg;

                return;
            }

            // Once hardware info exists, the notice is hidden and each field falls back on its own
            // to the plain not-available text. String fields are checked with IsNullOrEmpty,
            // numeric fields with HasValue, and boolean fields map to the Yes and No resources.
            // The physical block size appends a literal " bytes" that is not taken from the
            // resources.
            HW_NotAvailableText.Visibility = Visibility.Collapsed;

            // Modell
            HW_ModelText.Text = !string.IsNullOrEmpty(hardwareInfo.Model) 
                ? hardwareInfo.Model 
                : Properties.Resources.DiskInfo_NotAvailable;

            // Hersteller
            HW_ManufacturerText.Text = !string.IsNullOrEmpty(hardwareInfo.Manufacturer) 
                ? hardwareInfo.Manufacturer 
                : Properties.Resources.DiskInfo_NotAvailable;

            // Seriennummer (physisches Gerät)
            HW_SerialNumberText.Text = !string.IsNullOrEmpty(hardwareInfo.SerialNumber) 
                ? hardwareInfo.SerialNumber 
                : Properties.Resources.DiskInfo_NotAvailable;

            // Firmware-Version
            HW_FirmwareVersionText.Text = !string.IsNullOrEmpty(hardwareInfo.FirmwareVersion) 
                ? hardwareInfo.FirmwareVersion 
                : Properties.Resources.DiskInfo_NotAvailable;

            // Medientyp
            HW_MediaTypeText.Text = !string.IsNullOrEmpty(hardwareInfo.MediaType) 
                ? hardwareInfo.MediaType 
                : Properties.Resources.DiskInfo_NotAvailable;

            // Schnittstellentyp
            HW_InterfaceTypeText.Text = !string.IsNullOrEmpty(hardwareInfo.InterfaceType) 
                ? hardwareInfo.InterfaceType 
                : Properties.Resources.DiskInfo_NotAvailable;

            // Bus-Typ
            HW_BusTypeText.Text = !string.IsNullOrEmpty(hardwareInfo.BusType) 
                ? hardwareInfo.BusType 
                : Properties.Resources.DiskInfo_NotAvailable;

            // Status
            HW_StatusText.Text = !string.IsNullOrEmpty(hardwareInfo.Status) 
                ? hardwareInfo.Status 
                : Properties.Resources.DiskInfo_NotAvailable;

            // Device ID
            HW_DeviceIDText.Text = !string.IsNullOrEmpty(hardwareInfo.DeviceID) 
                ? hardwareInfo.DeviceID 
                : Properties.Resources.DiskInfo_NotAvailable;

            // PNP Device ID
            HW_PNPDeviceIDText.Text = !string.IsNullOrEmpty(hardwareInfo.PNPDeviceID) 
                ? hardwareInfo.PNPDeviceID 
                : Properties.Resources.DiskInfo_NotAvailable;

            // Gesamtanzahl Sektoren
            HW_TotalSectorsText.Text = hardwareInfo.TotalSectors.HasValue
                ? Converter.PrettyNumberConverter(hardwareInfo.TotalSectors.Value)
                : Properties.Resources.DiskInfo_NotAvailable;

            // Physische Blockgröße
            HW_PhysicalBlockSizeText.Text = hardwareInfo.PhysicalBlockSize.HasValue
                ? $"{hardwareInfo.PhysicalBlockSize.Value} bytes"
                : Properties.Resources.DiskInfo_NotAvailable;

            // Partitionsanzahl
            HW_PartitionCountText.Text = hardwareInfo.PartitionCount.HasValue
                ? hardwareInfo.PartitionCount.Value.ToString()
                : Properties.Resources.DiskInfo_NotAvailable;

            // Partitionsstil
            HW_PartitionStyleText.Text = !string.IsNullOrEmpty(hardwareInfo.PartitionStyle) 
                ? hardwareInfo.PartitionStyle 
                : Properties.Resources.DiskInfo_NotAvailable;

            // Volume Seriennummer (logisches Volume, z.B. C:)
            HW_VolumeSerialNumberText.Text = !string.IsNullOrEmpty(hardwareInfo.VolumeSerialNumber) 
                ? hardwareInfo.VolumeSerialNumber 
                : Properties.Resources.DiskInfo_NotAvailable;

            // Komprimiert
            HW_CompressedText.Text = hardwareInfo.Compressed.HasValue 
                ? (hardwareInfo.Compressed.Value ? Properties.Resources.Yes : Properties.Resources.No)
                : Properties.Resources.DiskInfo_NotAvailable;

            // Unterstützt dateibasierte Komprimierung
            HW_SupportsCompressionText.Text = hardwareInfo.SupportsFileBasedCompression.HasValue 
                ? (hardwareInfo.SupportsFileBasedCompression.Value ? Properties.Resources.Yes : Properties.Resources.No)
                : Properties.Resources.DiskInfo_NotAvailable;

            // SMART-Status
            HW_SmartStatusText.Text = !string.IsNullOrEmpty(hardwareInfo.SmartStatus) 
                ? hardwareInfo.SmartStatus 
                : Properties.Resources.DiskInfo_NotAvailable;
        }

        #endregion methods

        #region eventhandlers

        /// <summary>
        /// DataContext hat geändert - Daten aktualisieren
        /// </summary>
        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Alten Event-Handler entfernen
            if (_currentFileObject != null)
                _currentFileObject.PropertyChanged -= FileObject_PropertyChanged;

            // Only a FileObject gets a subscription; null or any other DataContext leaves the
            // control unsubscribed.
            if (e.NewValue is FileObject newObject)
            {
                _currentFileObject = newObject;
                // Neuen Event-Handler hinzufügen
                _currentFileObject.PropertyChanged += FileObject_PropertyChanged;
            }

            // Runs for every DataContext change, including a change to null, where UpdateData
            // returns at once and the old display remains.
            UpdateData();
        }

        /// <summary>
        /// PropertyChanged Event - Daten aktualisieren falls sich Analysedaten geändert haben
        /// </summary>
        private void FileObject_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Bei Änderung von Analysedaten die UI aktualisieren
            if (e.PropertyName == nameof(FileObject.AnalysisDate) ||
                e.PropertyName == nameof(FileObject.FileCount) ||
                e.PropertyName == nameof(FileObject.FolderCount) ||
                e.PropertyName == nameof(FileObject.Size))
            {
                // The update is queued on the control's dispatcher, so it runs on the UI thread
                // whichever thread raised the event. Each matching change queues its own refresh,
                // so several property changes in a row cause several full rebuilds. Other property
                // names are ignored.
                Dispatcher.InvokeAsync(() => UpdateData());
            }
        }

        #endregion eventhandlers
    }

    /// <summary>
    /// Klasse für Laufwerksübersichts-Einträge
    /// </summary>
    public class DriveSummaryItem
    {
        /// <summary>
        /// One row of the drive summary list; CreateDriveSummaryItem fills all six properties.
        /// </summary>
        public string DriveLetter { get; set; } = string.Empty;
        public string DriveName { get; set; } = string.Empty;
        /// <summary>
        /// The three formatted sizes have no default and are null until set.
        /// </summary>
        public string SizeFormatted { get; set; }
        public string FreeFormatted { get; set; }
        public string UsedFormatted { get; set; }
        /// <summary>
        /// This model may have no series when the volume reports a total size of zero.
        /// </summary>
        public PlotModel PieChartModel { get; set; }
    }
}
