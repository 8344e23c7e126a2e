using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using MelsaRa.DiskCommander.WinApp.Helpers;
using MelsaRa.DiskCommander.WinApp.Properties;
namespace MelsaRa.DiskCommander.WinApp.Logic;

/// <summary>
/// Centralized pipeline for SHA256 hash computation to prevent duplicate operations and avoid 
/// UI thread blocking. Provides async computation with caching and deduplication.
/// Includes control to limit concurrent hash computations.
/// Also prevents hashing of cloud-only files (OneDrive, iCloud, etc.) that aren't locally available.
/// </summary>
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
    /// Gets the singleton instance of the SHA256 computation pipeline.
    /// </summary>
    public static SHA256ComputationPipeline Instance
    {
        get
        {
            if (_instance == null)
            {
                lock (_lock)
                {
                    _instance ??= new SHA256ComputationPipeline();
                }
            }
            return _instance;
        }
    }
        
    /// <summary>
    /// Computes the SHA256 hash of a file asynchronously. If a computation is already in progress
    /// for the same file, returns the existing task instead of starting a new one.
    /// Cloud-only files (OneDrive, iCloud, etc.) that aren't locally available return an error message.
    /// </summary>
    /// <param name="filePath">The full path to the file to hash.</param>
    /// <param name="onCompleted">Optional callback invoked when the hash computation completes, receives the hash result.</param>
    /// <returns>A task that resolves to the SHA256 hash string (lowercase hex) or an error message.</returns>
    public Task<string> ComputeHashAsync(string filePath, Action<string>? onCompleted = null)
    {
        // Return existing computation if one is in progress
        var gate = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        Task<string>? created = null;
        var task = _pendingComputations.GetOrAdd(filePath, _ =>
            created = Task.Run(async () =>
            {
                if (!await gate.Task)
                    return string.Empty;
                try
                {
                    // Wait for semaphore to limit concurrent computations
                    await _semaphore.WaitAsync();
                    try
                    {
                        // Check if file exists
                        if (!File.Exists(filePath))
                            return Resources.SHA256_NotAvailable;

                        // Check if file is a cloud placeholder (not locally available)
                        // These files can't be hashed without downloading them first
                        if (CloudPlaceholderHelper.IsContentStoredRemotely(filePath))
                        {
                            var onlineOnlyMessage = Resources.SHA256_OnlineOnly;
                            onCompleted?.Invoke(onlineOnlyMessage);
                            return onlineOnlyMessage;
                        }
                            
                        using var stream = File.OpenRead(filePath);
                        // Produces 64 lowercase hex characters, two for each of the 32 hash bytes.
                        var hash = BitConverter.ToString(SHA256.HashData(stream)).Replace("-", "").ToLowerInvariant();
                        onCompleted?.Invoke(hash);
                        return hash;
                    }
                    finally
                    {
                        _semaphore.Release();
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    var accessDeniedMessage = Resources.SHA256_AccessDenied;
                    onCompleted?.Invoke(accessDeniedMessage);
                    return accessDeniedMessage;
                }
                catch (IOException)
                {
                    var ioErrorMessage = Resources.SHA256_Error;
                    onCompleted?.Invoke(ioErrorMessage);
                    return ioErrorMessage;
                }
                catch
                {
                    var errorMessage = Resources.SHA256_Error;
                    onCompleted?.Invoke(errorMessage);
                    return errorMessage;
                }
                finally
                {
                    // Remove completed task from pending computations
                    _pendingComputations.TryRemove(new KeyValuePair<string, Task<string>>(filePath, created!));
                }
            })
        );
        gate.TrySetResult(task == created);
        return task;
    }
        
    /// <summary>
    /// Checks if a hash computation is currently in progress for the specified file.
    /// </summary>
    /// <param name="filePath">The file path to check.</param>
    /// <returns><c>true</c> if a computation is in progress, <c>false</c> otherwise.</returns>
    public bool IsComputationInProgress(string filePath)
    {
        return _pendingComputations.ContainsKey(filePath);
    }
        
    /// <summary>
    /// Clears all pending computations. Use when closing catalogs or freeing resources.
    /// </summary>
    public void Clear()
    {
        // Clearing only forgets the tasks; running computations continue and still invoke their
        // callbacks.
        _pendingComputations.Clear();
    }
}
