namespace MelsaRa.SafeErase.Function.Core
{
    /// <summary>
    /// Mutable progress snapshot for one report; fields outside the current step may hold stale
    /// values.
    /// </summary>
    public class EraseProgressData
    {
        public bool IsStepChange { get; set; }
        /// <summary>
        /// Values are powers of two with gaps between the Run, Enum and Erase groups, so steps can
        /// be combined as flags and each group tested by masking.
        /// </summary>
        [Flags]
        public enum ProcessingStep
        {
            /// <summary>
            /// No processing step
            /// </summary>
            None,

            /// <summary>
            /// Starting of run process.
            /// </summary>
            RunStart = 1,

            /// <summary>
            /// Run process.
            /// </summary>
            Run = 2,

            /// <summary>
            /// Completion of run process.
            /// </summary>
            RunComplete = 4,

            /// <summary>
            /// Starting of file enumeration process.
            /// </summary>
            EnumStart = 16,

            /// <summary>
            /// Enumeration process.
            /// </summary>
            Enum = 32,

            /// <summary>
            /// Completion of file enumeration process.
            /// </summary>
            EnumComplete = 64,

            /// <summary>
            /// Starting of erase process.
            /// </summary>
            EraseStart = 256,

            /// <summary>
            /// Erase process.
            /// </summary>
            Erase = 512,

            /// <summary>
            /// Completion of erase process.
            /// </summary>
            EraseComplete = 1024,
        }

        public ProcessingStep ProcessStep { get; set; }
        public bool IsItemDone { get; set; }
        public long ItemDoneSize { get; set; }
        public long TotalBytesErase { get; set; }
        public int ItemCurrent { get; set; }
        public int ItemTotal { get; set; }
        public int PassCurrent { get; set; }
        public int PassTotal { get; set; }
        public string ItemName { get; set; } = String.Empty;
        public string LinkTarget { get; set; } = String.Empty;
        public int Progress { get; set; }
        public bool IsError { get; set; }
        public int Win32Error { get; set; }
        public EraseOutcome Outcome { get; set; }

        /// <summary>
        /// The free-space phase the recorded progress figures belong to.
        /// </summary>
        public FreeSpacePhase Phase { get; set; }

        /// <summary>
        /// The free-space phase of an erase.
        /// </summary>
        public enum FreeSpacePhase
        {
            /// <summary>
            /// No free-space phase.
            /// </summary>
            None,

            /// <summary>
            /// Slack space at the tail of each file's last cluster.
            /// </summary>
            ClusterTips,

            /// <summary>
            /// Unallocated space of the volume.
            /// </summary>
            FreeSpace,

            /// <summary>
            /// File system records.
            /// </summary>
            FileSystemRecords,
        }
    }
}
