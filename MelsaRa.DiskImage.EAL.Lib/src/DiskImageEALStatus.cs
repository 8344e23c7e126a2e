namespace MelsaRa.DiskImage.EAL.Lib
{
    /// <summary>
    /// One status message of the engine. The module that sent it is the thousands group of the
    /// message number: 7003 comes from module 7 (image), 25001 from module 25 (backup).
    /// </summary>
    public class DiskImageEALStatus
    {
        /// <summary>
        /// A handler's answer. Success lets the engine go on; Cancel answers a question with no.
        /// </summary>
        public enum ResultEnum
        {
            Success = 0,
            Cancel = 1
        }

        public DiskImageEALStatus(ulong message, ulong status, ulong largeStatus, string variable, bool globalScope)
        {
            Message = message;
            Status = status;
            LargeStatus = largeStatus;
            Variable = variable ?? string.Empty;
            GlobalScope = globalScope;
        }

        public ulong Message { get; }
        public ulong Status { get; }
        public ulong LargeStatus { get; }
        public string Variable { get; }

        /// <summary>True for the whole operation's message, false for a part message.</summary>
        public bool GlobalScope { get; }

        public ulong ModuleID => Message / 1000;
    }
}
