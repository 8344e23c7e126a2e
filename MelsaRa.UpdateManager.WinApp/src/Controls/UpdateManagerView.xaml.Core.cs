/*
 * Handles target inspection, image mounting and unmounting, commits, adopting or releasing
 * orphaned mounts, and the Windows Update start card and search for the update manager view. Each
 * long operation goes through StartWorker with a busy kind, a status text, a work delegate that
 * stores its result in the WorkerContext, and a completion delegate that casts that result back.
 * The completion delegate then either shows the error through ShowError or updates _targets,
 * _orphans and _modifiedMounts. When the selected target changes, the data reload is scheduled
 * with QueueFollowUp rather than called inline. Before a mount with uncommitted changes is
 * released, AskUnmountDecision offers save, discard or cancel, and cancel stops before any worker
 * starts.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.UpdateManager.Library;
using MelsaRa.Shared.UpdateManager.Library.Results;
using MelsaRa.Shared.UpdateManager.Library.Targets;
using MelsaRa.Shared.UpdateManager.Library.WindowsUpdate;
using MelsaRa.UpdateManager.WinApp.Configuration;
using MelsaRa.UpdateManager.WinApp.UI.Models;
using MelsaRa.UpdateManager.WinApp.UI.Support;

namespace MelsaRa.UpdateManager.WinApp.UI.Controls;

public partial class UpdateManagerView : System.Windows.Controls.UserControl, IUpdateManagerCallbacks
{
	/// <summary>
	/// Inspects the target in a worker and, on success, inserts or replaces its item, selects it
	/// and queues a task data load. If StartWorker refuses because another operation is running,
	/// only a warning is logged.
	/// </summary>
	private void InspectAndSelect(UpdateTarget target)
	{
		if (!StartWorker(BusyKind.ReadImageInfo, this._target, Properties.Resources.Target_Inspecting, delegate(WorkerContext context)
		{
			context.Result = this._engine.InspectTarget(target, context.Cancel);
		}, delegate(WorkerContext context)
		{
			MelsaRa.Shared.UpdateManager.Library.Results.EngineResult<TargetInfo> engineResult = context.Result as MelsaRa.Shared.UpdateManager.Library.Results.EngineResult<TargetInfo>;
			if (engineResult == null)
			{
				// A result of any other type, including null, ends the completion without a
				// message.
				return;
			}
			TargetInfo value;
			if (!((MelsaRa.Shared.UpdateManager.Library.Results.EngineResult)engineResult).Success || (value = engineResult.Value) == null)
			{
				// DetailText can yield null, so the generic failure text is the fallback.
				ShowError(ItemTexts.DetailText(((MelsaRa.Shared.UpdateManager.Library.Results.EngineResult)engineResult).ErrorMessage, ((MelsaRa.Shared.UpdateManager.Library.Results.EngineResult)engineResult).ErrorCode) ?? Properties.Resources.OperationFailed);
			}
			else
			{
				// Carries the session-mount flag over from an already listed matching item, so
				// re-inspecting an image this session mounted keeps it unmountable. With no match
				// the item counts as not session-mounted.
				bool alreadyMounted = Enumerable.FirstOrDefault(this._targets, (TargetItem item) => item.Matches(value.Target))?.IsSessionMount ?? false;
				TargetItem targetItem = this.InsertOrReplaceTarget(new TargetItem(value, alreadyMounted));
				this.SelectTarget(targetItem);
				this.QueueFollowUp(delegate
				{
					this.LoadTaskData(refresh: false);
				});
			}
		}))
		{
			MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Warning("The target {0} was not inspected: another operation ({1}) is still running.", new object[2] { target.DisplayPath, this._busy });
		}
	}

	/// <summary>
	/// Mounts an image as the new target. If the current session mount has uncommitted changes, the
	/// save or discard decision is taken now, but that mount is only released in FinishMount after
	/// the new mount succeeds.
	/// </summary>
	private void SwitchToImage(TargetRequest request)
	{
		TargetItem old = this.SessionMount;
		bool commitOld = false;
		if (old?.Target is MountedImageTarget mountedImageTarget && this._engine.HasUncommittedChanges(mountedImageTarget))
		{
			bool? flag = AskUnmountDecision(old);
			if (!flag.HasValue)
			{
				// Cancel in the prompt aborts the switch before anything is mounted.
				return;
			}
			commitOld = flag.Value;
		}
		// An image request without an index uses index 1.
		ImageFileTarget image = new ImageFileTarget(request.Path, request.ImageIndex ?? 1);
		string display = TargetTexts.ImageInSentence(image.ImageFilePath, image.ImageIndex);
		StartWorker(BusyKind.Mount, this._target, string.Format(CultureInfo.CurrentCulture, Properties.Resources.Mount_Status_Format, display), delegate(WorkerContext context)
		{
			EngineResult<MountedImageTarget> engineResult = this._engine.MountImage(image, request.ReadOnly, context.Cancel);
			TargetInfo info = null;
			if (((MelsaRa.Shared.UpdateManager.Library.Results.EngineResult)engineResult).Success && engineResult.Value != null)
			{
				// The new mount is inspected in the same worker. FinishMount copes with a null
				// info by building the item from the mount alone.
				info = this._engine.InspectTarget(engineResult.Value).Value;
			}
			context.Result = new MountResult(engineResult, info);
		}, delegate(WorkerContext context)
		{
			this.FinishMount(context, display, old, commitOld);
		});
	}

	/// <summary>
	/// Turns a mount result into a selected target item, then releases the previous session mount
	/// if it differs and reloads task data.
	/// </summary>
	private void FinishMount(WorkerContext context, string display, TargetItem old, bool commitOld)
	{
		if (!(context.Result is MountResult mountResult))
		{
			return;
		}
		MountedImageTarget value;
		if (!((MelsaRa.Shared.UpdateManager.Library.Results.EngineResult)mountResult.Mount).Success || (value = mountResult.Mount.Value) == null)
		{
			// A cancelled mount is only logged, without an error box.
			if (((MelsaRa.Shared.UpdateManager.Library.Results.EngineResult)mountResult.Mount).Outcome == MelsaRa.Shared.UpdateManager.Library.Results.OperationOutcome.Cancelled)
			{
				MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Info("Mounting {0} was cancelled.", new object[1] { display });
			}
			else
			{
				ShowError(Combine(string.Format(CultureInfo.CurrentCulture, Properties.Resources.Mount_Failed_Format, display), ItemTexts.DetailText(((MelsaRa.Shared.UpdateManager.Library.Results.EngineResult)mountResult.Mount).ErrorMessage, ((MelsaRa.Shared.UpdateManager.Library.Results.EngineResult)mountResult.Mount).ErrorCode)));
			}
			return;
		}
		// Prefers the target returned by inspection when it is a MountedImageTarget, otherwise the
		// one returned by the mount call.
		MountedImageTarget mounted = mountResult.Info?.Target as MountedImageTarget ?? value;
		bool duplicateAdopted = Enumerable.Any(this._targets, (TargetItem existing) => existing.IsSessionMount && existing.Matches(mounted));
		// A mount counts as this session's only if the engine owns it and it was freshly mounted
		// or a reused mount already listed as a session mount. A reused mount not yet listed is
		// not flagged, so UnmountSessionMount will not release it.
		bool isSessionMount = mounted.IsOwnedByEngine && (!value.IsReused || duplicateAdopted);
		TargetItem targetItem = ((mountResult.Info != null) ? new TargetItem(mountResult.Info with
		{
			Target = mounted
		}, isSessionMount) : new TargetItem(mounted, isSessionMount));
		// If the new mount matches the old one, the old item was just replaced, and unmounting it
		// would drop the new selection.
		bool isSameMount = old != null && old.Matches(mounted);
		TargetItem targetItem2 = this.InsertOrReplaceTarget(targetItem);
		this.SelectTarget(targetItem2);
		// The old mount is released only if it differs from the new one and is still listed, using
		// the commit choice made before mounting.
		if (old != null && !isSameMount && this._targets.Contains(old))
		{
			this.QueueFollowUp(delegate
			{
				// The reload runs as the unmount's continuation after the item is removed. If
				// StartUnmount declines, the reload runs at once instead.
				if (!this.StartUnmount(old, commitOld, delegate
				{
					this.LoadTaskData(refresh: false);
				}))
				{
					this.LoadTaskData(refresh: false);
				}
			});
		}
		else
		{
			this.QueueFollowUp(delegate
			{
				this.LoadTaskData(refresh: false);
			});
		}
	}

	private void Unmount_Click(object sender, RoutedEventArgs e)
	{
		this.UnmountSessionMount();
	}

	/// <summary>
	/// Acts only when idle and when the selected item is a session mount of a mounted image. Other
	/// selections are ignored silently.
	/// </summary>
	private void UnmountSessionMount()
	{
		if (!this.IsBusy && this._target is { IsSessionMount: not false } targetItem && targetItem.Target is MountedImageTarget target)
		{
			this.ClearTransientNotice();
			bool commit = false;
			if (this._engine.HasUncommittedChanges(target))
			{
				bool? flag = AskUnmountDecision(targetItem);
				if (!flag.HasValue)
				{
					// Null means the user cancelled, so the mount stays.
					return;
				}
				commit = flag.Value;
			}
			this.StartUnmount(targetItem, commit);
		}
	}

	/// <summary>
	/// Releases a mounted image with commit or discard. Returns false when the item is not a
	/// mounted image or StartWorker declines. The then callback runs only after a successful
	/// release and after the item has been removed.
	/// </summary>
	private bool StartUnmount(TargetItem mount, bool commit, System.Action then = null)
	{
		MountedImageTarget target;
		if ((target = mount.Target as MountedImageTarget) == null)
		{
			return false;
		}
		string statusText = string.Format(CultureInfo.CurrentCulture, commit ? Properties.Resources.Unmount_Status_Commit_Format : Properties.Resources.Unmount_Status_Discard_Format, mount.InSentenceName);
		return StartWorker(BusyKind.Unmount, mount, statusText, delegate(WorkerContext context)
		{
			context.Result = this._engine.ReleaseImage(target, commit);
		}, delegate(WorkerContext context)
		{
			if (!(context.Result is EngineResult engineResult))
			{
				return;
			}
			if (!engineResult.Success)
			{
				ShowError(Combine(string.Format(CultureInfo.CurrentCulture, commit ? Properties.Resources.Unmount_Failed_Commit_Format : Properties.Resources.Unmount_Failed_Discard_Format, mount.InSentenceName), ItemTexts.DetailText(engineResult.ErrorMessage, engineResult.ErrorCode)));
				return;
			}
			MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Info("Changes to {0} {1}.", new object[2]
			{
				target.MountPath,
				commit ? "committed" : "discarded"
			});
			// Drops the uncommitted-change marker for this key together with the item.
			this._modifiedMounts.Remove(mount.Target.Key);
			this.RemoveTarget(mount);
			if (then != null)
			{
				then();
			}
		});
	}

	/// <summary>
	/// Maps the answer to a tri-state: Yes gives true (save), No gives false (discard), and any
	/// other result gives null, which every caller treats as cancel.
	/// </summary>
	private static bool? AskUnmountDecision(TargetItem mount)
	{
		string text = string.Format(CultureInfo.CurrentCulture, Properties.Resources.Unmount_Prompt_Format, mount.InSentenceName);
		if (mount.IsVhd)
		{
			// VHD images get an extra warning sentence appended to the prompt.
			text = text + " " + Properties.Resources.Image_VhdDiscardMayNotRevert;
		}
		return MessageBoxEx.Show(text, Properties.Resources.ApplicationName, new MessageBoxEx.MessageBoxButtonOverride
		{
			Button2 = Properties.Resources.Unmount_Save,
			Button3 = Properties.Resources.Unmount_Discard,
			Button4 = MelsaRa.Shared.Lib.UI.Properties.Resources.Button_Cancel,
			DefaultButton = MessageBoxEx.MessageBoxButtonOverride.Button.Button_2,
			CancelButton = MessageBoxEx.MessageBoxButtonOverride.Button.Button_4
		}, MessageBoxImage.Question, showHeroIcon: false, playSound: false).Item1 switch
		{
			MessageBoxResult.Yes => true,
			MessageBoxResult.No => false,
			_ => null,
		};
	}

	/// <summary>
	/// Commits changes of a foreign mount without unmounting it. The item stays listed and only its
	/// modified marker is cleared on success.
	/// </summary>
	private void StartCommit()
	{
		TargetItem item = this._target;
		if (!this.IsBusy && item != null && item.IsForeignMount && item.Target is MountedImageTarget mount)
		{
			StartWorker(BusyKind.Commit, item, string.Format(CultureInfo.CurrentCulture, Properties.Resources.Commit_Status_Format, item.InSentenceName), delegate(WorkerContext context)
			{
				context.Result = this._engine.CommitImage(mount);
			}, delegate(WorkerContext context)
			{
				MelsaRa.Shared.UpdateManager.Library.Results.EngineResult engineResult = context.Result as MelsaRa.Shared.UpdateManager.Library.Results.EngineResult;
				if (engineResult == null)
				{
					return;
				}
				if (!engineResult.Success)
				{
					ShowError(Combine(string.Format(CultureInfo.CurrentCulture, Properties.Resources.Commit_Failed_Format, item.InSentenceName), ItemTexts.DetailText(engineResult.ErrorMessage, engineResult.ErrorCode)));
				}
				else
				{
					MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Info("Changes to {0} committed.", new object[1] { mount.MountPath });
					this._modifiedMounts.Remove(item.Target.Key);
				}
			});
		}
	}

	/// <summary>
	/// Adopts an orphaned mount as a session mount, but only when idle and on the Source step. An
	/// orphan whose state is not Ok is remounted first; otherwise it is only inspected.
	/// </summary>
	private void UseStaleMount(MountedImageTarget orphan)
	{
		if (this.IsBusy || this.CurrentStep != FlowStep.Source)
		{
			return;
		}
		bool remount = orphan.State != MountState.Ok;
		// A copy marked Ok is used for inspection and the dirty check, because the orphan's own
		// state may be stale.
		MountedImageTarget reusable = orphan with
		{
			State = MountState.Ok
		};
		string display = OrphanDisplay(orphan);
		BusyKind kind = (remount ? BusyKind.ReMount : BusyKind.ReadImageInfo);
		StartWorker(statusText: remount ? string.Format(CultureInfo.CurrentCulture, Properties.Resources.Remount_Status_Format, display) : Properties.Resources.Target_Inspecting, kind: kind, target: this._target, work: delegate(WorkerContext context)
		{
			// Without a remount the result stays null, which the next line treats as success.
			MelsaRa.Shared.UpdateManager.Library.Results.EngineResult engineResult = (remount ? this._engine.RemountImage(orphan) : null);
			bool flag = engineResult == null || ((MelsaRa.Shared.UpdateManager.Library.Results.EngineResult)engineResult).Success;
			TargetInfo info = (flag ? ((MelsaRa.Shared.UpdateManager.Library.Results.EngineResult<TargetInfo>)this._engine.InspectTarget(reusable)).Value : null);
			bool item = flag && this._engine.HasUncommittedChanges(reusable);
			context.Result = new AdoptResult(engineResult, info, item);
		}, onSuccess: delegate(WorkerContext context)
		{
			if (!(context.Result is AdoptResult adoptResult))
			{
				return;
			}
			MelsaRa.Shared.UpdateManager.Library.Results.EngineResult remount2 = adoptResult.Remount;
			if (remount2 != null && !((MelsaRa.Shared.UpdateManager.Library.Results.EngineResult)remount2).Success)
			{
				ShowError(Combine(string.Format(CultureInfo.CurrentCulture, Properties.Resources.Mount_Failed_Format, display), ItemTexts.DetailText(((MelsaRa.Shared.UpdateManager.Library.Results.EngineResult)remount2).ErrorMessage, ((MelsaRa.Shared.UpdateManager.Library.Results.EngineResult)remount2).ErrorCode)));
			}
			else
			{
				// Removes the orphan from the list by SameMount rather than reference, so equal
				// entries from an earlier scan also go.
				this._orphans = Enumerable.ToList(Enumerable.Where(this._orphans, (MountedImageTarget other) => !SameMount(other, orphan)));
				// The adopted target is forced to Ok and engine-owned, and the item is flagged as
				// a session mount, so the normal unmount path can later release it.
				MountedImageTarget mounted = (adoptResult.Info?.Target as MountedImageTarget ?? reusable) with
				{
					State = MountState.Ok,
					IsOwnedByEngine = true
				};
				TargetItem item = ((adoptResult.Info != null) ? new TargetItem(adoptResult.Info with
				{
					Target = mounted
				}, true) : new TargetItem(mounted, true));
				MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Info("Orphaned mount {0} adopted as session mount{1}.", new object[2]
				{
					orphan.MountPath,
					adoptResult.Dirty ? " (uncommitted changes)" : string.Empty
				});
				// Dirty adopted mounts are recorded so later checks know they hold unsaved
				// changes.
				if (adoptResult.Dirty)
				{
					this._modifiedMounts.Add(mounted.Key);
				}
				this.SelectTarget(this.InsertOrReplaceTarget(item));
				this.QueueFollowUp(delegate
				{
					this.LoadTaskData(refresh: false);
				});
			}
		});
	}

	/// <summary>
	/// Releases an orphaned mount without adopting it. A temporary session-mount item is built only
	/// for the prompt and for RemoveTarget.
	/// </summary>
	private void ReleaseStaleMount(MountedImageTarget orphan)
	{
		if (this.IsBusy)
		{
			return;
		}
		TargetItem item = new TargetItem(orphan, true);
		bool commit = false;
		if (this._engine.HasUncommittedChanges(orphan))
		{
			bool? flag = AskUnmountDecision(item);
			if (!flag.HasValue)
			{
				return;
			}
			commit = flag.Value;
		}
		string statusText = string.Format(CultureInfo.CurrentCulture, commit ? Properties.Resources.Unmount_Status_Commit_Format : Properties.Resources.Unmount_Status_Discard_Format, OrphanDisplay(orphan));
		StartWorker(statusText: statusText, kind: BusyKind.Unmount, target: this._target, work: delegate(WorkerContext context)
		{
			context.Result = this._engine.ReleaseImage(orphan, commit);
		}, onSuccess: delegate(WorkerContext context)
		{
			if (!(context.Result is EngineResult engineResult))
			{
				return;
			}
			if (!engineResult.Success)
			{
				// Unlike the other error paths, the engine's detail text is shown alone when
				// present, with the generic unmount failure as fallback.
				ShowError(ItemTexts.DetailText(engineResult.ErrorMessage, engineResult.ErrorCode) ?? string.Format(CultureInfo.CurrentCulture, Properties.Resources.Image_UnmountFailed, orphan.MountPath));
			}
			else
			{
				MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Info("Orphaned mount {0} released ({1}).", new object[2]
				{
					orphan.MountPath,
					commit ? "committed" : "discarded"
				});
				this._orphans = Enumerable.ToList(Enumerable.Where(this._orphans, (MountedImageTarget other) => !SameMount(other, orphan)));
				this._modifiedMounts.Remove(orphan.Key);
				this.RemoveTarget(item);
				// A successful release can still carry a message, which is shown as an
				// informational notice instead of an error.
				if (!string.IsNullOrEmpty(engineResult.ErrorMessage))
				{
					this.SetTransientNotice(MelsaRa.UpdateManager.WinApp.UI.Models.NoticeGlyph.Info, engineResult.ErrorMessage);
				}
			}
		});
	}

	/// <summary>
	/// Shows the image path and index when both are known, otherwise the mount path.
	/// </summary>
	private static string OrphanDisplay(MountedImageTarget orphan)
	{
		int x;
		if (!string.IsNullOrEmpty(orphan.ImageFilePath) && orphan.ImageIndex.HasValue)
		{
			x = orphan.ImageIndex.GetValueOrDefault();
			return TargetTexts.ImageInSentence(orphan.ImageFilePath, x);
		}
		return orphan.MountPath;
	}

	private static void ShowError(string message)
	{
		MessageBoxEx.Show(message, Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Hand, showHeroIcon: false);
	}

	/// <summary>
	/// Joins the parts with spaces and skips null or blank ones. For example, a failure format text
	/// plus a null detail gives only the format text, with no trailing space.
	/// </summary>
	private static string Combine(params string[] parts)
	{
		return string.Join(" ", Enumerable.Where(parts, (string part) => !string.IsNullOrWhiteSpace(part)));
	}

	private void ApplyWuStartCard()
	{
		// A managed server without a URL still shows the managed text, with an empty URL.
		this.WuSourceText.Text = ((this._wuStatus != null && this._wuStatus.UsesManagedServer) ? string.Format(CultureInfo.CurrentCulture, Properties.Resources.Wu_Source_Managed_Format, this._wuStatus.ManagedServerUrl ?? string.Empty) : Properties.Resources.Wu_Source_Microsoft);
		// The stored UTC time is shown in local time with the current culture's short date and
		// time pattern.
		this.WuLastSearchText.Text = ((!this._lastWuSearchUtc.HasValue) ? Properties.Resources.Wu_LastSearch_Never : string.Format(CultureInfo.CurrentCulture, Properties.Resources.Wu_LastSearch_Format, this._lastWuSearchUtc.Value.ToLocalTime().DateTime.ToString("g", CultureInfo.CurrentCulture)));
		// The stale note appears only after at least one search has run.
		this.WuStaleText.Visibility = (this._wuStale && this._lastWuSearchUtc.HasValue) ? Visibility.Visible : Visibility.Collapsed;
		bool flag = this._wuLastSearchEmpty && !this._wuStale;
		// The live region announces only on the change from hidden to visible, so repeated
		// refreshes are not read out again.
		if (flag && this.WuUpToDatePanel.Visibility != Visibility.Visible)
		{
			LiveRegion.Announce(this.WuUpToDateTitle);
		}
		this.WuUpToDatePanel.Visibility = (flag ? Visibility.Visible : Visibility.Collapsed);
	}

	private void WuShowHidden_Changed(object sender, RoutedEventArgs e)
	{
		// The _syncingControls guard stops programmatic checkbox updates from saving settings. A
		// missing settings object also skips the change.
		if (!this._syncingControls && this._settings != null)
		{
			this._settings.ShowHiddenUpdates = this.WuShowHidden.IsChecked == true;
			this._settings.Save(true);
			// The last empty result was found with the old filter, so the up-to-date panel is
			// hidden until the next search.
			this._wuLastSearchEmpty = false;
			this.ClearTransientNotice();
			this.UpdateChrome();
		}
	}

	private void WuIncludeDrivers_Changed(object sender, RoutedEventArgs e)
	{
		if (!this._syncingControls && this._settings != null)
		{
			this._settings.IncludeDriverUpdates = this.WuIncludeDrivers.IsChecked == true;
			this._settings.Save(true);
			this._wuLastSearchEmpty = false;
			this.ClearTransientNotice();
			this.UpdateChrome();
		}
	}

	/// <summary>
	/// Searches Windows Update for the selected live target only, and clears any earlier load error
	/// for the Windows Update task first.
	/// </summary>
	private void StartWuSearch()
	{
		TargetItem targetItem = this._target;
		if (this.IsBusy || targetItem == null || !targetItem.IsLive)
		{
			return;
		}
		this._loadErrors.Remove(UmTask.WindowsUpdate);
		this._wuLastSearchEmpty = false;
		// Checkbox states are read here, before the worker starts, and the delegates capture them.
		bool includeDrivers = this.WuIncludeDrivers.IsChecked == true;
		bool showHidden = this.WuShowHidden.IsChecked == true;
		StartWorker(BusyKind.WuSearch, targetItem, Properties.Resources.Wu_Searching, delegate(WorkerContext context)
		{
			MelsaRa.Shared.UpdateManager.Library.EngineEnvironment environment = this._engine.GetEnvironment();
			WuStatus status = this._engine.GetWindowsUpdateStatus().Value;
			// If Windows Update is unavailable, the run is recorded with no search results, and
			// FinishWuSearch reports that case.
			if (!environment.WindowsUpdateAvailable || status != null && !status.IsAvailable)
			{
				context.Result = new WuSearchRun(environment, status, null, null);
			}
			else
			{
				EngineResult<WuSearchResult> engineResult = this._engine.SearchWindowsUpdates(new WuSearchOptions
				{
					Scope = WuSearchScope.Available,
					IncludeDrivers = includeDrivers
				}, context.Cancel);
				// The hidden-update search runs only when the first search succeeded, hidden
				// updates are requested and cancellation has not been asked for.
				EngineResult<WuSearchResult> engineResult2 = ((((MelsaRa.Shared.UpdateManager.Library.Results.EngineResult)engineResult).Success && showHidden && !context.Cancel.IsCancellationRequested) ? this._engine.SearchWindowsUpdates(new WuSearchOptions
				{
					Scope = WuSearchScope.Hidden,
					IncludeDrivers = includeDrivers
				}, context.Cancel) : null);
				// After a successful search the status is read again, and the status read before
				// the search is kept if this one is null.
				WuStatus item = (((MelsaRa.Shared.UpdateManager.Library.Results.EngineResult)engineResult).Success ? this._engine.GetWindowsUpdateStatus().Value : null);
				context.Result = new WuSearchRun(environment, item ?? status, engineResult, engineResult2);
			}
		}, FinishWuSearch);
	}
}
