using System.Globalization;
using System.Runtime.InteropServices;
using MelsaRa.Shared.WinRE.Dism.Native;

namespace MelsaRa.Shared.WinRE.Dism;

/// <summary>
/// The DISM API of this process over dismapi.dll. DismInitialize runs when the first host is created
/// and DismShutdown when the last one is disposed; the sessions a host opened are closed with it.
/// </summary>
public sealed class DismHost : IDismHost
{
    /// <summary>
    /// Static because DismInitialize and DismShutdown act on the whole process, so all hosts share
    /// one count.
    /// </summary>
    private static readonly object InitializationSync = new();
    private static int _hostCount;

    private readonly object _sync = new();
    private readonly List<DismImageSession> _sessions = [];
    private bool _disposed;

    /// <summary>Initializes DISM with the log level, log file and scratch folder (null for DISM's defaults).</summary>
    /// <exception cref="DismInitializationException">dismapi.dll is missing or DismInitialize failed.</exception>
    public DismHost(DismLogLevel logLevel, string? logFilePath, string? scratchDirectory)
    {
        lock (InitializationSync)
        {
            // Only the first host initializes. Later hosts reuse that setup, and their log level,
            // log file and scratch folder are ignored.
            if (_hostCount == 0)
            {
                int result;
                try
                {
                    result = DismNative.DismInitialize(logLevel, logFilePath, scratchDirectory);
                }
                catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
                {
                    // A load failure carries no HRESULT, so E_FAIL is used as the code.
                    throw new DismInitializationException("dismapi.dll could not be loaded: " + exception.Message, DismNative.E_FAIL, exception);
                }

                if (result < 0)
                {
                    throw new DismInitializationException(DescribeFailure("DismInitialize", result), result);
                }
            }

            // Counted only after a successful start, so a constructor that throws leaves the count
            // unchanged.
            _hostCount++;
        }
    }

    public DismMountedImageInfo[] GetMountedImages()
    {
        ThrowIfDisposed();
        // Check throws before the try, so Delete runs only on a buffer that DISM handed back.
        Check(DismNative.DismGetMountedImageInfo(out var pointer, out var count), "DismGetMountedImageInfo");
        try
        {
            // Everything is copied into managed objects before finally frees the native buffer;
            // nothing may keep a pointer into it.
            return DismNative.ReadArray<DismNative.DismMountedImageInfoNative>(pointer, count)
                .Select(native => new DismMountedImageInfo
                {
                    MountPath = DismNative.ReadString(native.MountPath) ?? string.Empty,
                    ImageFilePath = DismNative.ReadString(native.ImageFilePath),
                    ImageIndex = (int)native.ImageIndex,
                    MountMode = native.MountMode,
                    MountStatus = native.MountStatus,
                })
                .ToArray();
        }
        finally
        {
            Delete(pointer);
        }
    }

    public IReadOnlyList<DismImageInfo> GetImageInfo(string imageFilePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(imageFilePath);
        ThrowIfDisposed();
        Check(DismNative.DismGetImageInfo(imageFilePath, out var pointer, out var count), "DismGetImageInfo");
        try
        {
            // SpBuild stays separate because ProductVersion holds only major, minor and build.
            return DismNative.ReadArray<DismNative.DismImageInfoNative>(pointer, count)
                .Select(native => new DismImageInfo
                {
                    ImageIndex = (int)native.ImageIndex,
                    ImageName = DismNative.ReadString(native.ImageName),
                    ImageDescription = DismNative.ReadString(native.ImageDescription),
                    ImageSize = native.ImageSize,
                    Architecture = (DismProcessorArchitecture)native.Architecture,
                    EditionId = DismNative.ReadString(native.EditionId),
                    ProductName = DismNative.ReadString(native.ProductName),
                    ProductVersion = new Version((int)native.MajorVersion, (int)native.MinorVersion, (int)native.Build),
                    SpBuild = (int)native.SpBuild,
                    Languages = ReadLanguages(native.Language, native.LanguageCount),
                })
                .ToArray();
        }
        finally
        {
            Delete(pointer);
        }
    }

