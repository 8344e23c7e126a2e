namespace MelsaRa.DiskImage.EAL.Lib
{
    /// <summary>
    /// An error the engine recorded while its call still reported success.
    /// </summary>
    public class SilentEngineError
    {
        public SilentEngineError(string operation, string message, DiskImageEAL.EngineErrors engineError, DiskImageEAL.NtStatusErrors ntStatus)
        {
            Operation = operation;
            Message = message;
            EngineError = engineError;
            NtStatus = ntStatus;
        }

        public string Operation { get; }
        public string Message { get; }
        public DiskImageEAL.EngineErrors EngineError { get; }
        public DiskImageEAL.NtStatusErrors NtStatus { get; }
    }
}
