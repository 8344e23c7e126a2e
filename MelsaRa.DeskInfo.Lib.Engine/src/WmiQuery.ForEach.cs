using System.Management;
using System.Runtime.InteropServices;
using EnumerationOptions = System.Management.EnumerationOptions;

namespace MelsaRa.DeskInfo.Lib.Engine;

internal static partial class WmiQuery {

    /// <summary>
    /// Runs <paramref name="wql"/> in <paramref name="scope"/> and hands every returned object to
    /// <paramref name="action"/>, one at a time; each object is disposed after its call. Failures
    /// are logged and returned as a result, never thrown, except cancellation.
    /// </summary>
    public static WmiQueryResult ForEach(
        string scope, string wql, Action<ManagementBaseObject> action,
        IEngineLogger log, CancellationToken cancellationToken) {

        cancellationToken.ThrowIfCancellationRequested();

        try {
            var options = new EnumerationOptions {
                ReturnImmediately = true,
                Rewindable = false,
                Timeout = DefaultTimeout
            };

            using var searcher = new ManagementObjectSearcher(new ManagementScope(scope), new ObjectQuery(wql), options);
            using var results = searcher.Get();

            foreach (ManagementBaseObject obj in results) {
                using (obj) {
                    cancellationToken.ThrowIfCancellationRequested();
                    action(obj);
                }
            }

            return WmiQueryResult.Ok;
        }
        catch (ManagementException ex) {
            var result = (int)ex.ErrorCode switch {
                WbemInvalidNamespace or WbemInvalidClass or WbemNotFound => WmiQueryResult.NotAvailable,
                WbemAccessDenied => WmiQueryResult.AccessDenied,
                _ => WmiQueryResult.Failed
            };
            log.Debug($"WMI {scope}: {wql}: {result} ({ex.Message})");
            return result;
        }
        catch (UnauthorizedAccessException ex) {
            log.Debug($"WMI {scope}: {wql}: access denied ({ex.Message})");
            return WmiQueryResult.AccessDenied;
        }
        catch (COMException ex) {
            // The COM layer reports the same WBEM codes as HRESULTs.
            var result = ex.HResult switch {
                WbemInvalidNamespace or WbemInvalidClass or WbemNotFound => WmiQueryResult.NotAvailable,
                WbemAccessDenied => WmiQueryResult.AccessDenied,
                _ => WmiQueryResult.Failed
            };
            log.Debug($"WMI {scope}: {wql}: {result} ({ex.Message})");
            return result;
        }
        catch (PlatformNotSupportedException ex) {
            log.Debug($"WMI {scope}: {wql}: not available ({ex.Message})");
            return WmiQueryResult.NotAvailable;
        }
    }
}
