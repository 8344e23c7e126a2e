using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace MelsaRa.DiskCommander.WinApp.Logic
{
    /// <summary>
    /// Manages application state and broadcasts state changes to observers.
    /// This centralizes state management and keeps UI and business components decoupled.
    /// </summary>
    public class ApplicationStateManager
    {
        private static ApplicationStateManager _instance;
        private ApplicationStateInfo _currentStateInfo;
        private bool _usesMftFastScan;
        private DateTime? _operationStartedTime;
        private DateTime? _completedRunStartedTime;
        
        // Track last completed analysis state to preserve time/duration display when starting new operations
        private List<string> _lastCompletedDrives = new List<string>();

        /// <summary>
        /// Gets the singleton instance of the ApplicationStateManager.
        /// </summary>
        public static ApplicationStateManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new ApplicationStateManager();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Thread-safe lock object for singleton instance and state manipulation.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// Event fired when application state changes.
        /// Always fired on the UI thread to ensure thread safety for UI updates.
        /// </summary>
        public event EventHandler<ApplicationStateInfo> StateChanged;

        private ApplicationStateManager()
        {
            _currentStateInfo = new ApplicationStateInfo { State = ApplicationState.Idle };
        }

        /// <summary>
        /// Gets the current application state information.
        /// </summary>
        public ApplicationStateInfo CurrentState
        {
            get
            {
                lock (_lock)
                {
                    return _currentStateInfo;
                }
            }
        }

        /// <summary>
        /// Updates the application state and notifies all observers.
        /// Thread-safe: can be called from any thread, but ensures UI events are fired on UI thread.
        /// </summary>
        public void UpdateState(ApplicationStateInfo stateInfo)
        {
            if (stateInfo == null)
            {
                throw new ArgumentNullException(nameof(stateInfo));
            }

            lock (_lock)
            {
                // The engine flag is owned by this manager; whatever the caller passed is
                // overwritten so every published state agrees with the last SetScanEngine call.
                stateInfo.UsesMftFastScan = _usesMftFastScan;

                // Track operation start times when entering operation states
                // Only set operation start time if it's not already set (preserve original start time)
                if (stateInfo.State == ApplicationState.Idle)
                {
                    // If we're transitioning to Idle and had an operation in progress, calculate duration
                    if (_operationStartedTime.HasValue && stateInfo.LastAnalysisCompletedTime != null && !stateInfo.LastAnalysisDuration.HasValue)
                    {
                        // Calculate duration from operation start to completion
                        stateInfo.LastAnalysisDuration = stateInfo.LastAnalysisCompletedTime.Value - _operationStartedTime.Value;
                    }

                    // Preserve CompletedRun for Searching until analysis starts its own run.
                    if (stateInfo.LastAnalysisCompletedTime != null || stateInfo.WasCancelled)
                    {
                        // Keeps the start of the run that just completed or was cancelled, so a
                        // later Analyzing state can reuse it as its start time and the reported
                        // span covers scan plus analysis.
                        _completedRunStartedTime = _operationStartedTime;
                    }

                    // Cleared on every Idle, so the next non-Idle state sets a new start time
                    // instead of extending the previous one.
                    _operationStartedTime = null; // Reset when returning to idle
                }
                else
                {
                    // Set operation start time if not already set
                    if (!_operationStartedTime.HasValue)
                    {
                        // Analyzing that follows a completed scan inherits that scan's start, so a
                        // scan from 10:00 and analysis ending at 10:05 reports 5 minutes rather
                        // than only the analysis part.
                        _operationStartedTime = stateInfo.State == ApplicationState.Analyzing
                            ? _completedRunStartedTime ?? DateTime.UtcNow
                            : DateTime.UtcNow;
                    }

                    if (stateInfo.State == ApplicationState.Scanning)
                    {
                        // A new scan starts a fresh run, so any earlier completed run start must
                        // not leak into the next Analyzing state.
                        _completedRunStartedTime = null;
                    }

                    // Non-Idle states always carry the run start; Idle states leave it unset.
                    stateInfo.OperationStartedTime = _operationStartedTime;
                }

                // The caller's object is stored and published as is, so it must not be mutated
                // after this call.
                _currentStateInfo = stateInfo;
            }

            // Always fire event on UI thread to ensure thread safety for UI components
            var dispatcher = Application.Current?.Dispatcher;
            // Once shutdown has begun the dispatcher no longer runs queued work, so the event is
            // raised synchronously on the calling thread instead.
            if (dispatcher != null && !dispatcher.HasShutdownStarted)
            {
                // Calls from a worker thread are queued without waiting, so handlers may see this
                // state after a later one has already been stored.
                if (dispatcher.CheckAccess())
                {
                    // Already on UI thread, fire event directly
                    StateChanged?.Invoke(this, stateInfo);
                }
                else
                {
                    // Marshal to UI thread using BeginInvoke (non-blocking)
                    dispatcher.BeginInvoke(() => StateChanged?.Invoke(this, stateInfo));
                }
            }
            else
            {
                // During shutdown or no dispatcher, fire directly on current thread
                StateChanged?.Invoke(this, stateInfo);
            }
        }

        /// <summary>
        /// Convenience method to set state to Idle.
        /// </summary>
        /// <param name="afterAnalysis">If true, stores the analysis completion time for later display when idle.</param>
        /// <param name="drives">Drives that were analyzed (only used when afterAnalysis is true).</param>
        public void SetIdle(bool afterAnalysis = false, IEnumerable<string> drives = null, bool wasCancelled = false, TimeSpan? duration = null)
        {
            DateTime? completedTime = null;
            List<string> drivesList;
            
            if (afterAnalysis)
            {
                // When analysis completes, always overwrite LastAnalysisCompletedTime and LastAnalysisDuration
                completedTime = wasCancelled ? null : DateTime.UtcNow;
                drivesList = drives?.ToList() ?? new List<string>();
                
                // Store this state for future idle states (only if not cancelled)
                if (!wasCancelled)
                {
                    lock (_lock)
                    {
                        // Only finished runs replace the remembered drive list; cancellation keeps
                        // the drives of the last successful run.
                        _lastCompletedDrives = drivesList;
                    }
                }
            }
            else
            {
                // When going to idle (not from analysis), preserve previous completion info if available
                // This ensures that after analysis completes, idle state shows completion time and duration
                lock (_lock)
                {
                    // Reusing the current completion time and duration keeps the last result on
                    // display when Idle is entered for other reasons.
                    completedTime = _currentStateInfo.LastAnalysisCompletedTime;
                    duration = _currentStateInfo.LastAnalysisDuration;
                    // Preserve drives if we don't have new drives
                    drivesList = (completedTime.HasValue && _lastCompletedDrives.Count > 0) 
                        ? _lastCompletedDrives 
                        : _currentStateInfo.Drives ?? new List<string>();
                }
            }

            UpdateState(new ApplicationStateInfo
            {
                State = ApplicationState.Idle,
                LastAnalysisCompletedTime = completedTime,
                LastAnalysisDuration = duration,
                Drives = drivesList,
                WasCancelled = wasCancelled
            });
        }

        /// <summary>
        /// Convenience method to set state to Scanning.
        /// Automatically preserves last analysis completion duration for display.
        /// </summary>
        public void SetScanning(IEnumerable<string> drives = null, int queuedCount = 0)
        {
            // Preserve previous analysis completion info when starting a new operation
            DateTime? previousCompletedTime;
            TimeSpan? previousDuration;
            bool previousWasCancelled;
            lock (_lock)
            {
                // Copied under the lock so the three values come from the same state snapshot.
                previousCompletedTime = _currentStateInfo.LastAnalysisCompletedTime;
                previousDuration = _currentStateInfo.LastAnalysisDuration;
                previousWasCancelled = _currentStateInfo.WasCancelled;
            }

            UpdateState(new ApplicationStateInfo
            {
                State = ApplicationState.Scanning,
                Drives = drives?.ToList() ?? new List<string>(),
                QueuedCount = queuedCount,
                LastAnalysisCompletedTime = previousCompletedTime,
                LastAnalysisDuration = previousDuration,
                WasCancelled = previousWasCancelled
            });
        }

        public void SetScanEngine(bool usesMftFastScan)
        {
            ApplicationStateInfo current;
            lock (_lock)
            {
                // No change means no event, which avoids redundant UI refreshes.
                if (_usesMftFastScan == usesMftFastScan)
                {
                    return;
                }

                _usesMftFastScan = usesMftFastScan;
                current = _currentStateInfo;
            }

            // Republishes the current state so observers see the new engine flag;
            // OperationStartedTime is not copied because UpdateState sets it again for non-Idle
            // states.
            UpdateState(new ApplicationStateInfo
            {
                State = current.State,
                Drives = current.Drives,
                SearchPattern = current.SearchPattern,
                SearchScope = current.SearchScope,
                OperationType = current.OperationType,
                ProgressPercentage = current.ProgressPercentage,
                QueuedCount = current.QueuedCount,
                LastAnalysisCompletedTime = current.LastAnalysisCompletedTime,
                LastAnalysisDuration = current.LastAnalysisDuration,
                WasCancelled = current.WasCancelled
            });
        }

        /// <summary>
        /// Convenience method to set state to Analyzing.
        /// Automatically preserves last analysis completion duration for display.
        /// </summary>
        public void SetAnalyzing(IEnumerable<string> drives = null, int queuedCount = 0)
        {
            // Preserve previous analysis completion info when starting a new operation
            DateTime? previousCompletedTime;
            TimeSpan? previousDuration;
            bool previousWasCancelled;
            lock (_lock)
            {
                previousCompletedTime = _currentStateInfo.LastAnalysisCompletedTime;
                previousDuration = _currentStateInfo.LastAnalysisDuration;
                previousWasCancelled = _currentStateInfo.WasCancelled;
            }

            UpdateState(new ApplicationStateInfo
            {
                State = ApplicationState.Analyzing,
                Drives = drives?.ToList() ?? new List<string>(),
                QueuedCount = queuedCount,
                LastAnalysisCompletedTime = previousCompletedTime,
                LastAnalysisDuration = previousDuration,
                WasCancelled = previousWasCancelled
            });
        }

        /// <summary>
        /// Convenience method to set state to Searching Duplicates.
        /// </summary>
        public void SetSearchingDuplicates(IEnumerable<string> drives = null)
        {
            // Completion info is not carried over here, so this state shows no previous time,
            // duration or cancel flag.
            UpdateState(new ApplicationStateInfo
            {
                State = ApplicationState.SearchingDuplicates,
                Drives = drives?.ToList() ?? new List<string>()
            });
        }

        /// <summary>
        /// Convenience method to set state to Searching.
        /// </summary>
        public void SetSearching(string pattern = null, string scope = null, IEnumerable<string> drives = null)
        {
            UpdateState(new ApplicationStateInfo
            {
                State = ApplicationState.Searching,
                Drives = drives?.ToList() ?? new List<string>(),
                SearchPattern = pattern,
                SearchScope = scope
            });
        }

        /// <summary>
        /// Convenience method to set state to File Operation.
        /// </summary>
        public void SetFileOperation(string operationType, double? progressPercentage = null)
        {
            // No drives are given, so Drives keeps its default value.
            UpdateState(new ApplicationStateInfo
            {
                State = ApplicationState.FileOperation,
                OperationType = operationType,
                ProgressPercentage = progressPercentage
            });
        }
    }
}
