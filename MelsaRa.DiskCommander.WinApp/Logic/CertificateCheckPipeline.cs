using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using MelsaRa.DiskCommander.WinApp.Helpers;
using MelsaRa.DiskCommander.WinApp.Properties;

namespace MelsaRa.DiskCommander.WinApp.Logic
{
    /// <summary>
    /// Pipeline for checking file signatures with throttling.
    /// Centralized service that can be used by any component that needs to check signatures.
    /// </summary>
    public class CertificateCheckPipeline
    {
        private static CertificateCheckPipeline _instance;
        private static readonly object _lock = new object();
        private readonly ConcurrentDictionary<string, Task<string>> _pendingChecks;
        private readonly SemaphoreSlim _semaphore;
        private const int MaxConcurrentChecks = 4;

        private CertificateCheckPipeline()
        {
            _pendingChecks = new ConcurrentDictionary<string, Task<string>>();
            _semaphore = new SemaphoreSlim(MaxConcurrentChecks, MaxConcurrentChecks);
        }

        /// <summary>
        /// Gets the singleton instance.
        /// </summary>
        public static CertificateCheckPipeline Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new CertificateCheckPipeline();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Checks certificate for a file asynchronously with throttling.
        /// </summary>
        /// <param name="filePath">The file path to check.</param>
        /// <param name="onCompleted">Optional action to invoke when complete.</param>
        /// <returns>A task that completes with the certificate subject.</returns>
        public Task<string> CheckSignatureAsync(string filePath, Action<string> onCompleted = null)
        {
            // One task per path: concurrent callers for the same file share the running check, and
            // only the first caller's onCompleted is used.
            var task = _pendingChecks.GetOrAdd(filePath, path =>
            {
                // GetOrAdd can run this factory more than once under a race, so a second task may
                // be started and then discarded.
                return Task.Run(async () =>
                {
                    try
                    {
                        // At most four checks run at once; extra tasks wait here without blocking
                        // a thread.
                        await _semaphore.WaitAsync();
                        try
                        {
                            if (!File.Exists(path))
                            {
                                // A missing file returns without invoking onCompleted, unlike
                                // every other outcome.
                                return Resources.DigitalSignature_NotAvailable;
                            }

                            // Checked before reading the signature so that a file held only in
                            // cloud storage is not downloaded to inspect it.
                            if (CloudPlaceholderHelper.IsContentStoredRemotely(path))
                            {
                                var onlineOnlyResult = Resources.DigitalSignature_OnlineOnly;
                                onCompleted?.Invoke(onlineOnlyResult);
                                return onlineOnlyResult;
                            }

                            // A cheap presence test first, so unsigned files skip building a
                            // certificate.
                            if (!AuthenticodeHelper.HasAuthenticodeSignature(path))
                            {
                                var noSignatureResult = Resources.DigitalSignature_None;
                                onCompleted?.Invoke(noSignatureResult);
                                return noSignatureResult;
                            }

                            // Perform the actual certificate check
                            X509Certificate certificate = null;
                            X509Certificate2 certificate2 = null;
                            try
                            {
                                // The older certificate object is converted only to read Subject;
                                // both copies are disposed in the finally block below.
                                certificate = X509Certificate.CreateFromSignedFile(path);
                                if (certificate != null)
                                {
                                    certificate2 = new X509Certificate2(certificate);
                                    var result = certificate2.Subject;
                                    onCompleted?.Invoke(result);
                                    return result;
                                }
                                else
                                {
                                    var result = Resources.DigitalSignature_None;
                                    onCompleted?.Invoke(result);
                                    return result;
                                }
                            }
                            finally
                            {
                                certificate?.Dispose();
                                certificate2?.Dispose();
                            }
                        }
                        finally
                        {
                            // Released in its own finally so the slot is returned even when the
                            // check throws; an exception from WaitAsync skips this because no slot
                            // was taken.
                            _semaphore.Release();
                        }
                    }
                    catch (UnauthorizedAccessException)
                    {
                        var result = Resources.DigitalSignature_AccessDenied;
                        onCompleted?.Invoke(result);
                        return result;
                    }
                    catch (IOException)
                    {
                        var result = Resources.DigitalSignature_Error;
                        onCompleted?.Invoke(result);
                        return result;
                    }
                    catch
                    {
                        var result = Resources.DigitalSignature_None;
                        onCompleted?.Invoke(result);
                        return result;
                    }
                });
            });
            // Removing the entry when done lets a later call recheck the file instead of returning
            // a cached result; only this task's own entry is removed.
            task.ContinueWith(t => _pendingChecks.TryRemove(new KeyValuePair<string, Task<string>>(filePath, t)),
                TaskContinuationOptions.ExecuteSynchronously);
            return task;
        }

        /// <summary>
        /// Checks if a signature check is currently in progress for a file.
        /// </summary>
        /// <param name="filePath">The file path to check.</param>
        /// <returns>True if a check is in progress.</returns>
        public bool IsCheckInProgress(string filePath)
        {
            return _pendingChecks.ContainsKey(filePath);
        }

        /// <summary>
        /// Clears all pending checks. Use with caution.
        /// </summary>
        public void Clear()
        {
            // Running tasks continue and their results still reach their callers; only
            // deduplication for those paths is lost, so a new call starts another check.
            _pendingChecks.Clear();
        }
    }
}