    public void MountImage(string imageFilePath, string mountPath, int imageIndex, bool readOnly,
        DismMountImageOptions options, IProgress<DismProgress>? progress, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(imageFilePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(mountPath);
        // DISM image indexes start at 1.
        ArgumentOutOfRangeException.ThrowIfLessThan(imageIndex, 1);
        ThrowIfDisposed();

        var flags = (readOnly ? DismNative.DISM_MOUNT_READONLY : DismNative.DISM_MOUNT_READWRITE) | (uint)options;
        // The image is chosen by index, so the name argument is null.
        var result = RunWithProgress(progress, cancellationToken, (cancelEvent, callback) =>
            DismNative.DismMountImage(imageFilePath, mountPath, (uint)imageIndex, null, DismNative.DismImageIdentifier.Index,
                flags, cancelEvent, callback, IntPtr.Zero));
        if (result < 0)
        {
            throw new DismMountException(DescribeFailure("DismMountImage", result), result);
        }
    }

    public void UnmountImage(string mountPath, bool commitChanges, IProgress<DismProgress>? progress,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(mountPath);
        ThrowIfDisposed();

        // False discards every change made in the mounted folder.
        var flags = commitChanges ? DismNative.DISM_COMMIT_IMAGE : DismNative.DISM_DISCARD_IMAGE;
        Check(RunWithProgress(progress, cancellationToken, (cancelEvent, callback) =>
            DismNative.DismUnmountImage(mountPath, flags, cancelEvent, callback, IntPtr.Zero)), "DismUnmountImage");
    }

    public void RemountImage(string mountPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(mountPath);
        ThrowIfDisposed();
        Check(DismNative.DismRemountImage(mountPath), "DismRemountImage");
    }

    public void CleanupMountpoints()
    {
        ThrowIfDisposed();
        Check(DismNative.DismCleanupMountpoints(), "DismCleanupMountpoints");
    }

    public string? GetLastErrorMessage()
    {
        // Returns null when the call fails or gives nothing, so DescribeFailure falls back to the
        // code alone.
        if (DismNative.DismGetLastErrorMessage(out var pointer) < 0 || pointer == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            // DismString holds a single string pointer.
            var text = DismNative.ReadString(Marshal.ReadIntPtr(pointer));
            // Blank text counts as no message.
            return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        }
        finally
        {
            Delete(pointer);
        }
    }

    public IDismImageSession OpenOnlineSession(bool cachePackageList) => Open(DismNative.OnlineImage, cachePackageList);

    public IDismImageSession OpenOfflineSession(string rootPath, bool cachePackageList)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootPath);
        return Open(rootPath, cachePackageList);
    }

    public void Dispose()
    {
        DismImageSession[] sessions;
        // The list is copied and cleared under the lock. The sessions are disposed outside it,
        // because each one takes its own lock and then calls Forget, which takes this one.
        lock (_sync)
        {
            // A second Dispose returns here, so each host lowers the count only once.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            sessions = [.. _sessions];
            _sessions.Clear();
        }

        // Sessions are closed before DISM is shut down.
        foreach (var session in sessions)
        {
            session.Dispose();
        }

        lock (InitializationSync)
        {
            // The last host to go shuts DISM down; a host created afterwards initializes it again.
            if (--_hostCount == 0)
            {
                DismNative.DismShutdown();
            }
        }
    }

    internal void Forget(DismImageSession session)
    {
        lock (_sync)
        {
            _sessions.Remove(session);
        }
    }

    /// <summary>Throws a <see cref="DismLayerException"/> for a failed HRESULT.</summary>
    internal int Check(int result, string function)
    {
        if (result < 0)
        {
            throw new DismLayerException(DescribeFailure(function, result), result);
        }

        return result;
    }

    /// <summary>DISM's last error text, or the function and its HRESULT when DISM gave none.</summary>
    internal string DescribeFailure(string function, int result)
    {
        string? message = null;
        try
        {
            // This runs while reporting a failure, so a missing library must not replace the
            // original error. Other exceptions still propagate.
            message = GetLastErrorMessage();
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            // No text without the library; the code still says what failed.
        }

        // For example, a result of -1 gives "0xFFFFFFFF".
        var code = "0x" + result.ToString("X8", CultureInfo.InvariantCulture);
        return message is null ? $"{function} failed ({code})." : $"{function} failed ({code}): {message}";
    }

    /// <summary>
    /// Runs a DISM call that takes a cancel event and a progress callback. A call that DISM ends
    /// because the token was cancelled throws <see cref="OperationCanceledException"/>.
    /// </summary>
    internal static int RunWithProgress(IProgress<DismProgress>? progress, CancellationToken cancellationToken,
        Func<IntPtr, DismNative.ProgressCallback?, int> call)
    {
        // A token that is already cancelled stops here, before DISM starts anything.
        cancellationToken.ThrowIfCancellationRequested();

        DismNative.ProgressCallback? callback = progress is null
            ? null
            : (current, total, _) =>
            {
                // An exception must never travel back into the native caller.
                try
                {
                    progress.Report(new DismProgress(current, total));
                }
                catch (Exception)
                {
                }
            };

        // Manual reset keeps the event set once cancelled, whenever DISM checks it.
        using var cancelEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
        // Disposed before the event (using order is reversed), so the callback cannot set an event
        // that is already disposed.
        using var registration = cancellationToken.Register(() => cancelEvent.Set());
        var result = call(cancelEvent.SafeWaitHandle.DangerousGetHandle(), callback);
        // The GC cannot see native references, so the delegate and the event must stay alive until
        // the native call returns.
        GC.KeepAlive(callback);
        GC.KeepAlive(cancelEvent);

        // Any failure while cancellation is requested is reported as cancellation, whatever
        // HRESULT DISM gave. A success stays a success even if the token fired late.
        if (result < 0 && cancellationToken.IsCancellationRequested)
        {
            throw new OperationCanceledException(cancellationToken);
        }

        return result;
    }

    /// <summary>
    /// Accepts null so that finally blocks can call it on pointers DISM left unset.
    /// </summary>
    internal static void Delete(IntPtr pointer)
    {
        if (pointer != IntPtr.Zero)
        {
            DismNative.DismDelete(pointer);
        }
    }

    private DismImageSession Open(string imagePath, bool cachePackageList)
    {
        ThrowIfDisposed();
        // The session opens in its constructor, so a failed open is never added to the list.
        var session = new DismImageSession(this, imagePath, cachePackageList);
        lock (_sync)
        {
            _sessions.Add(session);
        }

        return session;
    }

    private static string[] ReadLanguages(IntPtr first, uint count)
    {
        // A null array or a zero count gives an empty array.
        if (first == IntPtr.Zero || count == 0)
        {
            return [];
        }

        // DismLanguage holds a single string pointer.
        var languages = new List<string>((int)count);
        for (var index = 0; index < count; index++)
        {
            // Entries are pointers IntPtr.Size apart. Blank names are skipped, so the result can
            // be shorter than count.
            var value = DismNative.ReadString(Marshal.ReadIntPtr(first + (index * IntPtr.Size)));
            if (!string.IsNullOrWhiteSpace(value))
            {
                languages.Add(value);
            }
        }

        return [.. languages];
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);
}
