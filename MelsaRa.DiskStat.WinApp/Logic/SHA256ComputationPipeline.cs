using MelsaRa.DiskStat.WinApp.Properties;
using System.Collections.Concurrent;
using System.IO;

namespace MelsaRa.DiskStat.WinApp.Logic;

/// <summary>
/// Singleton service for optimal SHA256 hash computation with deduplication and throttling.
/// </summary>
/// <remarks>
/// <para>Ensures only one hash computation per file is active (deduplication),
/// and limits parallel operations to prevent system overload.</para>
/// </remarks>
public class SHA256ComputationPipeline
{
    private static SHA256ComputationPipeline? _instance;
    private static readonly object _lock = new();
    private readonly ConcurrentDictionary<string, Task<string>> _pendingComputations;
    private readonly SemaphoreSlim _semaphore;
    private const int MaxConcurrentComputations = 4;

    private SHA256ComputationPipeline()
    {
        _pendingComputations = new ConcurrentDictionary<string, Task<string>>();
        _semaphore = new SemaphoreSlim(MaxConcurrentComputations, MaxConcurrentComputations);
    }

    /// <summary>
    /// Gets the singleton instance of the computation pipeline.
    /// </summary>
    public static SHA256ComputationPipeline Instance
    {
        get
        {
            if (_instance == null)
            {
                lock (_lock)
                {
                    // Checked again inside the lock so two threads that both saw null create only
                    // one instance.
                    _instance ??= new SHA256ComputationPipeline();
                }
            }

            return _instance;
        }
    }

    /// <summary>
    /// Computes or retrieves hash for a file with deduplication.
    /// </summary>
    /// <param name="filePath">Path to the file to hash.</param>
    /// <param name="onCompleted">Optional callback when hash is computed.</param>
    /// <returns>Hash string or SHA256_NotAvailable if computation failed.</returns>
    public Task<string> ComputeHashAsync(string filePath, Action<string>? onCompleted = null)
    {
        // Concurrent calls for the same path share one task; a later caller's onCompleted is never
        // invoked.
        var task = _pendingComputations.GetOrAdd(filePath, _ =>
        {
            // Task.Run means the factory returns at once, even if GetOrAdd calls it more than once
            // under a race.
            return Task.Run(async () =>
            {
                try
                {
                    // At most four files are hashed at a time; others wait here without blocking a
                    // thread.
                    await _semaphore.WaitAsync();
                    try
                    {
                        if (!File.Exists(filePath))
                        {
                            return Resources.SHA256_NotAvailable;
                        }

                        using (FileStream fileStream = File.OpenRead(filePath))
                        {
                            // Hex output is lowercase with no separators, 64 characters for
                            // SHA-256.
                            string hash = BitConverter.ToString(System.Security.Cryptography.SHA256.HashData(fileStream)).Replace("-", "").ToLowerInvariant();
                            onCompleted?.Invoke(hash);
                            return hash;
                        }
                    }
                    finally
                    {
                        _semaphore.Release();
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    // Errors are returned as localized text, not thrown, so callers always get a
                    // string.
                    string errorHash = Resources.SHA256_AccessDenied;
                    onCompleted?.Invoke(errorHash);
                    return errorHash;
                }
                catch (IOException)
                {
                    string errorHash = Resources.SHA256_Error;
                    onCompleted?.Invoke(errorHash);
                    return errorHash;
                }
                catch
                {
                    string errorHash = Resources.SHA256_Error;
                    onCompleted?.Invoke(errorHash);
                    return errorHash;
                }
            });
        });
        // Removing the entry on completion means results are not cached; a later call hashes the
        // file again. Only this task's own entry is removed.
        task.ContinueWith(t => _pendingComputations.TryRemove(new KeyValuePair<string, Task<string>>(filePath, t)),
            TaskContinuationOptions.ExecuteSynchronously);
        return task;
    }

    /// <summary>
    /// Gets whether a hash computation is currently in progress for a file.
    /// </summary>
    /// <param name="filePath">Path to check.</param>
    /// <returns>True if a computation for the file is pending.</returns>
    public bool IsComputationInProgress(string filePath)
    {
        return _pendingComputations.ContainsKey(filePath);
    }

    /// <summary>
    /// Clears all pending computations.
    /// </summary>
    public void Clear()
    {
        // Running tasks keep going; clearing only lets a new request for the same path start a
        // second computation.
        _pendingComputations.Clear();
    }
}
