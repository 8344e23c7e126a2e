/*
 * Reads the subject of the certificate in a file's Authenticode signature in the background,
 * through one shared instance and with at most four files read at a time. CheckSignatureAsync
 * stores one task per path in a concurrent dictionary, so a call for a path that is already
 * pending gets the stored task back. Each task waits for a semaphore slot and returns either the
 * certificate subject or a resource message for missing, unsigned or failing files. A continuation
 * drops the entry when the task ends, and IsCheckInProgress relies on that.
 */
using MelsaRa.DiskStat.WinApp.Helpers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace MelsaRa.DiskStat.WinApp.Logic {

  public class CertificateCheckPipeline {

    private static CertificateCheckPipeline _instance;
    private static readonly object _lock = new object();
    private readonly ConcurrentDictionary<string, Task<string>> _pendingChecks;
    private readonly SemaphoreSlim _semaphore;
    private const int MaxConcurrentChecks = 4;

    private CertificateCheckPipeline() {
      _pendingChecks = new ConcurrentDictionary<string, Task<string>>();
      _semaphore = new SemaphoreSlim(MaxConcurrentChecks, MaxConcurrentChecks);
    }

    public static CertificateCheckPipeline Instance {
      get {
        if (_instance == null) {
          lock (_lock) {
            // Checked again inside the lock so that two threads which both pass the first test
            // still create only one instance.
            if (_instance == null) {
              _instance = new CertificateCheckPipeline();
            }
          }
        }
        return _instance;
      }
    }

    /// <summary>
    /// Only the call that creates the task supplies onCompleted; a later call that joins a pending
    /// check for the same path gets the same task, but its callback is never invoked.
    /// </summary>
    public Task<string> CheckSignatureAsync(string filePath, Action<string> onCompleted = null) {
      var task = _pendingChecks.GetOrAdd(
        filePath,
        path => Task.Run(async () => {
          try {
            await _semaphore.WaitAsync();
            // The release is in a finally block that is entered only after WaitAsync returns, so a
            // slot is given back only when one was actually taken.
            try {
              if (!File.Exists(path)) {
                return Properties.Resources.DigitalSignature_NotAvailable;
              }

              // Nur wenn tatsächlich eine Signatur vorhanden ist,
              // den teuren Check durchführen
              if (!AuthenticodeHelper.HasAuthenticodeSignature(path)) {
                var e = Properties.Resources.DigitalSignature_None;
                onCompleted?.Invoke(e);
                return e;
              }

              X509Certificate cert = null;
              X509Certificate2 cert2 = null;

              try {
                // Schnellerer Check ohne Chain-Validierung
                cert = X509Certificate.CreateFromSignedFile(path);

                if (cert != null) {
                  cert2 = new X509Certificate2(cert);

                  // Nur Subject zurückgeben, keine weitere Validierung
                  var result = cert2.Subject;
                  onCompleted?.Invoke(result);
                  return result;
                }

                var e = Properties.Resources.DigitalSignature_None;
                onCompleted?.Invoke(e);
                return e;
              }
              finally {
                // Both objects are disposed because cert2 is a separate certificate object built
                // from cert.
                cert?.Dispose();
                cert2?.Dispose();
              }
            }
            finally {
              _semaphore.Release();
            }
          }
          catch (UnauthorizedAccessException) {
            var e = Properties.Resources.DigitalSignature_AccessDenied;
            onCompleted?.Invoke(e);
            return e;
          }
          catch (IOException) {
            var e = Properties.Resources.DigitalSignature_Error;
            onCompleted?.Invoke(e);
            return e;
          }
          catch {
            var e = Properties.Resources.DigitalSignature_None;
            onCompleted?.Invoke(e);
            return e;
          }
        })
      );
      // Removing the entry when done lets a later call recheck the same path instead of
      // reusing the stored result; only this task's own entry is removed.
      task.ContinueWith(
        t => _pendingChecks.TryRemove(new KeyValuePair<string, Task<string>>(filePath, t)),
        TaskContinuationOptions.ExecuteSynchronously);
      return task;
    }

    public bool IsCheckInProgress(string filePath) {
      return _pendingChecks.ContainsKey(filePath);
    }

    public void Clear() {
      // Running tasks are not cancelled. Their continuations remove only the exact task they
      // belong to, so a newer entry added for the same path after Clear stays in place.
      _pendingChecks.Clear();
    }

  }

}
