/*
 * Wraps a Windows Update Agent COM session behind IWindowsUpdateAgent, so callers can search,
 * download, install, read history and query installer state through managed types. Public members
 * check their arguments before any COM work and then pass the COM calls to WuaApartment.Run.
 * There, the private helpers create a short-lived searcher, downloader or installer from the
 * shared session and release the COM objects they create in finally blocks. Search, download and
 * install follow one pattern: a Begin call with callback objects that get a ManualResetEventSlim,
 * a WaitForCompletion poll loop for cancellation and progress, the End call, per-item results with
 * a job-wide fallback, then CleanUpJob. Search hands each update COM object to the returned
 * WuUpdateHandle, and later calls take those handles back. The disposed flag is the shared state
 * the COM-calling helpers check first.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.UpdateManager.Library.WindowsUpdate.Interop;

namespace MelsaRa.Shared.UpdateManager.Library.WindowsUpdate;

/// <summary>
/// Verwaltete <see cref="IWindowsUpdateAgent"/>-Sitzung auf der
/// Windows-Update-Agent-COM-Schnittstelle: Das gesamte Protokoll —
/// <c>IUpdateSession.CreateUpdateSearcher()</c>, <c>BeginSearch</c> mit dem
/// Kriterientext, asynchrone <c>BeginDownload</c>/<c>BeginInstall</c>-Jobs
/// mit Fortschritts- und Abschluss-Callback samt <c>EndDownload</c>/
/// <c>EndInstall</c>-Ergebnissen — liegt ausschließlich hier. Jeder Aufruf
/// geht über die <see cref="WuaApartment"/>; das Sperrobjekt schützt die
/// zwischengespeicherte Agent-Version.
/// </summary>
internal sealed class ComWindowsUpdateAgent
: IWindowsUpdateAgent
{
    /// <summary>
    /// Takt, in dem während eines laufenden Jobs Abbruch und Fortschritt
    /// abgefragt werden.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Einschwingpause, wenn das Abschluss-Ereignis bereits gesetzt ist, der
    /// Job sich aber noch nicht als abgeschlossen meldet.
    /// </summary>
    private static readonly TimeSpan SettleInterval = TimeSpan.FromMilliseconds(20);

    /// <summary>
    /// Owned by this instance: searchers, downloaders and installers are created from it on each
    /// call, and Dispose releases it.
    /// </summary>
    private readonly IUpdateSession _session;

    /// <summary>
    /// Set as ClientApplicationID on the searchers, downloaders and installers that run jobs or
    /// queries; ReadInstaller's installer does not get it.
    /// </summary>
    private readonly string _clientApplicationId;

    /// <summary>
    /// Guards only the lazy read of _agentVersion and _agentVersionRead; no other member takes this
    /// lock.
    /// </summary>
    private readonly object _sync = new();

    private string? _agentVersion;
    /// <summary>
    /// Kept apart from _agentVersion because null is a valid cached result when the agent provides
    /// no version, so null alone cannot mean "not read yet".
    /// </summary>
    private bool _agentVersionRead;

    /// <summary>
    /// 0 while live, 1 after Dispose; written with Interlocked.Exchange and read with Volatile.Read
    /// so the value is seen consistently across threads.
    /// </summary>
    private int _disposed;

    internal ComWindowsUpdateAgent(
    IUpdateSession session,
    string clientApplicationId)
    {
        // The session is checked for null here, and Dispose later releases it.
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _clientApplicationId =
        clientApplicationId ?? throw new ArgumentNullException(nameof(clientApplicationId));
    }

    /// <inheritdoc />
    /// <remarks>
    /// Gelesen via <c>IWindowsUpdateAgentInfo.GetInfo("ProductVersionString")</c>
    /// und einmalig zwischengespeichert; wird die Information nicht
    /// bereitgestellt, bleibt die Version <c>null</c> (die Kompatibilität ist
    /// unbestimmt).
    /// </remarks>
    public string? AgentVersion
    {
        get
        {
            // The lock is held across the COM call, so concurrent first reads wait and the agent
            // info is read only once.
            lock (_sync)
            {
                if (!_agentVersionRead)
                {
                    // If ReadAgentVersion throws, for example after Dispose, the flag stays false
                    // and the next get tries again.
                    _agentVersion = WuaApartment.Run(ReadAgentVersion);
                    _agentVersionRead = true;
                }

                // Once read, the cached value is returned without a disposal check, even after
                // Dispose.
                return _agentVersion;
            }
        }
    }

    /// <inheritdoc />
    public bool SystemRebootRequired
    => WuaApartment.Run(() =>
    {
        ThrowIfDisposed();

        // Created directly from its class ID rather than from the session, and released right
        // after the single property read.
        var info = WuaComObjects.Create<ISystemInformation>(WuaClassIds.SystemInformation);
        try
        {
            return info.RebootRequired;
        }
        finally
        {
            WuaComObjects.Release(info);
        }
    });

    /// <inheritdoc />
    public bool IsInstallerBusy
    => WuaApartment.Run(() =>
        ReadInstaller(installer => installer.IsBusy));

    /// <inheritdoc />
    public bool RebootRequiredBeforeInstallation
    => WuaApartment.Run(() =>
        ReadInstaller(installer => installer.RebootRequiredBeforeInstallation));

    /// <inheritdoc />
    public IReadOnlyList<WuUpdateHandle> Search(
    string criteria,
    WuServer server,
    bool online,
    CancellationToken cancellationToken)
    {
        // Rejected before any COM work; empty or whitespace criteria never reach BeginSearch.
        ArgumentException.ThrowIfNullOrWhiteSpace(criteria);

        return WuaApartment.Run(() => SearchCore(criteria, server, online, cancellationToken));
    }

    /// <inheritdoc />
    public void AcceptLicense(WuUpdateHandle update)
    {
        // Checks only that the handle carries a COM object; whether that object is an IUpdate is
        // checked later by AsUpdate, inside the apartment.
        ThrowIfNoComObject(update);

        WuaApartment.Run(() =>
        {
            ThrowIfDisposed();
            // The license is accepted on the update object that the handle carries.
            AsUpdate(update).AcceptEula();
        });
    }

    /// <inheritdoc />
    public void SetHidden(
    WuUpdateHandle update,
    bool hidden)
    {
        ThrowIfNoComObject(update);

        WuaApartment.Run(() =>
        {
            ThrowIfDisposed();
            // Writes straight to the COM update object that the handle carries.
            AsUpdate(update).IsHidden = hidden;
        });
    }

    /// <inheritdoc />
    public IReadOnlyList<WuItemResult> Download(
    IReadOnlyList<WuUpdateHandle> updates,
    Action<WuProgress> progress,
    CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(updates);
        ArgumentNullException.ThrowIfNull(progress);
        // Every handle is checked before any COM work, so one bad handle fails the whole call
        // before a download starts.
        foreach (var update in updates)
        {
            ThrowIfNoComObject(update);
        }

        // An empty list becomes an empty array, and DownloadCore then returns [] without creating
        // any COM object.
        return WuaApartment.Run(() => DownloadCore(AsUpdates(updates), progress, cancellationToken));
    }

    /// <inheritdoc />
    public (WuItemResult Result, bool RebootRequired) InstallOne(
    WuUpdateHandle update,
    bool forceQuiet,
    Action<WuProgress> progress)
    {
        // InstallOne takes no CancellationToken and InstallCore never requests an abort, so an
        // installation runs until the agent reports completion.
        ArgumentNullException.ThrowIfNull(progress);
        ThrowIfNoComObject(update);

        return WuaApartment.Run(() => InstallCore(
            AsUpdate(update),
            forceQuiet,
            progress));
    }

    /// <inheritdoc />
    public int GetTotalHistoryCount()
    => WuaApartment.Run(() =>
        UseSearcher(searcher => searcher.GetTotalHistoryCount()));

    /// <inheritdoc />
    public IReadOnlyList<WuHistoryEntry> QueryHistory(int startIndex, int count)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(startIndex);
        ArgumentOutOfRangeException.ThrowIfNegative(count);
        // A count of zero returns at once without touching COM, and also without a disposal check.
        if (count == 0)
        {
            return [];
        }

        return WuaApartment.Run(() => UseSearcher(searcher => QueryHistoryCore(searcher, startIndex, count)));
    }

    /// <summary>
    /// Gibt die COM-Fassung des <see cref="IUpdateSession"/> frei; weitere
    /// Aufrufe tun nichts.
    /// </summary>
    public void Dispose()
    {
        // The Exchange makes Dispose idempotent across threads: only the first caller gets 0 back
        // and releases the session.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        WuaApartment.Run(() => WuaComObjects.Release(_session));
        Internals.Log?.Debug("Windows Update Agent session released.");
    }

    private string? ReadAgentVersion()
    {
        ThrowIfDisposed();

        var info = WuaComObjects.Create<IWindowsUpdateAgentInfo>(WuaClassIds.WindowsUpdateAgentInfo);
        try
        {
            // GetInfo returns an object, and Convert.ToString turns it into text using the
            // invariant culture; empty or whitespace text becomes null, and other text is trimmed.
            var value = Convert.ToString(info.GetInfo("ProductVersionString"), System.Globalization.CultureInfo.InvariantCulture);
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
        finally
        {
            WuaComObjects.Release(info);
        }
    }

    /// <summary>
    /// Liest eine Eigenschaft eines über die Sitzung angelegten
    /// Installationsobjekts und gibt seine COM-Fassung frei.
    /// </summary>
    private T ReadInstaller<T>(Func<IUpdateInstaller, T> read)
    {
        ThrowIfDisposed();

        // Serves IsBusy and RebootRequiredBeforeInstallation; a new installer is created for each
        // read.
        var installer = _session.CreateUpdateInstaller();
        try
        {
            return read(installer);
        }
        finally
        {
            WuaComObjects.Release(installer);
        }
    }

    /// <summary>
    /// Führt <paramref name="use"/> mit einem über die Sitzung angelegten
    /// Aktualisierungssuch-Objekt aus und gibt seine COM-Fassung frei.
    /// </summary>
    private T UseSearcher<T>(Func<IUpdateSearcher, T> use)
    {
        ThrowIfDisposed();

        var searcher = _session.CreateUpdateSearcher();
        try
        {
            // Set before the delegate runs, so GetTotalHistoryCount and QueryHistory run under the
            // client ID.
            searcher.ClientApplicationID = _clientApplicationId;
            return use(searcher);
        }
        finally
        {
            WuaComObjects.Release(searcher);
        }
    }

    private List<WuUpdateHandle> SearchCore(string criteria, WuServer server, bool online, CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        // A token already cancelled stops the call before any COM object is created.
        cancellationToken.ThrowIfCancellationRequested();

        // Passed to the completion callback so WaitForCompletion can wake as soon as the job
        // signals, instead of waiting the full poll interval.
        using var completed = new ManualResetEventSlim(false);
        IUpdateSearcher? searcher = null;
        ISearchJob? job = null;
        ISearchResult? result = null;
        IUpdateCollection? updates = null;
        var handles = new List<WuUpdateHandle>();
        // Stays false until the list is about to be returned, so any exception, including
        // cancellation inside the item loop, makes the finally block release the handles built so
        // far.
        var handoverDone = false;

        try
        {
            searcher = _session.CreateUpdateSearcher();
            searcher.ClientApplicationID = _clientApplicationId;
            searcher.Online = online;
            // Potentially superseded updates are left out of the result.
            searcher.IncludePotentiallySupersededUpdates = false;
            searcher.ServerSelection = WuCriteria.ToServerSelection(server);
            if (server == WuServer.MicrosoftUpdate)
            {
                // Microsoft-Update-Dienst
                searcher.ServiceID = "7971f918-a847-4430-9279-4a52d1efe18d";
            }

            // The search runs asynchronously; the third argument is the unused state object.
            job = searcher.BeginSearch(criteria, new SearchCompletedCallback(completed), null);
            // A captured local that the lambdas can use without null checks.
            var jobRef = job;
            // Makes RequestAbort run at most once, and later decides whether a failed or aborted
            // outcome becomes a cancellation.
            var abortRequested = false;
            WaitForCompletion(() => jobRef.IsCompleted, completed, () =>
            {
                if (!abortRequested && cancellationToken.IsCancellationRequested)
                {
                    jobRef.RequestAbort();
                    abortRequested = true;
                    Internals.Log?.Info("Windows Update search: abort requested.");
                }
            });

            try
            {
                result = searcher.EndSearch(jobRef);
            }
            catch (COMException) when (abortRequested)
            {
                throw new OperationCanceledException(cancellationToken);
            }

            var resultCode = result.ResultCode;
            // abortRequested is only set after the token was cancelled, so
            // ThrowIfCancellationRequested then throws. The COMException below is reached only
            // when the agent reports Aborted without our request.
            if (abortRequested || resultCode == OpResultCode.Aborted)
            {
                cancellationToken.ThrowIfCancellationRequested();
                throw new COMException("The Windows Update search was aborted by the agent.", unchecked((int)0x8024000B));
            }
            // Failed throws, while SucceededWithErrors goes on with a warning and returns what was
            // found.
            if (resultCode == OpResultCode.Failed)
            {
                throw new COMException("The Windows Update search failed.", unchecked((int)0x80240FFF));
            }
            if (resultCode == OpResultCode.SucceededWithErrors)
            {
                Internals.Log?.Warning("Windows Update search completed with errors; the result may be incomplete.");
            }

            updates = result.Updates;
            // The count is read once; unreadable items are skipped, so the returned list can be
            // shorter than count.
            var count = updates.Count;
            for (var i = 0; i < count; i++)
            {
                // Checked per item; throwing here lets the outer finally release the handles
                // already created.
                cancellationToken.ThrowIfCancellationRequested();

                IUpdate? update = null;
                try
                {
                    update = updates[i];
                    handles.Add(new WuUpdateHandle(WuaMapper.MapUpdate(update), update));
                    // Clearing the local after Add passes ownership to the handle. If MapUpdate or
                    // the handle constructor throws, the finally below releases the raw object
                    // instead.
                    update = null;  // von nun an gehört die Fassung dem Handle
                }
                catch (Exception ex) when (ex is COMException or InvalidCastException or InvalidComObjectException)
                {
                    Internals.Log?.Warning(
                        ex,
                        "Windows Update search: update {0} of {1} could not be read and is left out", i + 1, count);
                }
                finally
                {
                    WuaComObjects.Release(update);
                }
            }

            handoverDone = true;
            return handles;
        }
        finally
        {
            if (!handoverDone)
            {
                // Bereits erzeugte Handle-Fassungen werden freigegeben, da sie
                // nicht an den Aufrufer übergeben werden.
                foreach (var handle in handles)
                {
                    // Only reached on failure; on success the caller owns every handle's COM
                    // object.
                    WuaComObjects.Release(handle.ComObject);
                }
            }

            if (job is not null)
            {
                // CleanUp runs before the job is released, and its errors are only logged so they
                // cannot replace an exception already in flight.
                CleanUpJob(job.CleanUp, "search");
            }
            // The result objects are released first and the searcher last; the update objects now
            // in handles are not released here.
            WuaComObjects.Release(updates);
            WuaComObjects.Release(result);
            WuaComObjects.Release(job);
            WuaComObjects.Release(searcher);
        }
    }

    private IReadOnlyList<WuItemResult> DownloadCore(IUpdate[] updates, Action<WuProgress> progress, CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        // The disposal check comes first, so an empty list after Dispose still throws.
        if (updates.Length == 0)
        {
            return [];
        }
        cancellationToken.ThrowIfCancellationRequested();

        using var completed = new ManualResetEventSlim(false);
        // Handed to the progress callback, but the wait only uses completed; progress is read by
        // polling GetProgress.
        using var changed = new ManualResetEventSlim(false);
        IUpdateCollection? collection = null;
        IUpdateDownloader? downloader = null;
        IDownloadJob? job = null;
        IDownloadResult? result = null;

        try
        {
            // The collection references the callers' update objects; releasing it in finally
            // leaves the handles' objects to their owners.
            collection = CreateCollection(updates);

            downloader = _session.CreateUpdateDownloader();
            downloader.ClientApplicationID = _clientApplicationId;
            downloader.Updates = collection;

            job = downloader.BeginDownload(new DownloadProgressChangedCallback(changed), new DownloadCompletedCallback(completed), null);
            var jobRef = job;
            var abortRequested = false;
            // Starts at -1 in every field; Report compares each reading with this and then with
            // the last value it returned.
            var last = new WuProgress(-1, -1, -1);
            // On each poll, cancellation is checked first, then progress is read; progress keeps
            // being reported after an abort was requested.
            WaitForCompletion(() => jobRef.IsCompleted, completed, () =>
            {
                if (!abortRequested && cancellationToken.IsCancellationRequested)
                {
                    jobRef.RequestAbort();
                    abortRequested = true;
                    Internals.Log?.Info("Windows Update download: abort requested.");
                }
                last = Report(progress, last, () =>
                {
                    var jobProgress = jobRef.GetProgress();
                    try
                    {
                        return new WuProgress(jobProgress.CurrentUpdateIndex, jobProgress.PercentComplete, jobProgress.CurrentUpdatePercentComplete);
                    }
                    finally
                    {
                        WuaComObjects.Release(jobProgress);
                    }
                });
            });

            try
            {
                result = downloader.EndDownload(jobRef);
            }
            catch (COMException) when (abortRequested)
            {
                throw new OperationCanceledException(cancellationToken);
            }
            // Unlike search, any requested abort ends in OperationCanceledException, even when
            // EndDownload succeeded; an agent-side abort without our request falls through to the
            // per-item results.
            if (abortRequested)
            {
                throw new OperationCanceledException(cancellationToken);
            }

            var jobResult = result;
            // One result per input, in input order; index i matches the collection because
            // CreateCollection adds items in list order. RebootRequired is always false for
            // downloads.
            var results = new WuItemResult[updates.Length];
            for (var i = 0; i < updates.Length; i++)
            {
                // A per-iteration copy so each lambda captures its own index.
                var index = i;
                results[index] = ReadUpdateResult(
                    index,
                    () =>
                    {
                        var updateResult = jobResult.GetUpdateResult(index);
                        try
                        {
                            return new WuItemResult(WuaMapper.MapResultCode(updateResult.ResultCode), updateResult.HResult, false);
                        }
                        finally
                        {
                            WuaComObjects.Release(updateResult);
                        }
                    },
                    () => new WuItemResult(WuaMapper.MapResultCode(jobResult.ResultCode), jobResult.HResult, false));
            }

            return results;
        }
        finally
        {
            if (job is not null)
            {
                CleanUpJob(job.CleanUp, "download");
            }
            WuaComObjects.Release(result);
            WuaComObjects.Release(job);
            WuaComObjects.Release(downloader);
            WuaComObjects.Release(collection);
        }
    }

    private (WuItemResult Result, bool RebootRequired) InstallCore(
        IUpdate update,
        bool forceQuiet,
        Action<WuProgress> progress)
    {
        ThrowIfDisposed();

        using var completed = new ManualResetEventSlim(false);
        using var changed = new ManualResetEventSlim(false);
        IUpdateCollection? collection = null;
        IUpdateInstaller? installer = null;
        IInstallationJob? job = null;
        IInstallationResult? result = null;

        try
        {
            // The installation always covers exactly one update, so its result is read at index 0.
            collection = CreateCollection([update]);

            installer = _session.CreateUpdateInstaller();
            installer.ClientApplicationID = _clientApplicationId;
            // Stops the agent from prompting for source media during installation.
            installer.AllowSourcePrompts = false;
            // ForceQuiet needs IUpdateInstaller2; if the agent lacks it, the install goes ahead
            // without it and only a warning is logged.
            if (forceQuiet && installer is IUpdateInstaller2 installer2)
            {
                installer2.ForceQuiet = true;
            }
            else if (forceQuiet)
            {
                Internals.Log?.Warning("The Windows Update Agent has no IUpdateInstaller2; the update is installed without ForceQuiet.");
            }
            installer.Updates = collection;

            job = installer.BeginInstall(new InstallationProgressChangedCallback(changed), new InstallationCompletedCallback(completed), null);
            var jobRef = job;
            var last = new WuProgress(-1, -1, -1);
            WaitForCompletion(() => jobRef.IsCompleted, completed, () =>
            {
                last = Report(progress, last, () =>
                {
                    var jobProgress = jobRef.GetProgress();
                    try
                    {
                        return new WuProgress(jobProgress.CurrentUpdateIndex, jobProgress.PercentComplete, jobProgress.CurrentUpdatePercentComplete);
                    }
                    finally
                    {
                        WuaComObjects.Release(jobProgress);
                    }
                });
            });

            // No abort was requested, so exceptions from EndInstall propagate unchanged.
            result = installer.EndInstall(jobRef);

            var jobResult = result;
            var itemResult = ReadUpdateResult(
                0,
                () =>
                {
                    var updateResult = jobResult.GetUpdateResult(0);
                    try
                    {
                        return new WuItemResult(WuaMapper.MapResultCode(updateResult.ResultCode), updateResult.HResult, updateResult.RebootRequired);
                    }
                    finally
                    {
                        WuaComObjects.Release(updateResult);
                    }
                },
                () => new WuItemResult(WuaMapper.MapResultCode(jobResult.ResultCode), jobResult.HResult, jobResult.RebootRequired));

            // The item result carries that update's reboot flag; the second value is the job-wide
            // flag.
            return (itemResult, result.RebootRequired);
        }
        finally
        {
            if (job is not null)
            {
                CleanUpJob(job.CleanUp, "installation");
            }
            WuaComObjects.Release(result);
            WuaComObjects.Release(job);
            WuaComObjects.Release(installer);
            WuaComObjects.Release(collection);
        }
    }

    private static List<WuHistoryEntry> QueryHistoryCore(IUpdateSearcher searcher, int startIndex, int count)
    {
        // The agent can return fewer entries than requested, for example near the end of the
        // history.
        var history = searcher.QueryHistory(startIndex, count);
        try
        {
            var entryCount = history.Count;
            var entries = new List<WuHistoryEntry>(entryCount);
            for (var i = 0; i < entryCount; i++)
            {
                IUpdateHistoryEntry? entry = null;
                try
                {
                    entry = history[i];
                    entries.Add(WuaMapper.MapHistoryEntry(entry));
                }
                catch (Exception ex) when (ex is COMException or InvalidCastException or InvalidComObjectException)
                {
                    Internals.Log?.Warning(
                        ex,
                        "Windows Update history entry {0} could not be read and is left out", startIndex + i);
                }
                finally
                {
                    WuaComObjects.Release(entry);
                }
            }

            return entries;
        }
        finally
        {
            WuaComObjects.Release(history);
        }
    }

    /// <summary>
    /// Legt eine Aktualisierungssammlung an und befüllt sie; gelingt das
    /// Befüllen nicht, wird die Sammlung freigegeben.
    /// </summary>
    private static IUpdateCollection CreateCollection(IReadOnlyList<IUpdate> updates)
    {
        var collection = WuaComObjects.Create<IUpdateCollection>(WuaClassIds.UpdateCollection);
        try
        {
            foreach (var update in updates)
            {
                // Adding only references the update; the caller keeps ownership of each update
                // object.
                collection.Add(update);
            }

            return collection;
        }
        catch
        {
            WuaComObjects.Release(collection);
            throw;
        }
    }

    /// <summary>
    /// Wartet, bis <paramref name="isCompleted"/> wahr ist, und ruft dabei im
    /// 250-ms-Takt <paramref name="poll"/> (Abbruch, Fortschritt) auf. Ist das
    /// Abschluss-Ereignis gesetzt, der Job aber noch nicht abgeschlossen, folgt
    /// eine kurze Einschwingpause.
    /// </summary>
    private static void WaitForCompletion(Func<bool> isCompleted, ManualResetEventSlim completed, Action poll)
    {
        // poll runs before each wait, so cancellation and progress are checked at once and then
        // about every 250 ms; a job lasting one second gets about four polls.
        while (!isCompleted())
        {
            poll();
            if (completed.Wait(PollInterval) && !isCompleted())
            {
                // A set ManualResetEventSlim makes every later Wait return at once, so without
                // this pause the loop would spin and call poll without any delay.
                Thread.Sleep(SettleInterval);
            }
        }
    }

    /// <summary>
    /// Ermittelt den aktuellen Fortschritt und reicht ihn nur weiter, wenn er
    /// sich gegenüber dem letzten gemeldeten Stand geändert hat. Ein nicht
    /// lesbarer Fortschritt wird protokolliert und der letzte Stand
    /// beibehalten.
    /// </summary>
    private static WuProgress Report(Action<WuProgress> progress, WuProgress last, Func<WuProgress> read)
    {
        WuProgress current;
        try
        {
            current = read();
        }
        catch (COMException ex)
        {
            // Only COMException is tolerated here; returning last keeps the previous report as the
            // point of comparison for the next poll.
            Internals.Log?.Debug("Windows Update job progress not readable: {0}", ex.Message);
            return last;
        }

        if (current != last)
        {
            try
            {
                progress(current);
            }
            catch (Exception ex)
            {
                // A throwing progress callback is logged so it cannot break the job wait; current
                // is still returned, so that report is not retried.
                Internals.Log?.Warning(ex, "Reporting the Windows Update progress failed");
            }
        }

        return current;
    }

    /// <summary>
    /// Liest das Ergebnis einer einzelnen Aktualisierung; ist es nicht lesbar,
    /// wird das Ergebnis des Gesamtdurchlaufs verwendet.
    /// </summary>
    private static WuItemResult ReadUpdateResult(
        int index,
        Func<WuItemResult> read,
        Func<WuItemResult> fallback)
    {
        try
        {
            return read();
        }
        catch (COMException ex)
        {
            Internals.Log?.Warning(
                ex,
                "The result of update {0} of the Windows Update job could not be read; the job result is used", index + 1);
            return fallback();
        }
    }

    /// <summary>
    /// Räumt die Auftrags-Ressourcen ab; ein Fehler dabei wird nur
    /// protokolliert.
    /// </summary>
    private static void CleanUpJob(Action cleanUp, string kind)
    {
        try
        {
            // Called from finally blocks; errors are only logged so they don't hide the exception
            // that ended the job.
            cleanUp();
        }
        catch (Exception ex) when (ex is COMException or InvalidComObjectException)
        {
            Internals.Log?.Warning(ex, "CleanUp of the Windows Update {0} job failed", kind);
        }
    }

    /// <summary>
    /// Stellt sicher, dass ein Aktualisierungs-Handle auf eine COM-Fassung des
    /// Windows Update Agent zeigt.
    /// </summary>
    private static void ThrowIfNoComObject(WuUpdateHandle update)
    {
        ArgumentNullException.ThrowIfNull(update);
        // Marshal.IsComObject rejects handles whose object is a plain managed object.
        if (update.ComObject is null || !Marshal.IsComObject(update.ComObject))
        {
            throw new ArgumentException("The update handle carries no Windows Update Agent object.", nameof(update));
        }
    }

    private static IUpdate AsUpdate(WuUpdateHandle update)
    => update.ComObject as IUpdate
       ?? throw new ArgumentException("The update handle carries no IUpdate object.", nameof(update));

    private static IUpdate[] AsUpdates(IReadOnlyList<WuUpdateHandle> updates)
    {
        var result = new IUpdate[updates.Count];
        for (var i = 0; i < updates.Count; i++)
        {
            result[i] = AsUpdate(updates[i]);
        }

        return result;
    }

    private void ThrowIfDisposed()
    => ObjectDisposedException.ThrowIf(Volatile.Read(in _disposed) != 0, this);
}
