/*
 * Reads what the disk image engine recorded about its last failure and turns it into a log string
 * and an ImageOpenFailure. WRONG_PASSWORD maps to WrongPassword and anything else to CannotOpen.
 * If reading fails, it returns a short text naming the exception type.
 */
namespace MelsaRa.Shared.FileSystem
{
    using System;

    using MelsaRa.DiskImage.EAL.Lib;

    /// <summary>
    /// Reads what the engine last recorded about a failed open.
    /// </summary>
    internal static class EngineFailure
    {
        internal static string Describe(out ImageOpenFailure failure)
        {
            // Default result, kept whenever the engine does not report a wrong password.
            failure = ImageOpenFailure.CannotOpen;

            try
            {
                // These reflect whatever the engine recorded last, so call this directly after the
                // failed open, before any other engine call.
                var engineError = DiskImageEAL.GetEngineError();
                var ntStatus = DiskImageEAL.GetNTSTATUS();

                if (engineError == DiskImageEAL.EngineErrors.WRONG_PASSWORD)
                {
                    failure = ImageOpenFailure.WrongPassword;
                }

                string info = string.Empty;
                var diskImageEAL = DiskImageEngine.DiskImageEAL;
                // Extra image error text is added only when the engine instance exists and reports
                // that it has some.
                if (diskImageEAL != null && diskImageEAL.HasImageErrorInformation())
                {
                    info = diskImageEAL.GetImageErrorInformation();
                }

                // Gives text of the form "engineError=..., ntStatus=..., info='...'", with info
                // empty when there is none.
                return $"engineError={engineError}, ntStatus={ntStatus}, info='{info}'";
            }
            catch (Exception ex)
            {
                return "engine error unavailable (" + ex.GetType().Name + ")";
            }
        }
    }
}
