/*
 * Builds hand-made PreviewState snapshots for the UI preview mode and applies one of them by name
 * to an UpdateManagerView. A static table pairs each scenario name with a builder method, and
 * Apply scans it ordinally and hands the built state to view.ApplyPreview. Every builder except
 * TargetChooseScenario starts from OnLive, which has a selected live target plus one offline
 * target, and then overrides fields with a record `with` expression. The installed list, package
 * queue, Windows Update rows and history runs come from factory methods that build fresh objects
 * on each call, so one scenario never shares a list with another. Only the three OsVersionInfo
 * fields are reused across states.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

using MelsaRa.Shared.UpdateManager.Library;
using MelsaRa.Shared.UpdateManager.Library.History;
using MelsaRa.Shared.UpdateManager.Library.Packages;
using MelsaRa.Shared.UpdateManager.Library.Results;
using MelsaRa.Shared.UpdateManager.Library.Targets;
using MelsaRa.Shared.UpdateManager.Library.WindowsUpdate;

using MelsaRa.UpdateManager.WinApp.Properties;
using MelsaRa.UpdateManager.WinApp.UI.Controls;
using MelsaRa.UpdateManager.WinApp.UI.Models;

namespace MelsaRa.UpdateManager.WinApp.UI.Support
{
    /// <summary>
    /// UI-only fixtures for <c>--preview &lt;scenario&gt;</c>. Most scenarios start from the same
    /// healthy Windows 11 live target, so screenshots are comparable across states.
    /// Nothing here runs in a real session: targets are constructed by hand, and completed
    /// operations are <see cref="BatchResult"/> literals.
    /// </summary>
    public static class PreviewScenarios
    {
        /// <summary>
        /// Update ids shared across fixtures: each is the UpdateId of a WuUpdate row and is reused
        /// as the Item of results and history entries. In FinishSuccessScenario, for example,
        /// DefenderId is both the update row id and the finished item, so the two line up.
        /// </summary>
        private const string DefenderId = "1f0c7a2e-6b0d-4f6e-9d5a-2a1c3b4d5e6f";
        private const string CumulativeWuId = "8c2b9e41-3f6a-4d1b-a0e7-5b9d2c7f1a34";
        private const string RemovalToolId = "4d7e2a90-c1b3-4f58-9e26-0a8b7c6d5e4f";
        private const string DriverId = "a3e1f6c2-7b84-4d09-b2c5-9f0e1d2c3b4a";
        private const string OptionalId = "e6b4c2d1-0f9a-4e83-8c71-6d5a4b3c2e1f";
        private const string HiddenId = "5c9d8e7f-2a1b-4c3d-9e0f-1a2b3c4d5e6f";

        /// <summary>
        /// Servicing package names act as row keys. InstalledUpdates uses them as PackageName, and
        /// CheckedItems, ExpandedItems, RunningItem, SupersededBy and rollback steps refer to those
        /// rows by the same string. InstalledDetailsScenario also compares against SmallPackage to
        /// pick the row to strip.
        /// </summary>
        private const string CumulativePackage = "Package_for_RollupFix~31bf3856ad364e35~amd64~~26100.6584.1.7";
        private const string StackPackage = "Package_for_ServicingStack_6580~31bf3856ad364e35~amd64~~26100.6580.1.0";
        private const string DotNetPackage = "Package_for_DotNetRollup_481~31bf3856ad364e35~amd64~~10.0.9310.1";
        private const string PendingPackage = "Package_for_KB5063666~31bf3856ad364e35~amd64~~26100.5000.1.2";
        private const string OlderCumulativePackage = "Package_for_RollupFix~31bf3856ad364e35~amd64~~26100.4946.1.10";
        private const string SmallPackage = "Package_for_KB5007651~31bf3856ad364e35~amd64~~10.0.1.12";

        /// <summary>
        /// The trailing backslash is required because paths are built by plain concatenation, as in
        /// QueueFolder + StackFile. Without it the folder and file names would run together.
        /// </summary>
        private const string QueueFolder = @"C:\Users\Public\Downloads\Updates\";
        /// <summary>
        /// File names for the install queue. QueueFile picks the file type from the extension, so
        /// only StackFile, ending in ".cab", becomes a Cab entry and the others become Msu.
        /// </summary>
        private const string CumulativeFile = "windows11.0-kb5065426-x64_6a1d8f0c2a3b4e5f.msu";
        private const string StackFile = "ssu-26100.6580-x64.cab";
        private const string DotNetFile = "windows11.0-kb5064401-x64-ndp481_9e2c4b1a.msu";
        private const string PendingFile = "windows11.0-kb5063666-x64_0b9a8c7d.msu";
        private const string OtherWindowsFile = "windows10.0-kb5031356-x64_4e3d2c1b.msu";

        /// <summary>
        /// Scenario table. Its order fixes the order of Names. Apply returns on the first matching
        /// entry, so a duplicated name would hide any later builder with the same name. Each entry
        /// is a method group converted to Func&lt;PreviewState&gt; and is run only when chosen.
        /// </summary>
        private static readonly (string Name, Func<PreviewState> Build)[] Scenarios =
        {
            ("installed-list", InstalledListScenario),
            ("installed-details", InstalledDetailsScenario),
            ("installed-empty", InstalledEmptyScenario),
            ("installed-busy-scan", InstalledBusyScanScenario),
            ("packages-drop", PackagesDropScenario),
            ("packages-queue-checked", PackagesQueueCheckedScenario),
            ("wu-start", WuStartScenario),
            ("wu-start-managed", WuStartManagedScenario),
            ("wu-review-licence", WuReviewLicenceScenario),
            ("wu-liveonly", WuLiveOnlyScenario),
            ("history-runs", HistoryRunsScenario),
            ("history-wu", HistoryWuScenario),
            ("history-other", HistoryOtherScenario),
            ("remove-review", RemoveReviewScenario),
            ("remove-running", RemoveRunningScenario),
            ("install-review-order", InstallReviewOrderScenario),
            ("undo-review", UndoReviewScenario),
            ("finish-success", FinishSuccessScenario),
            ("finish-restart", FinishRestartScenario),
            ("finish-partial", FinishPartialScenario),
            ("finish-stopped", FinishStoppedScenario),
            ("target-choose", TargetChooseScenario),
            ("stale-mount-notice", StaleMountNoticeScenario)
        };

        /// <summary>Every scenario name, in the order of the scenario table.</summary>
        public static IReadOnlyList<string> Names { get; } = Array.AsReadOnly(Scenarios.Select(scenario => scenario.Name).ToArray());

        /// <summary>
        /// Live OS description. OnLive uses this same instance both for the live TargetInfo and for
        /// Environment.LiveOs, so the target row and the environment report one OS.
        /// </summary>
        private static readonly OsVersionInfo LiveOs = new()
        {
            Version = new Version(10, 0, 26100),
            Ubr = 6584,
            ProductName = "Windows 11 Pro",
            DisplayVersion = "24H2",
            EditionId = "Professional",
            Architecture = "amd64",
            Source = OsVersionSource.LiveSystem
        };

        /// <summary>
        /// Offline OS for the D:\ target. It has no ProductName or EditionId and comes from
        /// KernelFileVersion, so it shows a sparser offline entry next to the fully described live
        /// one. Both OnLive and TargetChooseScenario use it.
        /// </summary>
        private static readonly OsVersionInfo OfflineOs = new()
        {
            Version = new Version(10, 0, 19045),
            Ubr = 5011,
            DisplayVersion = "22H2",
            Architecture = "amd64",
            Source = OsVersionSource.KernelFileVersion
        };

        /// <summary>
        /// Second offline OS, used only by TargetChooseScenario for the E:\ entry, so the chooser
        /// lists two offline installations with different builds.
        /// </summary>
        private static readonly OsVersionInfo SecondOfflineOs = new()
        {
            Version = new Version(10, 0, 22631),
            Ubr = 4317,
            DisplayVersion = "23H2",
            Architecture = "amd64",
            Source = OsVersionSource.KernelFileVersion
        };

        /// <summary>Applies a named scenario to <paramref name="view"/>.</summary>
        public static void Apply(UpdateManagerView view, string name)
        {
            // Both checks run before the lookup. A null, empty or whitespace name therefore fails
            // here with the argument check's own exception rather than the unknown-scenario
            // message below.
            ArgumentNullException.ThrowIfNull(view);
            ArgumentException.ThrowIfNullOrWhiteSpace(name);

            foreach ((string Name, Func<PreviewState> Build) scenario in Scenarios)
            {
                // The ordinal comparison is case-sensitive, so "Installed-List" does not match
                // "installed-list" and ends in the exception below.
                if (string.Equals(scenario.Name, name, StringComparison.Ordinal))
                {
                    // The builder runs only for the matching entry, so each Apply call builds a
                    // new state and no other scenario is constructed.
                    view.ApplyPreview(scenario.Build());
                    return;
                }
            }

            // Reached only when no table entry matched. The message echoes the requested name, and
            // the parameter name points at name.
            throw new ArgumentException($"Unknown preview scenario '{name}'.", nameof(name));
        }

        private static PreviewState InstalledListScenario()
        {
            // Keeps the live defaults and the full six-row installed list, with only the current
            // cumulative package ticked.
            PreviewState state = OnLive(UmTask.Installed);

            return state with
            {
                Installed = InstalledList(UpdateTarget.Live, InstalledUpdates()),
                CheckedItems = [CumulativePackage]
            };
        }

        private static PreviewState InstalledDetailsScenario()
        {
            // The small update was enumerated without its details, so its row shows the KB fallback
            // while the detailed rows stay expandable.
            List<InstalledUpdate> updates = InstalledUpdates().Select(update => update.PackageName == SmallPackage ? WithoutDetails(update) : update).ToList();

            // Expands one fully detailed row and the stripped small-package row together, so both
            // the detailed and the fallback expanded forms appear at once.
            return OnLive(UmTask.Installed) with
            {
                Installed = InstalledList(UpdateTarget.Live, updates),
                ExpandedItems = [CumulativePackage, SmallPackage]
            };
        }

        private static PreviewState InstalledEmptyScenario()
        {
            // An empty update list makes InstalledList report DetailsComplete as true, because All
            // over no items is true, and RestartPending as false, because Any over no items is
            // false.
            return OnLive(UmTask.Installed) with
            {
                Installed = InstalledList(UpdateTarget.Live, Array.Empty<InstalledUpdate>())
            };
        }

        private static PreviewState InstalledBusyScanScenario()
        {
            // The first three rows (cumulative, servicing stack, .NET) keep their details. Rows at
            // index 3 to 5 (pending, older cumulative, small) are stripped, so DetailsComplete
            // becomes false. This depends on the fixed order in InstalledUpdates.
            List<InstalledUpdate> updates = InstalledUpdates().Select((update, index) => index < 3 ? update : WithoutDetails(update)).ToList();

            // Scan progress is shown at step 1 of 3 and 15 percent. RunningItem is PendingPackage,
            // which is the first of the stripped rows at index 3.
            return OnLive(UmTask.Installed) with
            {
                Installed = InstalledList(UpdateTarget.Live, updates),
                InstalledDetailsPending = true,
                Busy = new PreviewBusy(BusyKind.Scan, Resources.Installed_Scanning)
                {
                    RunningItem = PendingPackage,
                    CurrentStep = 1,
                    TotalSteps = 3,
                    StepDescription = Resources.Step_ReadingDetails,
                    Percent = 15
                }
            };
        }

        private static PreviewState RemoveReviewScenario()
        {
            // Two packages are ticked, but the filter text is the KB of CumulativePackage only and
            // not the "KB5064401" of DotNetPackage. The review is therefore shown with a filter
            // active that matches just one of the ticked rows.
            return OnLive(UmTask.Installed) with
            {
                Installed = InstalledList(UpdateTarget.Live, InstalledUpdates()),
                CheckedItems = [CumulativePackage, DotNetPackage],
                FilterText = "KB5065426",
                Step = FlowStep.Review
            };
        }

        private static PreviewState RemoveRunningScenario()
        {
            // Progress is step 1 of 2, which matches the two ticked packages. RunningItem is the
            // first of them, and the step text gets its KB through Format with the current
            // culture.
            return OnLive(UmTask.Installed) with
            {
                Installed = InstalledList(UpdateTarget.Live, InstalledUpdates()),
                CheckedItems = [CumulativePackage, DotNetPackage],
                Step = FlowStep.Review,
                Busy = new PreviewBusy(BusyKind.Remove, Resources.State_Running)
                {
                    RunningItem = CumulativePackage,
                    CurrentStep = 1,
                    TotalSteps = 2,
                    StepDescription = Format(Resources.Step_Removing, "KB5065426"),
                    Percent = 35
                }
            };
        }

        private static PreviewState InstallReviewOrderScenario()
        {
            // Review step for the five-file queue from CheckedQueue, without any result.
            // FinishPartialScenario and PackagesQueueCheckedScenario reuse the same queue.
            return OnLive(UmTask.Packages) with
            {
                Queue = CheckedQueue(),
                Step = FlowStep.Review
            };
        }

        private static PreviewState FinishPartialScenario()
        {
            // The result lists the servicing stack file first, then the cumulative file, then
            // .NET, which is not the queue order. Only the cumulative item failed, its message
            // comes from the Dism_Failed resource with the code text filled in, and the batch
            // needs no reboot.
            return OnLive(UmTask.Packages) with
            {
                Queue = CheckedQueue(),
                Step = FlowStep.Finish,
                Outcome = Batch(OperationType.Install, UpdateTarget.Live, rebootRequired: false, new[]
                {
                    new OperationItemResult { Item = QueueFolder + StackFile, Title = StackFile, Outcome = ItemOutcome.Succeeded },
                    new OperationItemResult
                    {
                        Item = QueueFolder + CumulativeFile,
                        Title = CumulativeFile,
                        KbArticleId = "KB5065426",
                        Outcome = ItemOutcome.Failed,
                        ErrorCode = -2146498270, // 0x800F0922
                        MessageKey = "Dism_Failed",
                        Message = Format(Resources.Dism_Failed, "0x800F0922")
                    },
                    new OperationItemResult { Item = QueueFolder + DotNetFile, Title = DotNetFile, KbArticleId = "KB5064401", Outcome = ItemOutcome.Succeeded }
                })
            };
        }

        private static PreviewState FinishRestartScenario()
        {
            // A single-item removal where both the batch flag and the item flag ask for a reboot
            // and the item outcome is RebootRequired. The restart form of the finish page is
            // driven by all three.
            return OnLive(UmTask.Installed) with
            {
                Installed = InstalledList(UpdateTarget.Live, InstalledUpdates()),
                CheckedItems = [CumulativePackage],
                Step = FlowStep.Finish,
                Outcome = Batch(OperationType.Remove, UpdateTarget.Live, rebootRequired: true, new[]
                {
                    new OperationItemResult { Item = CumulativePackage, KbArticleId = "KB5065426", Outcome = ItemOutcome.RebootRequired, RebootRequired = true }
                })
            };
        }

        private static PreviewState FinishStoppedScenario()
        {
            // A removal stopped by the operator: the first item succeeded and the second carries
            // Cancelled with the skipped-after-cancel message. Batch receives stoppedEarly and
            // cancelled both set to true.
            return OnLive(UmTask.Installed) with
            {
                Installed = InstalledList(UpdateTarget.Live, InstalledUpdates()),
                CheckedItems = [DotNetPackage, SmallPackage],
                Step = FlowStep.Finish,
                Outcome = Batch(OperationType.Remove, UpdateTarget.Live, rebootRequired: false, new[]
                {
                    new OperationItemResult { Item = DotNetPackage, KbArticleId = "KB5064401", Outcome = ItemOutcome.Succeeded },
                    new OperationItemResult { Item = SmallPackage, KbArticleId = "KB5007651", Outcome = ItemOutcome.Cancelled, MessageKey = "Operation_Skipped_AfterCancel", Message = Resources.Operation_Skipped_AfterCancel }
                }, stoppedEarly: true, cancelled: true)
            };
        }

        private static PreviewState StaleMountNoticeScenario()
        {
            // Adds one orphaned mount next to the normal installed list. The mount is marked as
            // owned by the engine and in the NeedsRemount state, which is the condition this
            // notice is built around.
            return OnLive(UmTask.Installed) with
            {
                Installed = InstalledList(UpdateTarget.Live, InstalledUpdates()),
                Orphans =
                [
                    new MountedImageTarget(@"C:\ProgramData\MelsaRa\GalteVia\Mount\3f2a9c1b04de")
                    {
                        // The image path and index say which image was mounted at the folder named
                        // in the constructor. The folder name is used exactly as written.
                        ImageFilePath = @"D:\Images\install.wim",
                        ImageIndex = 6,
                        IsOwnedByEngine = true,
                        State = MountState.NeedsRemount
                    }
                ]
            };
        }

        private static PreviewState TargetChooseScenario()
        {
            // Built without OnLive, so it has no LiveOs, no LiveRestart and no WuStatus, and
            // Windows Update is reported unavailable. Target is null and the list holds two
            // offline entries, so no target starts out selected.
            return new PreviewState
            {
                Environment = new EngineEnvironment
                {
                    IsElevated = true,
                    IsWindowsPE = true,
                    // WinPE runs from its RAM disk at X:.
                    DataDirectory = @"X:\ProgramData\MelsaRa\GalteVia",
                    IsDataDirectoryTrusted = true,
                    HistoryIsVolatile = true,
                    WindowsUpdateAvailable = false
                },
                // Under WinPE there is no live target, only the offline installations.
                Targets = new[] { OfflineItem(@"D:\", OfflineOs), OfflineItem(@"E:\", SecondOfflineOs) },
                Target = null,
                Task = UmTask.Installed
            };
        }

        private static PreviewState PackagesDropScenario()
        {
            // Plain live state on the Packages task. Queue is left unset, so the page starts with
            // whatever default PreviewState gives it.
            return OnLive(UmTask.Packages);
        }

        private static PreviewState PackagesQueueCheckedScenario()
        {
            // Same five files as the review and finish scenarios, but still on the default step,
            // so the queue shows with its applicability marks before any review.
            return OnLive(UmTask.Packages) with { Queue = CheckedQueue() };
        }

        private static PreviewState WuStartScenario()
        {
            // Only the time of the last search is added. There are no WuUpdates, so the page shows
            // the start state after an earlier search.
            return OnLive(UmTask.WindowsUpdate) with { LastWuSearchUtc = At(2026, 10, 6, 8, 15) };
        }

        private static PreviewState WuStartManagedScenario()
        {
            // Copies the default status with `with`, which leaves the AvailableWu instance other
            // scenarios get untouched. It also turns on the stale mark and the hidden-update and
            // driver options, so every start-page switch is shown on together.
            return OnLive(UmTask.WindowsUpdate) with
            {
                WuStatus = AvailableWu() with
                {
                    UsesManagedServer = true,
                    ManagedServerUrl = "https://wsus.contoso.local:8531"
                },
                LastWuSearchUtc = At(2026, 10, 6, 8, 15),
                WuStale = true,
                ShowHiddenUpdates = true,
                IncludeDriverUpdates = true
            };
        }

        /// <summary>
        /// A review with the mandatory Defender signature, a Critical security update, a Removal Tool
        /// whose licence still awaits acceptance, a driver, a browse-only optional update, and the
        /// hidden driver shown because the operator asked for it.
        /// </summary>
        private static PreviewState WuReviewLicenceScenario()
        {
            // Six updates in a fixed order, plus a status that reports a pending restart.
            // ShowHiddenUpdates is set so that HiddenUpdate's row is part of the list.
            return OnLive(UmTask.WindowsUpdate) with
            {
                WuStatus = AvailableWu() with { RestartRequired = true },
                LastWuSearchUtc = At(2026, 10, 6, 8, 15),
                ShowHiddenUpdates = true,
                WuUpdates = new[]
                {
                    DefenderUpdate(),
                    CumulativeWuUpdate(),
                    RemovalToolUpdate(licenceAccepted: false),
                    DriverUpdate(),
                    OptionalUpdate(),
                    HiddenUpdate()
                },
                Step = FlowStep.Review
            };
        }

        private static PreviewState WuLiveOnlyScenario()
        {
            // Starts from the live state and then selects Targets[1], the offline D:\ entry from
            // OnLive, while the Windows Update task stays open. The index relies on OnLive listing
            // live first and offline second.
            PreviewState state = OnLive(UmTask.WindowsUpdate);

            return state with { Target = state.Targets[1] };
        }

        /// <summary>
        /// Completion after a successful Windows Update run on the live system.
        /// </summary>
        private static PreviewState FinishSuccessScenario()
        {
            // Each result Item equals the UpdateId of the matching row in WuUpdates, DefenderId
            // and RemovalToolId, and both succeed with no reboot. The removal tool row uses the
            // accepted-licence form, so it has no LicenseText.
            return OnLive(UmTask.WindowsUpdate) with
            {
                LastWuSearchUtc = At(2026, 10, 6, 8, 15),
                WuUpdates = new[] { DefenderUpdate(), RemovalToolUpdate(licenceAccepted: true) },
                Step = FlowStep.Finish,
                Outcome = Batch(OperationType.WindowsUpdateInstall, UpdateTarget.Live, rebootRequired: false, new[]
                {
                    new OperationItemResult { Item = DefenderId, KbArticleId = "KB2267602", Outcome = ItemOutcome.Succeeded },
                    new OperationItemResult { Item = RemovalToolId, KbArticleId = "KB890830", Outcome = ItemOutcome.Succeeded }
                })
            };
        }

        private static WuStatus AvailableWu()
        {
            // Returns a new instance on each call, so scenarios that change it with `with` get
            // their own copy.
            return new WuStatus { IsAvailable = true, AgentVersion = "1310.2506.10022.0" };
        }

        private static WuUpdate DefenderUpdate()
        {
            // Mandatory signature row that never needs a restart. Its download size of 157_286_400
            // bytes is exactly 150 × 1_048_576, i.e. 150 MiB.
            return new WuUpdate
            {
                UpdateId = DefenderId,
                Title = "Security Intelligence Update for Microsoft Defender Antivirus - KB2267602 (Version 1.437.120.0)",
                KbArticleIds = ["KB2267602"],
                Classification = "Definition Updates",
                MaxDownloadSize = 157_286_400,
                IsMandatory = true,
                LicenseAccepted = true,
                RestartBehavior = RestartBehavior.Never
            };
        }

        private static WuUpdate CumulativeWuUpdate()
        {
            // Critical security row that needs a restart. Its 851_443_712-byte size is the same
            // number CheckedQueue gives the cumulative .msu file.
            return new WuUpdate
            {
                UpdateId = CumulativeWuId,
                Title = "2026-10 Cumulative Update for Windows 11 Version 24H2 for x64-based Systems (KB5066835)",
                KbArticleIds = ["KB5066835"],
                Classification = "Security Updates",
                MsrcSeverity = "Critical",
                MaxDownloadSize = 851_443_712,
                LicenseAccepted = true,
                RestartBehavior = RestartBehavior.Required
            };
        }

        private static WuUpdate RemovalToolUpdate(bool licenceAccepted)
        {
            // LicenceAccepted decides two fields together. With false the row gets sample licence
            // text to accept; with true LicenseText is null. The review scenario passes false and
            // the finish scenario passes true.
            return new WuUpdate
            {
                UpdateId = RemovalToolId,
                Title = "Windows Malicious Software Removal Tool x64 - v5.135 (KB890830)",
                KbArticleIds = ["KB890830"],
                Classification = "Update Rollups",
                MaxDownloadSize = 82_837_504,
                LicenseAccepted = licenceAccepted,
                LicenseText = licenceAccepted ? null : "License terms of this update (sample text of the preview).\n\nBy installing the update you agree to these terms.",
                RestartBehavior = RestartBehavior.Never
            };
        }

        private static WuUpdate DriverUpdate()
        {
            // Driver row: it sets Type to Driver and has no KbArticleIds, unlike the other rows
            // that have a KB.
            return new WuUpdate
            {
                UpdateId = DriverId,
                Title = "Intel Corporation - System - 10.1.19.4",
                Type = WuUpdateType.Driver,
                Classification = "Drivers",
                MaxDownloadSize = 1_572_864,
                LicenseAccepted = true
            };
        }

        private static WuUpdate OptionalUpdate()
        {
            // BrowseOnly is set, so this row stands for an optional update rather than one offered
            // by default.
            return new WuUpdate
            {
                UpdateId = OptionalId,
                Title = "2026-09 Cumulative Update Preview for .NET Framework 3.5 and 4.8.1 for Windows 11, version 24H2 for x64 (KB5066131)",
                KbArticleIds = ["KB5066131"],
                Classification = "Updates",
                MaxDownloadSize = 70_254_592,
                BrowseOnly = true,
                LicenseAccepted = true
            };
        }

        private static WuUpdate HiddenUpdate()
        {
            // The only row with IsHidden set. It appears in WuReviewLicenceScenario together with
            // ShowHiddenUpdates = true.
            return new WuUpdate
            {
                UpdateId = HiddenId,
                Title = "Realtek Semiconductor Corp. - Extension - 6.0.9600.1",
                Type = WuUpdateType.Driver,
                Classification = "Drivers",
                MaxDownloadSize = 524_288,
                IsHidden = true,
                LicenseAccepted = true
            };
        }

        private static PreviewState HistoryRunsScenario()
        {
            (HistoryView history, IReadOnlyList<string> messages) = RunHistory();

            // Uses both parts of RunHistory. The messages array runs parallel to history.Entries
            // and must keep the same length and order.
            return OnLive(UmTask.History) with { History = history, HistoryMessages = messages };
        }

        private static PreviewState HistoryOtherScenario()
        {
            (HistoryView history, IReadOnlyList<string> messages) = RunHistory();

            // Shows the live run history together with one other target summary. EntryCount is
            // taken from the live history, so it is 5 here.
            return OnLive(UmTask.History) with
            {
                History = history,
                HistoryMessages = messages,
                HistoryTargets =
                [
                    new HistoryTargetSummary
                    {
                        // This key must equal HistoryOtherKey below, because the summary and the
                        // selection refer to the same target only through this string.
                        Key = "windows-6b1f0c2e-8d4a-4f7b-9c3e-2a5d7e9f1b03",
                        Kind = UpdateTargetKind.OfflineWindows,
                        DisplayPath = @"D:\",
                        EntryCount = history.Entries.Count,
                        LastEntryUtc = At(2026, 10, 1, 14, 20)
                    }
                ],
                HistoryOtherKey = "windows-6b1f0c2e-8d4a-4f7b-9c3e-2a5d7e9f1b03"
            };
        }

        private static PreviewState HistoryWuScenario()
        {
            // Installed is set as well, next to the four WuHistory entries listed newest first.
            // The first entry is a failure with an HResult and error text, and the last one
            // records an uninstallation instead of an installation.
            return OnLive(UmTask.History) with
            {
                Installed = InstalledList(UpdateTarget.Live, InstalledUpdates()),
                WuHistory = new[]
                {
                    new WuHistoryEntry
                    {
                        // Only this entry sets HResult and ErrorText. The three successful entries
                        // leave both unset.
                        DateUtc = At(2026, 10, 2, 3, 14),
                        Operation = WuHistoryOperation.Installation,
                        Result = WuResultCode.Failed,
                        HResult = -2145107924, // 0x8024402C, the agent could not reach the update service
                        Title = "2026-10 Cumulative Update for Windows 11 Version 24H2 for x64-based Systems (KB5066835)",
                        KbArticleId = "KB5066835",
                        UpdateId = CumulativeWuId,
                        ErrorText = Resources.Wu_NoConnection,
                        Server = WuServer.WindowsUpdate
                    },
                    new WuHistoryEntry
                    {
                        DateUtc = At(2026, 9, 10, 9, 12),
                        Operation = WuHistoryOperation.Installation,
                        Result = WuResultCode.Succeeded,
                        Title = "2026-09 Cumulative Update for Windows 11 Version 24H2 for x64-based Systems (KB5065426)",
                        KbArticleId = "KB5065426",
                        Server = WuServer.WindowsUpdate
                    },
                    new WuHistoryEntry
                    {
                        DateUtc = At(2026, 9, 10, 9, 2),
                        Operation = WuHistoryOperation.Installation,
                        Result = WuResultCode.Succeeded,
                        Title = "Windows Malicious Software Removal Tool x64 - v5.134 (KB890830)",
                        KbArticleId = "KB890830",
                        Server = WuServer.WindowsUpdate
                    },
                    new WuHistoryEntry
                    {
                        DateUtc = At(2026, 8, 29, 7, 45),
                        Operation = WuHistoryOperation.Uninstallation,
                        Result = WuResultCode.Succeeded,
                        Title = "2026-08 Cumulative Update Preview for Windows 11 Version 24H2 for x64-based Systems (KB5064081)",
                        KbArticleId = "KB5064081",
                        Server = WuServer.WindowsUpdate
                    }
                }
            };
        }

        /// <summary>
        /// The review of an Undo for a three-package install: one package can be removed, one is
        /// permanent and one has changed since.
        /// </summary>
        private static PreviewState UndoReviewScenario()
        {
            // Start time of the undone batch. The later entries are offset from it by 9 and 11
            // minutes, so they sort in install order.
            DateTimeOffset run = At(2026, 9, 10, 9, 0);
            // All three entries share one batch id. The first has outcome RebootRequired, so Entry
            // also sets its RebootRequired flag.
            OperationHistoryEntry[] entries = new[]
            {
                Entry("c41f7a2e9b0d4e6f", run, OperationType.Install, QueueFolder + CumulativeFile, "2026-09 Cumulative Update for Windows 11 Version 24H2 for x64-based Systems (KB5065426)", "KB5065426", ItemOutcome.RebootRequired, "WinApp", @"CONTOSO\Administrator"),
                Entry("c41f7a2e9b0d4e6f", run.AddMinutes(9), OperationType.Install, QueueFolder + StackFile, "Servicing Stack Update 26100.6580", null, ItemOutcome.Succeeded, "WinApp", @"CONTOSO\Administrator"),
                Entry("c41f7a2e9b0d4e6f", run.AddMinutes(11), OperationType.Install, QueueFolder + PendingFile, "Update for Windows 11 Version 24H2 (KB5063666)", "KB5063666", ItemOutcome.Succeeded, "WinApp", @"CONTOSO\Administrator")
            };
            // A single batch summary covering the three entries above, marked CanRollBack so the
            // Undo review has a batch to start from.
            HistoryView history = new()
            {
                Entries = entries,
                Batches = new[]
                {
                    new BatchSummary
                    {
                        // BatchId has to match the entries' BatchId and plan.BatchId, or the
                        // summary, entries and plan would not belong together.
                        BatchId = "c41f7a2e9b0d4e6f", Operation = OperationType.Install, StartedUtc = run,
                        ItemCount = 3, SucceededCount = 3, CanRollBack = true,
                        Host = "WinApp", Operator = @"CONTOSO\Administrator"
                    }
                },
                Status = HistoryReadStatus.Ok
            };
            // The plan splits the three installed items. Steps holds the only removable package,
            // and NotReversible holds the other two with a reason key and text. Title and
            // OriginalItem are read from entries by index, so reordering entries would attach the
            // wrong titles.
            RollbackPlan plan = new()
            {
                BatchId = "c41f7a2e9b0d4e6f",
                Target = UpdateTarget.Live,
                OriginalOperation = OperationType.Install,
                Steps = new[]
                {
                    new RollbackStep { Action = RollbackAction.RemovePackage, Item = CumulativePackage, Title = entries[0].Title, KbArticleId = "KB5065426", OriginalItem = entries[0].Item }
                },
                NotReversible = new[]
                {
                    new RollbackStep { Action = RollbackAction.RemovePackage, Item = StackPackage, Title = entries[1].Title, ReasonKey = "Rollback_Permanent", Reason = Resources.Rollback_Permanent, OriginalItem = entries[1].Item },
                    new RollbackStep { Action = RollbackAction.RemovePackage, Item = PendingPackage, Title = entries[2].Title, KbArticleId = "KB5063666", ReasonKey = "Rollback_Changed", Reason = Resources.Rollback_Changed, OriginalItem = entries[2].Item }
                }
            };

            // HistoryMessages is a three-element array of nulls, one slot per history entry with
            // no message, matching the length of entries.
            return OnLive(UmTask.History) with
            {
                History = history,
                HistoryMessages = new string[3],
                Plan = plan,
                Step = FlowStep.Review
            };
        }

        private static (HistoryView History, IReadOnlyList<string> Messages) RunHistory()
        {
            // Four run times. Entries and batch summaries reuse them, so each summary's StartedUtc
            // equals its first entry's time, and RolledBackUtc equals the Undo run's time.
            DateTimeOffset updateRun = At(2026, 10, 1, 14, 20);
            DateTimeOffset servicingRun = At(2026, 9, 25, 11, 5);
            DateTimeOffset rollbackRun = At(2026, 9, 21, 16, 40);
            DateTimeOffset originalRun = At(2026, 9, 20, 18, 2);

            // Built with `with` to add an error code and message key that Entry does not set. It
            // is kept in its own variable because the messages array below finds it by reference.
            OperationHistoryEntry permanent = Entry(
                "9e3b5d7f1a2c4e60", updateRun.AddMinutes(6), OperationType.Remove, StackPackage,
                "Servicing Stack Update 26100.6580", null, ItemOutcome.NotRemovable, "WinApp", @"CONTOSO\Administrator") with
            {
                ErrorCode = -2146498523, // 0x800F0825, CBS_E_CANNOT_UNINSTALL: refused as permanent
                MessageKey = "Remove_Permanent"
            };

            // Five entries across four batches; the first two share batch 9e3b5d7f1a2c4e60. The
            // Undo entry points back through RollbackOfBatchId to the last entry's batch, which
            // has another host and operator.
            OperationHistoryEntry[] entries =
            {
                Entry("9e3b5d7f1a2c4e60", updateRun, OperationType.Remove, CumulativePackage, "2026-09 Cumulative Update for Windows 11 Version 24H2 for x64-based Systems (KB5065426)", "KB5065426", ItemOutcome.RebootRequired, "WinApp", @"CONTOSO\Administrator"),
                permanent,
                Entry("7a1c3e5f9b0d2f48", servicingRun, OperationType.UpdateDriver, DriverId, "Intel Corporation - System - 10.1.19.4", null, ItemOutcome.Succeeded, "WinApp", @"CONTOSO\Administrator"),

                // The Undo run: it rolls back the original install below.
                Entry("5f8d0b2e4c6a1937", rollbackRun, OperationType.Rollback, "Package_for_KB5062553~31bf3856ad364e35~amd64~~26100.4652.1.3", "Update for Windows 11 Version 24H2 (KB5062553)", "KB5062553", ItemOutcome.Succeeded, "WinApp", @"CONTOSO\Administrator") with { RollbackOfBatchId = "3c6e9a1d5b7f0e24" },

                // The original install that the Undo run above rolled back.
                Entry("3c6e9a1d5b7f0e24", originalRun, OperationType.Install, @"C:\Updates\windows11.0-kb5062553-x64_2f1e0d9c8b7a.msu", "windows11.0-kb5062553-x64_2f1e0d9c8b7a.msu", "KB5062553", ItemOutcome.Succeeded, "Cmd", @"NT AUTHORITY\SYSTEM")
            };
            // One summary per batch id. ItemCount equals the number of entries with that id, for
            // example 2 for 9e3b5d7f1a2c4e60. The rollback pair links both ways: RollbackOfBatchId
            // on the Undo batch and IsRolledBack with RolledBackUtc on the original.
            HistoryView view = new()
            {
                Entries = entries,
                Batches = new[]
                {
                    new BatchSummary
                    {
                        // SucceededCount is 1 of 2 because the servicing stack entry ended as
                        // NotRemovable.
                        BatchId = "9e3b5d7f1a2c4e60", Operation = OperationType.Remove, StartedUtc = updateRun,
                        ItemCount = 2, SucceededCount = 1, CanRollBack = true,
                        Host = "WinApp", Operator = @"CONTOSO\Administrator"
                    },
                    new BatchSummary
                    {
                        BatchId = "7a1c3e5f9b0d2f48", Operation = OperationType.UpdateDriver, StartedUtc = servicingRun,
                        ItemCount = 1, SucceededCount = 1, CanRollBack = true,
                        Host = "WinApp", Operator = @"CONTOSO\Administrator"
                    },
                    new BatchSummary
                    {
                        BatchId = "5f8d0b2e4c6a1937", Operation = OperationType.Rollback, StartedUtc = rollbackRun,
                        ItemCount = 1, SucceededCount = 1, RollbackOfBatchId = "3c6e9a1d5b7f0e24",
                        Host = "WinApp", Operator = @"CONTOSO\Administrator"
                    },
                    new BatchSummary
                    {
                        BatchId = "3c6e9a1d5b7f0e24", Operation = OperationType.Install, StartedUtc = originalRun,
                        ItemCount = 1, SucceededCount = 1, IsRolledBack = true, RolledBackUtc = rollbackRun,
                        Host = "Cmd", Operator = @"NT AUTHORITY\SYSTEM"
                    }
                },
                Status = HistoryReadStatus.Ok
            };
            // Builds a message array parallel to entries: index 1, the permanent entry, gets the
            // Remove_Permanent text and the other four get null. ReferenceEquals works only
            // because the array holds that same instance.
            string[] messages = entries.Select(entry => ReferenceEquals(entry, permanent) ? Resources.Remove_Permanent : null).ToArray();

            return (view, messages);
        }

        private static OperationHistoryEntry Entry(string batchId, DateTimeOffset timestampUtc, OperationType operation, string item, string title, string? kb, ItemOutcome outcome, string host, string userName)
        {
            // All entries are recorded against the live target on C:\ with one fixed product
            // version. RebootRequired is derived from the outcome, so only RebootRequired entries
            // carry the flag.
            return new OperationHistoryEntry
            {
                EntryId = DeterministicGuid(batchId + "|" + item),
                BatchId = batchId,
                TimestampUtc = timestampUtc,
                Operation = operation,
                Outcome = outcome,
                TargetKey = UpdateTarget.Live.Key,
                TargetKind = UpdateTargetKind.Live,
                TargetDisplayPath = @"C:\",
                Operator = userName,
                Host = host,
                ProductVersion = "2.0.1000.1",
                Item = item,
                Title = title,
                KbArticleId = kb,
                RebootRequired = outcome == ItemOutcome.RebootRequired
            };
        }

        /// <summary>A healthy Windows 11 24H2 live target, selected, ready to act.</summary>
        private static PreviewState OnLive(UmTask task)
        {
            // The live row is built with isSessionMount false and is available. Targets lists it
            // first and D:\ second, and WuLiveOnlyScenario relies on that order when it takes
            // index 1.
            TargetItem live = new(new TargetInfo { Target = UpdateTarget.Live, IsAvailable = true, Os = LiveOs }, isSessionMount: false);

            return new PreviewState
            {
                Environment = new EngineEnvironment
                {
                    IsElevated = true,
                    LiveOs = LiveOs,
                    DataDirectory = @"C:\ProgramData\MelsaRa\GalteVia",
                    IsDataDirectoryTrusted = true,
                    WindowsUpdateAvailable = true
                },
                Targets = new[] { live, OfflineItem(@"D:\", OfflineOs) },
                Target = live,
                LiveRestart = new LiveRestartState(),
                WuStatus = AvailableWu(),
                Task = task
            };
        }

        private static TargetItem OfflineItem(string root, OsVersionInfo os)
        {
            // Wraps an OfflineWindowsTarget for the given root as an available entry that is not a
            // session mount.
            return new TargetItem(new TargetInfo { Target = new OfflineWindowsTarget(root), IsAvailable = true, Os = os }, isSessionMount: false);
        }

        private static InstalledUpdateList InstalledList(UpdateTarget target, IReadOnlyList<InstalledUpdate> updates)
        {
            // TotalPackageCount is a fixed 1384 whatever the list holds. DetailsComplete and
            // RestartPending are derived from the rows, so stripping details through
            // WithoutDetails flips DetailsComplete to false.
            return new InstalledUpdateList
            {
                Target = target,
                Updates = updates,
                TotalPackageCount = 1384,
                DetailsComplete = updates.All(update => update.HasDetails),
                RestartPending = updates.Any(update => update.IsPending),
                RetrievedUtc = At(2026, 10, 6, 8, 10)
            };
        }

        private static List<InstalledUpdate> InstalledUpdates()
        {
            // Six rows, returned as a new list on each call. The order matters to
            // InstalledBusyScanScenario's index check. The rows cover installed, uninstall-pending
            // and superseded states, with removal hints on two of them.
            return
            [
                new InstalledUpdate
                {
                    // The superseded 2026-08 row names this package in SupersededBy, so the two
                    // rows are linked by this string.
                    PackageName = CumulativePackage,
                    KbArticleId = "KB5065426",
                    DisplayName = "2026-09 Cumulative Update for Windows 11 Version 24H2 for x64-based Systems (KB5065426)",
                    Description = "Fix for KB5065426",
                    Kind = UpdateKind.CumulativeUpdate,
                    ReleaseType = PackageReleaseType.SecurityUpdate,
                    State = PackageState.Installed,
                    InstalledUtc = At(2026, 9, 10, 9, 12),
                    Restart = RestartBehavior.Required,
                    ProductVersion = "10.0.26100.6584",
                    InstallClient = "UpdateAgentLCU",
                    HasDetails = true
                },
                new InstalledUpdate
                {
                    PackageName = StackPackage,
                    DisplayName = "Servicing Stack Update 26100.6580",
                    Description = "Servicing stack update for Windows 11 Version 24H2",
                    Kind = UpdateKind.ServicingStack,
                    ReleaseType = PackageReleaseType.Update,
                    State = PackageState.Installed,
                    InstalledUtc = At(2026, 9, 10, 9, 5),
                    Restart = RestartBehavior.Never,
                    Removal = RemovalHint.Removable,
                    ProductVersion = "10.0.26100.6580",
                    InstallClient = "UpdateAgentLCU",
                    HasDetails = true
                },
                new InstalledUpdate
                {
                    PackageName = DotNetPackage,
                    KbArticleId = "KB5064401",
                    DisplayName = "Cumulative Update for .NET Framework 3.5 and 4.8.1 for Windows 11, version 24H2 for x64 (KB5064401)",
                    Description = "Fix for KB5064401",
                    Kind = UpdateKind.DotNetFramework,
                    ReleaseType = PackageReleaseType.Update,
                    State = PackageState.Installed,
                    InstalledUtc = At(2026, 8, 28, 18, 40),
                    Restart = RestartBehavior.Possible,
                    ProductVersion = "4.8.9310.1",
                    InstallClient = "WindowsUpdateAgent",
                    HasDetails = true
                },
                new InstalledUpdate
                {
                    PackageName = PendingPackage,
                    KbArticleId = "KB5063666",
                    DisplayName = "Update for Windows 11 Version 24H2 (KB5063666)",
                    Description = "Fix for KB5063666",
                    Kind = UpdateKind.Update,
                    ReleaseType = PackageReleaseType.Update,
                    State = PackageState.UninstallPending,
                    InstalledUtc = At(2026, 8, 27, 8, 30),
                    Restart = RestartBehavior.Required,
                    Removal = RemovalHint.ProbablyPermanent,
                    InstallClient = "DISM Package Manager Provider",
                    HasDetails = true
                },
                new InstalledUpdate
                {
                    PackageName = OlderCumulativePackage,
                    KbArticleId = "KB5063878",
                    DisplayName = "2026-08 Cumulative Update for Windows 11 Version 24H2 for x64-based Systems (KB5063878)",
                    Description = "Fix for KB5063878",
                    Kind = UpdateKind.CumulativeUpdate,
                    ReleaseType = PackageReleaseType.SecurityUpdate,
                    State = PackageState.Superseded,
                    InstalledUtc = At(2026, 8, 13, 7, 50),
                    Restart = RestartBehavior.Required,
                    SupersededBy = CumulativePackage,
                    InstallClient = "UpdateAgentLCU",
                    HasDetails = true
                },
                new InstalledUpdate
                {
                    PackageName = SmallPackage,
                    KbArticleId = "KB5007651",
                    DisplayName = "Update for Windows 11 Version 24H2 for x64-based Systems (KB5007651)",
                    Description = "Fix for KB5007651",
                    Kind = UpdateKind.Update,
                    ReleaseType = PackageReleaseType.Update,
                    State = PackageState.Installed,
                    InstalledUtc = At(2026, 6, 12, 10, 15),
                    Restart = RestartBehavior.Never,
                    InstallClient = "WindowsUpdateAgent",
                    HasDetails = true
                }
            ];
        }

        private static InstalledUpdate WithoutDetails(InstalledUpdate update)
        {
            // Clears the text fields and sets HasDetails to false. The KB is re-read from the
            // package name through KbArticle.FindAll, taking the first match or null, so a
            // stripped row keeps a KB only when the name contains one.
            return update with { DisplayName = null, Description = null, ProductVersion = null, InstallClient = null, KbArticleId = KbArticle.FindAll(update.PackageName).FirstOrDefault(), HasDetails = false };
        }

        private static List<PreviewQueueFile> CheckedQueue()
        {
            // Five queue files with a mix of applicability. Only the two that cannot be installed
            // carry a message, taken from resources.
            return
            [
                QueueFile(CumulativeFile, 851_443_712, Applicability.Applicable, UpdateKind.CumulativeUpdate, "KB5065426", RestartBehavior.Required, null),
                QueueFile(StackFile, 18_874_368, Applicability.Applicable, UpdateKind.ServicingStack, null, RestartBehavior.Never, null),
                QueueFile(DotNetFile, 72_351_744, Applicability.AlreadyInstalled, UpdateKind.DotNetFramework, "KB5064401", RestartBehavior.Possible, null),
                QueueFile(PendingFile, 36_700_160, Applicability.AlreadyInstalled, UpdateKind.Update, "KB5063666", RestartBehavior.Required, Resources.Install_AlreadyInstalled),
                QueueFile(OtherWindowsFile, 681_574_400, Applicability.NotApplicable, UpdateKind.CumulativeUpdate, "KB5031356", RestartBehavior.Required, Resources.Install_NotApplicable)
            ];
        }

        private static PreviewQueueFile QueueFile(string fileName, long size, Applicability applicability, UpdateKind kind, string? kb, RestartBehavior restart, string? message)
        {
            // The same path goes into the queue entry and into PackageFileInfo.FilePath, so both
            // refer to one file.
            string path = QueueFolder + fileName;

            // The extension check ignores case, and anything not ending in ".cab" becomes Msu. For
            // example "ssu-26100.6580-x64.cab" gives Cab, and every other shown file gives Msu.
            // size fills both the queue entry and SizeBytes.
            return new PreviewQueueFile(path, size, new PackageFileInfo
            {
                FilePath = path,
                FileType = fileName.EndsWith(".cab", StringComparison.OrdinalIgnoreCase) ? PackageFileType.Cab : PackageFileType.Msu,
                Applicability = applicability,
                KbArticleId = kb,
                Kind = kind,
                Restart = restart,
                SizeBytes = size,
                Message = message
            });
        }

        /// <summary>A completed batch. <paramref name="stoppedEarly"/> and <paramref name="cancelled"/> model a run the operator stopped.</summary>
        private static BatchResult Batch(OperationType operation, UpdateTarget target, bool rebootRequired, IReadOnlyList<OperationItemResult> items, bool stoppedEarly = false, bool cancelled = false)
        {
            // The batch id is "preview-" plus the lower-cased enum name, e.g. WindowsUpdateInstall
            // gives "preview-windowsupdateinstall". Every result reports a fixed four-minute
            // duration, no image change and recorded history. The last two arguments are passed as
            // null.
            return BatchResult.Completed(
                batchId: "preview-" + operation.ToString().ToLowerInvariant(),
                operation,
                target,
                items,
                rebootRequired,
                imageModified: false,
                historyRecorded: true,
                stoppedEarly,
                cancelled,
                TimeSpan.FromMinutes(4),
                null,
                null);
        }

        private static DateTimeOffset At(int year, int month, int day, int hour, int minute)
        {
            // Builds a DateTimeOffset from the given wall-clock time with DateTimeKind.Local, so
            // the offset is the machine's local offset at that moment and the displayed clock time
            // stays as written.
            return new DateTimeOffset(new DateTime(year, month, day, hour, minute, 0, DateTimeKind.Local));
        }

        private static Guid DeterministicGuid(string text)
        {
            // Takes the first 16 bytes of the SHA-256 hash of the UTF-8 text as the Guid bytes.
            // The same text gives the same Guid on every run, and different batch/item pairs give
            // different ids.
            return new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(text)).AsSpan(0, 16));
        }

        private static string Format(string format, params object[] args)
        {
            // Formats with the current culture so that resource format strings fill in the same
            // way the rest of the UI would.
            return string.Format(CultureInfo.CurrentCulture, format, args);
        }
    }
}
