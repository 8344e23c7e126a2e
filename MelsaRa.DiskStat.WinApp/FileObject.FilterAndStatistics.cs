using MelsaRa.Shared.FileSystem;
using MelsaRa.DiskCommander.LibEngine;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.LibEngine.DataStructures;
using MelsaRa.DiskStat.WinApp.Main;
using MelsaRa.Shared.Lib.UI.Converter;
using MelsaRa.Shared.Lib.UI.MVVM;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using MelsaRa.DiskStat.WinApp.Logic;
using MelsaRa.DiskStat.WinApp.Logic.Statistics;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;

namespace MelsaRa.DiskStat.WinApp
{
    public partial class FileObject : ObservableObject
    {
        #region PROPERTIES

        /// <summary>
        /// Specifies whether the file/folder should be filtered.
        /// </summary>
        public bool CheckFilter
        {
            get
            {
                // A match on this item itself is enough; the subfolder check below only runs for
                // items that do not match.
                if (CheckFilterCurrentFolderOnly)
                    return true;

                // If folder does not match, it may still contain files that do match.
                if (Filter?.CheckSubFolders == true && IsFolder && IsFolderAnalyzed)
                    return Children?.Any(p => p.CheckFilter) ?? false;

                return false;
            }
        }

        public bool CheckFilterCurrentFolderOnly
        {
            get
            {
                // With no filter data every item passes, so an empty filter shows everything.
                if (Filter?.HasData != true)
                    return true;

                // Items that are neither file nor folder never match an active filter.
                if (IsFile || IsFolder)
                {
                    if (Filter.IsMatching(FullPath, Name ?? String.Empty, Extension, IsFile, Size, ModifiedDate))
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Verifies that changes have been made and applies the changes, true if filter has changed and GUI should be refreshed, false otherwise.
        /// </summary>
        public bool SetFilter(Filter filter)
        {
            // If switching folders or the inbound filter is different from the cached one.
            if (FileObjectForFilter != this || (Filter?.Equals(filter) != true))
            {
                // Recording this object as the filter owner makes a later call on another
                // FileObject with an equal filter still reset, because the cache belongs to the
                // previous folder.
                FileObjectForFilter = this;
                
                // Check if only criteria changed (not pattern/scope/patternMode).
                // If so, preserve _PatternMatchedFiles and _LastFilter* fields, then call ReapplyCriteriaFilter() to filter
                // the cached list instead of re-scanning the filesystem. Otherwise, clear all caches and trigger fresh pattern match.
                bool onlyCriteriaChanged = Filter != null && _PatternMatchedFiles != null
                    && string.Equals(_LastFilterPattern, filter.Pattern, StringComparison.Ordinal)
                    && object.Equals(_LastFilterScope, filter.Scope)
                    && object.Equals(_LastFilterPatternMode, filter.PatternMode);
                
                // The filter is cloned so that later changes to the caller's instance do not alter
                // the cached one, which would defeat the Equals check above.
                Filter = (Filter)filter.Clone();
                ResetFilter(true, onlyCriteriaChanged);
                return true;
            }
            return false;
        }

        private void ResetFilter(bool refresh, bool onlyCriteriaChanged = false)
        {
            // Keeping _PatternMatchedFiles and the _LastFilter* fields here is what lets the
            // FilteredFiles analysis skip the directory walk and only rerun the criteria.
            if (onlyCriteriaChanged)
            {
                // Only criteria changed - reapply criteria filter to cached file list (much faster)
                FilteredFiles = ReapplyCriteriaFilter();
            }
            else
            {
                // Pattern/scope/patternMode changed - clear cache and trigger pattern match
                _PatternMatchedFiles = null;
                _LastFilterPattern = null;
                _LastFilterScope = null;
                _LastFilterPatternMode = null;
                // FilteredFiles becomes null, so HasFilteredFiles is false and the next
                // FilteredFiles analysis performs a new pattern match.
                FilteredFiles = null;
            }
            
            // Cleared even when no analysis ran, so a reset during processing does not leave the
            // status bar stuck in the analyzing state.
            IsFilteredFilesProcessing = false;
            if (refresh)
                MainWindow.Instance?.DiskStatContent.RefreshFilter();
        }

        /// <summary>
        /// Re-applies only criteria filtering to the cached pattern-matched file list.
        /// Used when only size/date/path length changed but pattern/scope didn't.
        /// </summary>
        private FileObjectCollection ReapplyCriteriaFilter()
        {
            // Returns null instead of an empty collection, so callers see no filtered files, and
            // the FilteredFiles analysis will run again on next request.
            if (_PatternMatchedFiles == null || Filter == null || !Filter.HasData)
            {
                Log?.Debug("ReapplyCriteriaFilter: Validation failed - PatternMatchedFiles={0}, Filter is null={1}, HasData={2}",
                    _PatternMatchedFiles == null ? "null" : "exists", Filter == null, Filter?.HasData ?? false);
                return null;
            }

            string dateModifiedDebug = Filter.DateModified != FilterDateModifiedEnum.None
                ? $"DateModified={Filter.DateModified}"
                : "DateModified=None";
            
            Log?.Debug("ReapplyCriteriaFilter: Applying criteria - {0}, Size={1}, PathLength={2}, Category={3}",
                dateModifiedDebug,
                Filter.Size,
                Filter.PathLength,
                Filter.FileCategory != null ? "set" : "null");

            try
            {
                FileObjectCollection result = new();
                int totalFilesChecked = 0;
                int matchedCount = 0;
                
                if (_PatternMatchedFiles != null)
                {
                    foreach (FileObject file in _PatternMatchedFiles)
                    {
                        totalFilesChecked++;
                        // Only size, date, path length and category criteria are tested here; the
                        // name pattern was already applied when _PatternMatchedFiles was built.
                        // Null entries are skipped.
                        if (file != null && Filter.IsCriteriaMatching(file.FullPath, file.Extension, file.IsFile, file.Size, file.ModifiedDate))
                        {
                            result.Add(file);
                            matchedCount++;
                        }
                    }
                }

                Log?.Debug("ReapplyCriteriaFilter: Filtered {0} files from {1} pattern matches",
                    matchedCount, totalFilesChecked);

                return result;
            }
            catch (Exception e)
            {
                Log?.Error("ReapplyCriteriaFilter failed: {0}", e.Message);
                return null;
            }
        }

        /// <summary>
        /// The name of the file with text highlighted.
        /// </summary>
        public string NameHighlighted
        {
            get { return Filter != null ? Filter.HighlightTextWithPattern(Name) : Name; }
        }

        #endregion PROPERTIES

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
        public FileObjectTypeCollection FileTypeStats
        {
            get
            {
                if (!HasFileTypeStats && IsFolderAnalyzed)
                    ScanFilesAndFoldersStats(AnalysisType.FileTypes);
                return _FileTypeStats;
            }
            set
            {
                if (value != _FileTypeStats)
                {
                    _FileTypeStats = value;
                    RaisePropertyChanged(nameof(FileTypeStats));
                    RaisePropertyChanged(nameof(HasFileTypeStats));
                    RaisePropertyChanged(nameof(FileTypeStatsCount));
                }
            }
        }

        public bool IsFileTypeStatsProcessing
        {
            get { return _IsFileTypeStatsProcessing; }
            set
            {
                if (value != _IsFileTypeStatsProcessing)
                {
                    _IsFileTypeStatsProcessing = value;
                    RaisePropertyChanged(nameof(IsFileTypeStatsProcessing));
                    RaisePropertyChanged(nameof(IsDiskStatisticsProcessing));
                    RaisePropertyChanged(nameof(AnalysisStatusMessage));
                    // State machine integration: Detect when analysis completes
                    UpdateAnalysisApplicationState();
                }
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
        public FileObjectCollection LargestFilesStats
        {
            get
            {
                if (!HasLargestFilesStats && IsFolderAnalyzed)
                    ScanFilesAndFoldersStats(AnalysisType.LargestFiles);
                return _LargestFilesStats;
            }
            set
            {
                if (value != _LargestFilesStats)
                {
                    _LargestFilesStats = value;
                    RaisePropertyChanged(nameof(LargestFilesStats));
                }
                // These notifications fire even when the value is unchanged, unlike the other
                // statistics setters.
                RaisePropertyChanged(nameof(HasLargestFilesStats));
                RaisePropertyChanged(nameof(LargestFilesStatsCount));
                RaisePropertyChanged(nameof(HasDiskStatistics));
                RaisePropertyChanged(nameof(DiskStatisticsCount));
            }
        }

        public bool IsLargestFilesStatsProcessing
        {
            get { return _IsLargestFilesStatsProcessing; }
            set
            {
                if (value != _IsLargestFilesStatsProcessing)
                {
                    _IsLargestFilesStatsProcessing = value;
                    RaisePropertyChanged(nameof(IsLargestFilesStatsProcessing));
                    RaisePropertyChanged(nameof(IsDiskStatisticsProcessing));
                    RaisePropertyChanged(nameof(AnalysisStatusMessage));
                    // State machine integration: Detect when analysis completes
                    UpdateAnalysisApplicationState();
                }
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
        public FileObjectCollection LargestFolderStats
        {
            get
            {
                if (!HasLargestFolderStats && IsFolderAnalyzed)
                    ScanFilesAndFoldersStats(AnalysisType.LargestFolders);
                return _LargestFolderStats;
            }
            set
            {
                if (value != _LargestFolderStats)
                {
                    _LargestFolderStats = value;
                    RaisePropertyChanged(nameof(LargestFolderStats));
                    RaisePropertyChanged(nameof(HasLargestFolderStats));
                    RaisePropertyChanged(nameof(LargestFolderStatsCount));
                    RaisePropertyChanged(nameof(HasDiskStatistics));
                    RaisePropertyChanged(nameof(DiskStatisticsCount));
                }
            }
        }

        public bool IsLargestFoldersStatsProcessing
        {
            get { return _IsLargestFoldersStatsProcessing; }
            set
            {
                if (value != _IsLargestFoldersStatsProcessing)
                {
                    _IsLargestFoldersStatsProcessing = value;
                    RaisePropertyChanged(nameof(IsLargestFoldersStatsProcessing));
                    RaisePropertyChanged(nameof(IsDiskStatisticsProcessing));
                    RaisePropertyChanged(nameof(AnalysisStatusMessage));
                    // State machine integration: Detect when analysis completes
                    UpdateAnalysisApplicationState();
                }
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
        public List<FileCategoryStats> FileCategoryStats
        {
            get
            {
                if (!HasFileCategoryStats && IsFolderAnalyzed)
                    ScanFilesAndFoldersStats(AnalysisType.FileCategories);
                return _FileCategoryStats;
            }
            set
            {
                if (value != _FileCategoryStats)
                {
                    _FileCategoryStats = value;
                    RaisePropertyChanged(nameof(FileCategoryStats));
                    RaisePropertyChanged(nameof(HasFileCategoryStats));
                    RaisePropertyChanged(nameof(FileCategoryStatsCount));
                    RaisePropertyChanged(nameof(HasDiskStatistics));
                    RaisePropertyChanged(nameof(DiskStatisticsCount));
                }
            }
        }

        public bool IsFileCategoryStatsProcessing
        {
            get { return _IsFileCategoryStatsProcessing; }
            set
            {
                if (value != _IsFileCategoryStatsProcessing)
                {
                    _IsFileCategoryStatsProcessing = value;
                    RaisePropertyChanged(nameof(IsFileCategoryStatsProcessing));
                    RaisePropertyChanged(nameof(IsDiskStatisticsProcessing));
                    RaisePropertyChanged(nameof(AnalysisStatusMessage));
                    // State machine integration: Detect when analysis completes
                    UpdateAnalysisApplicationState();
                }
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
        public List<UsedSpaceStats> UsedSpaceStats
        {
            get
            {
                // The scan is started on the volume or sub-root rather than on this object, so
                // that the HasUsedSpaceStats guard, which also looks at the volume, stops it from
                // repeating.
                if (!HasUsedSpaceStats && IsFolderAnalyzed)
                    GetVolumeOrSubRoot?.ScanFilesAndFoldersStats(AnalysisType.UsedSpace);
                // Used space statistics are always read from the volume or sub-root, so every
                // folder below it shares one collection and one scan instead of computing its own.
                return GetVolumeOrSubRoot?._UsedSpaceStats;
            }
            set
            {
                if (value != _UsedSpaceStats)
                {
                    _UsedSpaceStats = value;
                    RaisePropertyChanged(nameof(UsedSpaceStats));
                    RaisePropertyChanged(nameof(HasUsedSpaceStats));
                    RaisePropertyChanged(nameof(UsedSpaceStatsCount));
                    RaisePropertyChanged(nameof(HasDiskStatistics));
                    RaisePropertyChanged(nameof(DiskStatisticsCount));
                }
            }
        }

        public bool IsUsedSpaceStatsProcessing
        {
            // Folders that are not the volume or sub-root report the volume's flag, so the status
            // bar shows used-space work no matter which subfolder is selected.
            get { return IsVolumeOrSubRoot ? _IsUsedSpaceStatsProcessing : (GetVolume?._IsUsedSpaceStatsProcessing ?? false); }
            set
            {
                if (value != _IsUsedSpaceStatsProcessing)
                {
                    _IsUsedSpaceStatsProcessing = value;
                    RaisePropertyChanged(nameof(IsUsedSpaceStatsProcessing));
                    RaisePropertyChanged(nameof(IsDiskStatisticsProcessing));
                    RaisePropertyChanged(nameof(AnalysisStatusMessage));
                    // State machine integration: Detect when analysis completes
                    UpdateAnalysisApplicationState();
                }
            }
        }

        /// <summary>
        /// Simple recalculation (not reactive property) handling MFT scan vs regular analysis.
        /// </summary>
        private void UpdateAnalysisApplicationState()
        {
            // Called from every processing flag setter, so the global state is recomputed from all
            // scan roots each time any single analysis starts or stops.
            List<string> activeDrives = GetActiveAnalyzingDrives();
            
            if (activeDrives.Count > 0)
            {
                // At least one drive is analyzing - set state to Analyzing
                int scheduledCount = GetScheduledCount();
                ApplicationStateManager.Instance.SetAnalyzing(activeDrives, scheduledCount);
            }
            else
            {
                // No drives are analyzing - transition to idle if nothing is running or scheduled
                if (!IsAnyScanRunningOrScheduled)
                {
                    ApplicationStateInfo stateInfo = ApplicationStateManager.Instance.CurrentState;
                    // SetIdle receives true only on an Analyzing to idle transition, carrying the
                    // roots that were being analyzed and whether any scan was cancelled; otherwise
                    // it gets a plain idle with no roots.
                    if (stateInfo.State == ApplicationState.Analyzing)
                    {
                        // Previously analyzing: these are the roots that were being analyzed
                        List<string> waitingOnRoots = stateInfo.Drives;
                        bool wasCancelled = IsAnyScanCancelled;
                        ApplicationStateManager.Instance.SetIdle(true, waitingOnRoots, wasCancelled);
                        return;
                    }
                    // Reached when the state was not Analyzing, so no completion is reported.
                    ApplicationStateManager.Instance.SetIdle(false, null, false);
                }
            }
        }

        /// <summary>
        /// Gets the list of drives that are currently actively analyzing.
        /// Checks all scan roots (not just CurrentFolder) to support active locations feature.
        /// </summary>
        private static List<string> GetActiveAnalyzingDrives()
        {
            List<string> drives = new();
            
            // Check all scan roots, not just CurrentFolder, to support active locations feature
            foreach (FileObject fileObject in GetAllScanRoots())
            {
                // Check if this root is running or scheduled
                bool isScanRunning = fileObject.IsScanRunningOrScheduled;
                
                // Check if any analysis is actively processing
                bool isProcessing = fileObject.IsLargestFilesStatsProcessing
                    || fileObject.IsLargestFoldersStatsProcessing
                    || fileObject.IsFileTypeStatsProcessing
                    || fileObject.IsFileCategoryStatsProcessing
                    || fileObject.IsTreeMapProcessing
                    || fileObject.IsUsedSpaceStatsProcessing
                    || fileObject.IsFilteredFilesProcessing;
                
                if (isScanRunning || isProcessing)
                {
                    // Get display name for this scan root
                    string displayName = fileObject.GetDisplayNameForStatusBar();
                    // Roots sharing a display name, or with an empty one, are listed once or not
                    // at all.
                    if (!string.IsNullOrEmpty(displayName) && !drives.Contains(displayName))
                        drives.Add(displayName);
                }
            }
            
            // Sorting keeps the drive list stable between calls, so the status text does not
            // reorder as roots finish in different orders.
            drives.Sort(); // Explicit alphabetical sort for consistent ordering
            return drives;
        }

        /// <summary>
        /// Resets all statistics objects and stops ongoing stat analysis.
        /// </summary>
        public void ResetStatistics()
        {
            // Clear filtered files cache and static fields to ensure fresh pattern match when switching folders
            FilteredFiles = null;
            _PatternMatchedFiles = null;
            _LastFilterPattern = null;
            _LastFilterScope = null;
            _LastFilterPatternMode = null;
            
            LargestFilesStats = null;
            LargestFolderStats = null;
            FileTypeStats = null;
            FileCategoryStats = null;
            UsedSpaceStats = null;
            Duplicates = null;
            // Each flag setter calls UpdateAnalysisApplicationState, so the application state is
            // updated as these flags drop to false.
            IsLargestFilesStatsProcessing = false;
            IsLargestFoldersStatsProcessing = false;
            IsFileTypeStatsProcessing = false;
            IsFileCategoryStatsProcessing = false;
            IsTreeMapProcessing = false;
            IsUsedSpaceStatsProcessing = false;

            // Reset analysis status tracking
            WasAnalysisCancelled = false;
            // Both null: AnalysisStatusMessage then returns null until a new analysis runs.
            AnalysisCompletedTime = null;
        }

        public async void ScanFilesAndFoldersStats(AnalysisType analysisStats)
        {
            // async void means exceptions thrown by GetAnalysisStats are not observable by the
            // caller, and the getters that call this return immediately with the still-null field;
            // the result arrives later through the property setter's change notification.
            await System.Threading.Tasks.Task.Run(() => GetAnalysisStats(analysisStats));
        }

        /// <summary>
        /// Simple value (not reactive property) returning whether the File Category Statistics collection exists.
        /// </summary>
        public bool HasFileCategoryStats
        {
            get { return _FileCategoryStats != null; }
        }

        /// <summary>
        /// Simple value (not reactive property) returning the count of files that are in File Category Statistics collection.
        /// </summary>
        public long FileCategoryStatsCount
        {
            get { return HasFileCategoryStats ? FileCategoryStats?.Count ?? 0 : 0; }
        }

        /// <summary>
        /// Simple value (not reactive property) returning whether the Largest File Statistics collection exists.
        /// </summary>
        public bool HasLargestFilesStats
        {
            get { return _LargestFilesStats != null; }
        }

        /// <summary>
        /// Simple value (not reactive property) returning the count of files that are in Largest File Statistics collection.
        /// </summary>
        public long LargestFilesStatsCount
        {
            get { return HasLargestFilesStats ? LargestFilesStats?.Count ?? 0 : 0; }
        }

        /// <summary>
        /// Simple value (not reactive property) returning whether the Largest Folders Statistics collection exists.
        /// </summary>
        public bool HasLargestFolderStats
        {
            get { return _LargestFolderStats != null; }
        }

        /// <summary>
        /// Simple value (not reactive property) returning the count of files that are in Largest Folders Statistics collection.
        /// </summary>
        public long LargestFolderStatsCount
        {
            get { return HasLargestFolderStats ? LargestFolderStats?.Count ?? 0 : 0; }
        }

        /// <summary>
        /// Simple value (not reactive property) returning whether the File Type Statistics collection exists.
        /// </summary>
        public bool HasFileTypeStats
        {
            get { return _FileTypeStats != null; }
        }

        /// <summary>
        /// Simple value (not reactive property) returning the count of files that are in File Type Statistics collection.
        /// </summary>
        public long FileTypeStatsCount
        {
            get { return HasFileTypeStats ? FileTypeStats?.Count ?? 0 : 0; }
        }

        /// <summary>
        /// Simple value (not reactive property) returning whether the file category, largest files and largest folder statistics collections exist.
        /// </summary>
        public bool HasDiskStatistics
        {
            // Used space is left out of the presence check but counted in DiskStatisticsCount.
            get { return HasFileCategoryStats && HasLargestFilesStats && HasLargestFolderStats; }
        }

        /// <summary>
        /// Simple value (not reactive property) returning the count of sub-files/folders that are in all Disk Statistics collections.
        /// </summary>
        public long DiskStatisticsCount
        {
            get { return FileCategoryStatsCount + LargestFilesStatsCount + LargestFolderStatsCount + UsedSpaceStatsCount; }
        }

        /// <summary>
        /// Simple value (not reactive property) returning a value indicating whether any of the file category, largest file, largest folder or used space statistics is being processed.
        /// </summary>
        public bool IsDiskStatisticsProcessing
        {
            // Tree map and file type processing are not part of disk statistics here, although
            // AnalysisStatusMessage counts them as running analysis.
            get { return IsFileCategoryStatsProcessing || IsLargestFilesStatsProcessing || IsLargestFoldersStatsProcessing || IsUsedSpaceStatsProcessing; }
        }

        /// <summary>
        /// Simple value (not reactive property) returning whether the Used Space Statistics collection exists.
        /// </summary>
        public bool HasUsedSpaceStats
        {
            // Mirrors the getter of UsedSpaceStats: below the volume, presence is decided by the
            // volume's collection, not by this object's own field.
            get { return IsVolumeOrSubRoot ? _UsedSpaceStats != null : GetVolume?._UsedSpaceStats != null; }
        }

        /// <summary>
        /// Simple value (not reactive property) returning the count of files that are in Used Space Statistics collection.
        /// </summary>
        public long UsedSpaceStatsCount
        {
            get { return HasUsedSpaceStats ? UsedSpaceStats?.Count ?? 0 : 0; }
        }

        /// <summary>
        /// Simple value (not reactive property) returning whether a Tree Map is available.
        /// </summary>
        public bool HasTreeMap
        {
            get { return HasChildren && (IsFolderAnalyzed || IsTreeMapProcessing); }
        }
        
        /// <summary>
        /// Simple value (not reactive property) returning the count of sub-files/folders that are in the Tree Map Statistics collection.
        /// </summary>
        public long TreeMapCount
        {
            get { return HasTreeMap ? Children?.Count ?? 0 : 0; }
        }

        public bool IsTreeMapProcessing
        {
            get { return _IsTreeMapProcessing; }
            set
            {
                if (value != _IsTreeMapProcessing)
                {
                    _IsTreeMapProcessing = value;
                    RaisePropertyChanged(nameof(IsTreeMapProcessing));
                    RaisePropertyChanged(nameof(HasTreeMap));
                    RaisePropertyChanged(nameof(TreeMapCount));
                    RaisePropertyChanged(nameof(AnalysisStatusMessage));
                    // State machine integration: Detect when analysis completes
                    UpdateAnalysisApplicationState();
                }
            }
        }

        #region ANALYSIS STATUS TRACKING

        /// <summary>
        /// Indicates whether the last analysis was cancelled by the user.
        /// </summary>
        public bool WasAnalysisCancelled
        {
            get { return _WasAnalysisCancelled; }
            set
            {
                if (value != _WasAnalysisCancelled)
                {
                    _WasAnalysisCancelled = value;
                    RaisePropertyChanged(nameof(WasAnalysisCancelled));
                    RaisePropertyChanged(nameof(AnalysisStatusMessage));
                }
            }
        }

        /// <summary>
        /// Timestamp when the last analysis completed. Only set when analysis completes naturally (not cancelled).
        /// </summary>
        public DateTime? AnalysisCompletedTime
        {
            get { return _AnalysisCompletedTime; }
            set
            {
                if (value != _AnalysisCompletedTime)
                {
                    _AnalysisCompletedTime = value;
                    RaisePropertyChanged(nameof(AnalysisCompletedTime));
                    RaisePropertyChanged(nameof(AnalysisStatusMessage));
                }
            }
        }

        /// <summary>
        /// Simple value (not reactive property) returning a formatted status message for the analysis.
        /// Handles all states: Running (with queue count), Cancelled, and Completed.
        /// Message should always be displayed when value is non-null.
        /// </summary>
        public string AnalysisStatusMessage
        {
            get
            {
                // The order of checks sets the priority: running beats cancelled, and cancelled
                // beats completed.
                if (IsLargestFilesStatsProcessing || IsLargestFoldersStatsProcessing ||
                    IsFileTypeStatsProcessing || IsFileCategoryStatsProcessing ||
                    IsTreeMapProcessing || IsUsedSpaceStatsProcessing)
                {
                    // Show "Running" status with queue count if available
                    int scheduled = GetScheduledCount();
                    if (scheduled > 0)
                    {
                        return string.Format(Properties.Resources.StatusBar_AnalysisInProgressWithQueue, scheduled);
                    }
                    return Properties.Resources.StatusBar_AnalysisInProgress;
                }

                // Show cancelled message if analysis was cancelled (takes precedence over completed)
                if (WasAnalysisCancelled)
                {
                    return Properties.Resources.StatusBar_AnalysisCancelled;
                }

                // Return null if no analysis has been completed
                if (!AnalysisCompletedTime.HasValue)
                    return null;

                // Format: "Analysis completed 5 minutes ago"
                try
                {
                    // The relative-time converter may throw; the catch falls back to the culture's
                    // short date and time pattern.
                    object prettyDate = _prettyDateConverter.Convert(AnalysisCompletedTime.Value, typeof(string), null, System.Globalization.CultureInfo.CurrentCulture);
                    return string.Format(Properties.Resources.StatusBar_AnalysisCompleted, prettyDate);
                }
                catch
                {
                    // Fallback: if pretty date conversion fails, use formatted DateTime
                    return string.Format(Properties.Resources.StatusBar_AnalysisCompleted, AnalysisCompletedTime.Value.ToString("g", System.Globalization.CultureInfo.CurrentCulture));
                }
            }
        }

        #endregion ANALYSIS STATUS TRACKING
        
        #region PROCESS ANALYSIS
        
        private static bool IsFileMatch(FileObject fileObject)
        {
            return fileObject.IsFile;
        }

        private static bool IsAnalyzedFolderMatch(FileObject fileObject)
        {
            return fileObject.IsFolder && fileObject.IsFolderAnalyzed;
        }

        private static bool IsAlwaysTrue(FileObject fileObject)
        {
            return true;
        }

        private void GetAnalysisStats(AnalysisType analysisStats)
        {
            switch (analysisStats)
            {
                case AnalysisType.Duplicates:
                    // Each analysis type has its own lock, so different statistics can be computed
                    // concurrently while repeated requests for the same type wait and then hit the
                    // Has* check.
                    lock (ProcessDuplicatesLock)
                    {
                        if (!HasDuplicates)
                        {
                            // Duplicates are never computed for virtual objects; the flag is left
                            // unset for them.
                            if (AbstractObject?.IsVirtual != true)
                            {
                                IsDuplicatesProcessing = true;
                                Duplicates = ProcessDuplicates(this);
                                IsDuplicatesProcessing = false;
                            }
                        }
                    }
                    break;

                case AnalysisType.FilteredFiles:
                    lock (ProcessFilteredFilesLock)
                    {
                        // Also runs when the filter has no data, so that clearing the filter
                        // resets the cached results even if filtered files already exist.
                        if (!HasFilteredFiles || Filter?.HasData != true)
                        {
                            IsFilteredFilesProcessing = true;
                            try
                            {
                                if (Filter?.HasData != true)
                                {
                                    ResetFilter(false);
                                }
                                else
                                {
                                    // Reuse cached pattern-matched files if available
                                    if (_PatternMatchedFiles == null)
                                    {
                                        // No cached pattern match - do full pattern match
                                        _PatternMatchedFiles = Filter.CheckSubFolders
                                            ? ProcessDirectoryListing(this, IsFilePatternMatch, 0)
                                            : ProcessDirectoryListingCurrentChildrenOnly(this, IsFilePatternMatch, 0);
                                        
                                        // Store filter parameters for optimization
                                        _LastFilterPattern = Filter.Pattern;
                                        _LastFilterScope = Filter.Scope;
                                        _LastFilterPatternMode = Filter.PatternMode;
                                    }

                                    // Always reapply criteria filter (size, date, pathLength, category)
                                    FilteredFiles = ReapplyCriteriaFilter();
                                }
                            }
                            finally
                            {
                                // Ensure IsFilteredFilesProcessing is reset even if exception occurs
                                IsFilteredFilesProcessing = false;
                            }
                        }
                    }
                    break;

                case AnalysisType.LargestFiles:
                    lock (ProcessLargestFilesLock)
                    {
                        if (!HasLargestFilesStats)
                        {
                            IsLargestFilesStatsProcessing = true;
                            // The last argument caps the result at the configured maximum number
                            // of largest items; the filtered file listing passes 0 instead.
                            LargestFilesStats = ProcessDirectoryListing(this, IsFileMatch, SharedConfig.UserSettings.MaxLargestItems);
                            IsLargestFilesStatsProcessing = false;
                        }
                    }
                    break;

                case AnalysisType.LargestFolders:
                    lock (ProcessLargestFoldersLock)
                    {
                        // Folder sizes are only meaningful once analysis is complete, so the
                        // listing is skipped until then and retried on the next getter access.
                        if (!HasLargestFolderStats && IsFolderAnalyzed)
                        {
                            IsLargestFoldersStatsProcessing = true;
                            // Only analyzed folders are included, so partially scanned folders
                            // cannot appear with incomplete sizes.
                            LargestFolderStats = ProcessDirectoryListing(this, IsAnalyzedFolderMatch, SharedConfig.UserSettings.MaxLargestItems);
                            IsLargestFoldersStatsProcessing = false;
                        }
                    }
                    break;

                case AnalysisType.FileTypes:
                    lock (ProcessFileTypeStatsLock)
                    {
                        if (!HasFileTypeStats)
                        {
                            IsFileTypeStatsProcessing = true;
                            FileTypeStats = ProcessFileTypeStats(this);
                            IsFileTypeStatsProcessing = false;
                        }
                    }
                    break;

                case AnalysisType.FileCategories:
                    lock (ProcessFileCategoryStatsLock)
                    {
                        if (!HasFileCategoryStats)
                        {
                            IsFileCategoryStatsProcessing = true;
                            FileCategoryStats = ProcessFileCategoryStats(this);
                            IsFileCategoryStatsProcessing = false;
                        }
                    }
                    break;

                case AnalysisType.UsedSpace:
                    lock (ProcessUsedSpaceStatsLock)
                    {
                        if (!HasUsedSpaceStats)
                        {
                            IsUsedSpaceStatsProcessing = true;
                            UsedSpaceStats = ProcessUsedSpaceStats(this);
                            IsUsedSpaceStatsProcessing = false;
                        }
                    }
                    break;

                default:
                    break;
            }
        }
        
        /// <summary>
        /// Computes the file type statistics of all files below the folder.
        /// </summary>
        public static FileObjectTypeCollection ProcessFileTypeStats(FileObject folder)
        {
            Log?.Debug("ProcessFileTypeStats(): {0}", folder.FullName);
            // Descendants is given a predicate that accepts everything; files are selected by the
            // Where below.
            IEnumerable<FileObject> allFiles = Descendants(folder, IsAlwaysTrue);
            if (allFiles == null)
                return null;

            // Extensions are grouped by exact key, so extensions that differ only in case form
            // separate groups. Example: a.txt of 10 bytes and b.txt of 30 give one group with
            // SizeSum 40 and Count 2.
            List<(FileObject First, long DiskSum, long SizeSum, int Count)> fileTypesStats = allFiles
                .Where(file => file.IsFile)
                .GroupBy(file => file.Extension)
                .Select(groupResult => (First: groupResult.First(), DiskSum: groupResult.Sum(x => x.SizeOnDisk), SizeSum: groupResult.Sum(x => x.Size), Count: groupResult.Count()))
                .ToList();

            FileObjectTypeCollection extensionTypes = new();
            foreach ((FileObject First, long DiskSum, long SizeSum, int Count) fileTypeStats in fileTypesStats)
            {
                FileObjectType fileObjectTEx = new()
                {
                    ReferenceFileObject = fileTypeStats.First,
                    Extension = fileTypeStats.First.Extension,
                    ExtensionsSizeOnDisk = fileTypeStats.DiskSum,
                    ExtensionsSize = fileTypeStats.SizeSum,
                    ExtensionsFileCount = fileTypeStats.Count
                };

                extensionTypes.Add(fileObjectTEx);
            }
            return extensionTypes;
        }

        #endregion PROCESS ANALYSIS
    }
}
