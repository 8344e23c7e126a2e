/*
 * Keeps one process-wide record of what the application is doing (idle, scanning, analyzing,
 * searching duplicates, searching or a file operation) and notifies subscribers when it changes.
 * Each Set method builds a new ApplicationStateInfo and passes it to UpdateState. UpdateState
 * swaps the stored record under a lock and then raises StateChanged, on the WPF dispatcher thread
 * when one is available. Readers get the latest record through CurrentState.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace MelsaRa.DiskStat.WinApp.Logic
{
    public class ApplicationStateManager
    {
        private static ApplicationStateManager _instance;
        /// <summary>
        /// The same lock guards both creating the singleton and reading or replacing the current
        /// record.
        /// </summary>
        private static readonly object _lock = new object();
        private ApplicationStateInfo _currentStateInfo;

        public static ApplicationStateManager Instance
        {
            get
            {
                // Double-checked locking means the lock is taken only while no instance exists
                // yet.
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

        public event EventHandler<ApplicationStateInfo> StateChanged;

        /// <summary>
        /// The record starts as Idle, with no completion time and no drives set.
        /// </summary>
        private ApplicationStateManager()
        {
            _currentStateInfo = new ApplicationStateInfo
            {
                State = ApplicationState.Idle
            };
        }

        public ApplicationStateInfo CurrentState
        {
            get
            {
                lock (_lock)
                {
                    // Returns the record object that UpdateState stored, not a copy of it.
                    return _currentStateInfo;
                }
            }
        }

        public void UpdateState(ApplicationStateInfo stateInfo)
        {
            if (stateInfo == null)
            {
                throw new ArgumentNullException(nameof(stateInfo));
            }

            lock (_lock)
            {
                // Only the assignment is locked, and the event is raised after the lock is
                // released.
                _currentStateInfo = stateInfo;
            }

            // Application.Current is null when no WPF application is running, and the dispatcher
            // may already be shutting down; in both cases the else branch raises the event on the
            // calling thread.
            Dispatcher dispatcher = Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.HasShutdownStarted)
            {
                // On the UI thread, handlers run before UpdateState returns. From any other thread
                // they are queued with BeginInvoke and run later, without the caller waiting.
                if (dispatcher.CheckAccess())
                {
                    StateChanged?.Invoke(this, stateInfo);
                }
                else
                {
                    // The lambda captures this call's stateInfo, so a queued handler still
                    // receives this record even if a later update has replaced it.
                    dispatcher.BeginInvoke(new Action(() => StateChanged?.Invoke(this, stateInfo)));
                }
            }
            else
            {
                StateChanged?.Invoke(this, stateInfo);
            }
        }

        public void SetIdle(bool afterAnalysis = false, IEnumerable<string> drives = null, bool wasCancelled = false)
        {
            DateTime? lastAnalysisTime = null;
            List<string> drivesList = null;

            // After an analysis, the time is set to now in UTC and the drives come from the
            // argument. A cancelled run stores a null time. Otherwise, the previous time and
            // drives are carried over, while wasCancelled is still stored as passed.
            if (afterAnalysis)
            {
                lastAnalysisTime = wasCancelled ? null : (DateTime?)DateTime.UtcNow;
                drivesList = drives?.ToList() ?? new List<string>();
            }
            else
            {
                // Both values are read under the lock, so they come from the same record.
                lock (_lock)
                {
                    lastAnalysisTime = _currentStateInfo.LastAnalysisCompletedTime;
                    drivesList = _currentStateInfo.Drives ?? new List<string>();
                }
            }

            UpdateState(new ApplicationStateInfo
            {
                State = ApplicationState.Idle,
                LastAnalysisCompletedTime = lastAnalysisTime,
                Drives = drivesList,
                WasCancelled = wasCancelled
            });
        }

        /// <summary>
        /// ToList copies the caller's sequence, and a null argument becomes an empty list.
        /// </summary>
        public void SetScanning(IEnumerable<string> drives = null, int queuedCount = 0)
        {
            UpdateState(new ApplicationStateInfo
            {
                State = ApplicationState.Scanning,
                Drives = drives?.ToList() ?? new List<string>(),
                QueuedCount = queuedCount
            });
        }

        public void SetAnalyzing(IEnumerable<string> drives = null, int queuedCount = 0)
        {
            UpdateState(new ApplicationStateInfo
            {
                State = ApplicationState.Analyzing,
                Drives = drives?.ToList() ?? new List<string>(),
                QueuedCount = queuedCount
            });
        }

        public void SetSearchingDuplicates(IEnumerable<string> drives = null)
        {
            UpdateState(new ApplicationStateInfo
            {
                State = ApplicationState.SearchingDuplicates,
                Drives = drives?.ToList() ?? new List<string>()
            });
        }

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
        /// Only the operation type and the optional percentage are set here; drives and the other
        /// fields are left unset.
        /// </summary>
        public void SetFileOperation(string operationType, double? progressPercentage = null)
        {
            UpdateState(new ApplicationStateInfo
            {
                State = ApplicationState.FileOperation,
                OperationType = operationType,
                ProgressPercentage = progressPercentage
            });
        }
    }
}
