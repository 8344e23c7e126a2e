/*
 * Saves a file tree to a database file and lazily fills per-item details for the UI. Every save
 * path funnels into DumpToDatabase, which writes a volume record, walks the tree recursively
 * inside one transaction, commits only when not cancelled, and always ends with a single progress
 * report. Automatic saves also register the file and prune older automatic files by name prefix.
 * Owner, access rights, signature, hash and hardware info are cached in Extras: a placeholder is
 * stored first, then background work replaces it on the UI thread and raises the property. The
 * duplicate-search properties feed one status message and the application-wide busy or idle state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.IO;
using System.Management;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.LibUI;
using MelsaRa.DiskCommander.WinApp.Dialogs;
using MelsaRa.DiskCommander.WinApp.Helpers;
using MelsaRa.DiskCommander.WinApp.Logic;
using MelsaRa.DiskCommander.WinApp.Logic.Duplicates;
using MelsaRa.DiskCommander.WinApp.Main;
using MelsaRa.DiskCommander.WinApp.Properties;
using MelsaRa.Shared.Lib.Base.FileEx;
using MelsaRa.Shared.Lib.UI.MVVM;
using MelsaRa.Shared.FileSystem;
using MelsaRa.Shared.FileSystem.Database;

namespace MelsaRa.DiskCommander.WinApp;

public partial class FileObject : ObservableObject
{
   /// <summary>
   /// Writes the owning volume's tree to a catalog file without registering it as a snapshot. The
   /// progress sink discards reports and the token is never cancelled, so the write always runs to
   /// completion or failure. Any exception is logged and turned into false.
   /// </summary>
   internal bool TryWriteCatalogFile(string filename)
   {
      FileObject volume = GetVolume;
      if (volume == null) return false;
      
      try
      {
         using var cancellationToken = new CancellationTokenSource();
         var progress = new Progress<ProgressDialog.ProgressState>(_ => { });
         return volume.DumpToDatabase(progress, cancellationToken, filename, registerAsSnapshot: false);
      }
      catch (Exception exception)
      {
         Shared.Lib.Base.Logging.Internals.Log?.Error($"Writing the catalog '{filename}' failed", exception);
         return false;
      }
   }

   /// <summary>
   /// Saves the complete folder tree of this root to an analysis file (asynchronously).
   /// The given file contains all subdirectories and all files with all attributes.
   ///
   /// Should be called one the main thread!
   /// </summary>
   /// <param name="filename">The name of the analysis file.</param>
   public async void SaveAnalysisDataToDatabase(string filename)
   {
      // Fire-and-forget wrapper: the boolean outcome of the awaitable variant is discarded.
      await this.SaveAnalysisDataToDatabaseAsync(filename);
   }

   /// <summary>
   /// Saves the complete folder tree of this root to an analysis file (awaitable, returns outcome).
   /// Must be called on the UI thread.
   /// </summary>
   public async Task<bool> SaveAnalysisDataToDatabaseAsync(string filename)
   {
      // The same source is handed to the dialog and to the worker, so the dialog's cancel reaches
      // DumpToDatabase through it.
      var cancellationToken = new CancellationTokenSource();

      //Setup progress dialog
      Progress<ProgressDialog.ProgressState> progress = new(progressState => ProgressDialog?.UpdateProgress(progressState));
      // The progress lambda above reads ProgressDialog only when a report arrives, so assigning
      // the dialog after creating the Progress is fine. A Progress created on the UI thread posts
      // its callbacks back to that thread.
      ProgressDialog = new ProgressDialog(Resources.Database_DumpToFile_Title, cancellationToken) {Owner = Application.Current.MainWindow};
      ProgressDialog.SetText($"{string.Format(Resources.Database_DumpToFile_Template, FullPath)}");
      ProgressDialog.SetTarget(filename, false);
      ProgressDialog.Show();

      //Start processing dump
      return await Task.Run(() => this.SnapshotRoot?.DoProcessing(progress, cancellationToken, filename) ?? false);
   }

   // ---------------------------------------------------------------------
   // Automatic analysis files (drive scan / mount)
   // ---------------------------------------------------------------------

   /// <summary>
   /// Returns a path in the local application data folder for an automatic analysis file.
   /// The name derives from <see cref="DefaultFileNameForAnalysis"/> (captured before saving).
   /// </summary>
   public string GetAutomaticAnalysisFilePath()
   {
      // Candidates are base.oodc, then base_2.oodc up to base_100.oodc; the first that does not
      // exist wins.
      string folder = SharedConfig.LocalApplicationData;
      string baseName = DefaultFileNameForAnalysis;
      string ext = ".oodc";
      string filename = Path.Combine(folder, baseName + ext);

      int index = 2;
      // When every candidate exists, the loop stops after _100 and that name is returned even
      // though it exists.
      while (File.Exists(filename) && index <= 100)
      {
         filename = Path.Combine(folder, $"{baseName}_{index}{ext}");
         index++;
      }

      return filename;
   }

   /// <summary>
   /// Synchronously saves this root's folder tree to an automatic analysis file and
   /// registers it via <see cref="SharedConfig.AddNewAnalysisFile"/>. Must NOT be called
   /// on the UI thread. Safe to ignore failures (scan must not be aborted on save errors).
   /// </summary>
   public bool TrySaveAnalysisDataToDatabase(string filename)
   {
      // Every failure, including directory creation, is logged and reported as false so the
      // calling scan can continue.
      try
      {
         string? folder = Path.GetDirectoryName(filename);
         if (!string.IsNullOrEmpty(folder))
         {
            // Creates the target folder if needed; an existing folder is not an error.
            Directory.CreateDirectory(folder);
         }

         FileObject? root = this.SnapshotRoot;
         if (root == null)
         {
            Shared.Lib.Base.Logging.Internals.Log?.Warning("Automatic analysis save skipped: no volume for {0}", FullPath);
            return false;
         }

         using var cancellationToken = new CancellationTokenSource();
         var progress = new Progress<ProgressDialog.ProgressState>(_ => { });
         // registerAsSnapshot is true here, so a successful dump also registers the file through
         // SharedConfig.AddNewAnalysisFile.
         bool ok = root.DumpToDatabase(progress, cancellationToken, filename, registerAsSnapshot: true);
         if (ok)
         {
            // Pruning runs only after a successful write and receives the new file's name so it is
            // never deleted.
            PruneAutomaticAnalysisFiles(filename);
         }

         return ok;
      }
      catch (Exception exception)
      {
         Shared.Lib.Base.Logging.Internals.Log?.Error($"Automatic analysis save to '{filename}' failed", exception);
         return false;
      }
   }

   /// <summary>
   /// Deletes old automatic analysis files exceeding <see cref="LoadedDrivesKeepCount"/> and drops them from the in-memory snapshot list.
   /// A "keep" value of 0 disables automatic deletion entirely. Manually saved analyses are never touched.
   /// </summary>
   private void PruneAutomaticAnalysisFiles(string justWritten)
   {
      try
      {
         int keepCount = SharedConfig.UserSettings.LoadedDrivesKeepCount;
         // Example: with keepCount 3 and five matching files, the three that sort highest by name
         // stay and the other two are deleted.
         if (keepCount <= 0) return; // 0 = disabled, never delete automatically

         string folder = SharedConfig.LocalApplicationData;
         string prefix = AnalysisFileNamePrefix;
         // An empty prefix would make StartsWith match every database file, so pruning is skipped
         // instead.
         if (string.IsNullOrEmpty(prefix) || !Directory.Exists(folder)) return;

         // junction guard: only files OUR save logic writes (distinctive prefix) — a file
         // the user saved manually never matches the prefix and can never be deleted here
         foreach (string path in Shared.FileSystem.Config.ReadableDatabaseFilenameExtensions
                     .SelectMany(extension => Directory.EnumerateFiles(folder, "*" + extension))
                     .ToArray()
                     .Where(path => IsAutomaticAnalysisFile(path, prefix))
                     .OrderByDescending(path => path, StringComparer.OrdinalIgnoreCase)
                     .Skip(keepCount))
         {
            // The file just written is protected even when it sorts outside the kept range.
            if (string.Equals(path, justWritten, StringComparison.OrdinalIgnoreCase)) continue;

            if (FileOps.Delete(path))
            {
               // Only a successful delete also drops the file from the loaded snapshot list; a
               // failed delete leaves both the file and its entry in place.
               SharedConfig.UnloadSnapshotFile(path);
               Shared.Lib.Base.Logging.Internals.Log?.Info("Removed old automatic analysis {0}", path);
            }
            else
            {
               Shared.Lib.Base.Logging.Internals.Log?.Warning("Could not remove old automatic analysis {0}", path);
            }
         }
      }
      catch (Exception exception)
      {
         Shared.Lib.Base.Logging.Internals.Log?.Error("Cleaning up old automatic analyses failed", exception);
      }
   }

   private static bool IsAutomaticAnalysisFile(string path, string prefix)
   {
      string name = Path.GetFileName(path);
      // Both conditions must hold: the name carries the automatic prefix and has a recognised
      // database extension.
      return name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
             && Shared.FileSystem.Config.IsDatabaseFile(name);
   }

   private bool DoProcessing(IProgress<ProgressDialog.ProgressState> progress, CancellationTokenSource cancellationToken, string filename)
   {
      try
      {
         // Uses the default registerAsSnapshot true, so interactive saves are added to the
         // analysis file list.
         return DumpToDatabase(progress, cancellationToken, filename);
      }
      catch (Exception exception)
      {
         Shared.Lib.Base.Logging.Internals.Log?.Error($"Saving the analysis to '{filename}' failed", exception);
         return false;
      }
   }

   private bool DumpToDatabase(IProgress<ProgressDialog.ProgressState> progress, CancellationTokenSource cancellationToken, string filename, bool registerAsSnapshot = true)
   {
      // The maximum counts every file and folder. DumpChildrenToDatabase adds one per folder
      // visited and one per file inserted, so skipped stub branches keep the bar below the
      // maximum.
      ProgressDialog.ProgressState state = new() {MaxValue = this.FileCount + this.FolderCount};
      bool ok = false;

      try
      {
         //Do the processing
         using (var fileDatabase = new FileDatabase(filename))
         {
            // In a network view, Volume/AbstractVolume is the shared resource node (same path,
            // no children) -> snapshotting it wrote a useless volume stub. The real tree lives
            // in the remote constellation; materialize a snapshot from it instead.
            AbstractFile? remoteRoot = this.IsRemoteConnection ? this.RemoteRootCopy() : null;
            // The volume record is written before BeginTransaction, so it is not part of the
            // transaction that the tree rows use.
            fileDatabase.InsertVolume(remoteRoot != null ? this.CreateRemoteSnapshotVolume() : this.AbstractVolume);
            fileDatabase.BeginTransaction();

            if (remoteRoot != null)
            {
               this.DumpRemoteChildrenToDatabase(fileDatabase, remoteRoot, progress, cancellationToken, state);
            }
            else
            {
               this.DumpChildrenToDatabase(fileDatabase, progress, cancellationToken, state);
            }

            // A cancelled walk returns early from the recursion, so the commit and registration
            // are skipped and the transaction is left uncommitted when the database is disposed.
            if (!cancellationToken.IsCancellationRequested)
            {
               //Commit
               fileDatabase.Commit();
               state.State = ProgressDialog.ProgressState.StateType.Finished;

               if (registerAsSnapshot)
               {
                  SharedConfig.AddNewAnalysisFile(filename);
               }

               ok = true;
            }
         }
      }
      catch (Exception exception)
      {
         Shared.Lib.Base.Logging.Internals.Log?.Error($"Writing the analysis database '{filename}' failed", exception);
         // Failed can still be overwritten by Cancelled below when cancellation was also
         // requested.
         state.State = ProgressDialog.ProgressState.StateType.Failed;
      }

      // This check runs after the using block, so the database is already disposed when the
      // partial file is deleted.
      if (cancellationToken.IsCancellationRequested)
      {
         state.State = ProgressDialog.ProgressState.StateType.Cancelled;

         //Delete file
         FileOps.Delete(filename);
         ok = false;
      }

      //Inform ui
      progress.Report(state);
      return ok;
   }

   private void DumpChildrenToDatabase(FileDatabase fileDatabase, IProgress<ProgressDialog.ProgressState> progress, CancellationTokenSource cancellationToken, ProgressDialog.ProgressState progressState)
   {
      // Each child file is inserted with this folder's anchor as its parent.
      AbstractObject anchorObject = this.AnchorObject;

      // Only materialized branches go into the constellation: analyzed folders plus pure
      // enumeration stubs that lead to an analyzed folder — assured folders and their files
      // stay the tiny stub description (constant size).
      if (this.IsFolderAnalyzed || this.HasMaterializedAnalyzedDescendant())
      {
         fileDatabase.InsertFolder(anchorObject);
      }

      // Counted for every visited folder, even when the folder itself was not inserted.
      progressState.CurrentValue++;

      if (this.HasChildren)
      {
         // Files only live inside analyzed folders.
         if (this.IsFolderAnalyzed)
         {
            // Only direct children are inserted here. Subfolder files are written by the recursive
            // calls below, and _Children being null is treated as empty.
            foreach (var file in this._Children?.Where(p => p.IsFile) ?? [])
            {
               fileDatabase.InsertFile(file.AbstractFile, anchorObject);
               progressState.CurrentValue++;

               if (cancellationToken.IsCancellationRequested)
               {
                  // Returning leaves the remaining siblings unwritten; every caller checks the
                  // same token and unwinds as well.
                  return;
               }

               //Inform ui
               progress.Report(progressState);
            }
         }

         foreach (var abstractObject in this._Children?.Where(p => p.IsFolder) ?? [])
         {
            // Depth-first recursion: a subfolder's whole subtree is written before its next
            // sibling.
            abstractObject.DumpChildrenToDatabase(fileDatabase, progress, cancellationToken, progressState);

            if (cancellationToken.IsCancellationRequested)
            {
               return;
            }

            //Inform ui
            progress.Report(progressState);
         }
      }
   }


   /// <summary>
   /// Reads a security value off-thread into the extras and raises the property on the UI.
   /// NTFS ACLs can be costly (slow disks, antivirus filter drivers); the UI shows a pending
   /// marker until the read returns.
   /// </summary>
   private void ReadSecurityAsync(Func<string, string> read, Action<FileObjectExtras, string> store, string propertyName)
   {
      // The path is captured on the calling thread so the background read uses the path current at
      // request time.
      string path = this.FullPath;
      // The placeholder is stored synchronously so the next getter call sees a non-null value and
      // does not start a second read.
      store(this.Extras, "…");
      _ = Task.Run(async () =>
      {
         string value;
         // SecurityReads limits how many ACL reads run at once. The release sits in finally so a
         // throwing read cannot keep a slot.
         await SecurityReads.WaitAsync().ConfigureAwait(false);
         try
         {
            value = read(path);
         }
         finally
         {
            SecurityReads.Release();
         }

         // The result is stored and announced on the UI thread. Without a current Application the
         // result is dropped and the placeholder stays.
         Application.Current?.Dispatcher.BeginInvoke(() =>
         {
            store(this.Extras, value);
            this.RaisePropertyChanged(propertyName);
         });
      });
   }

   private string ReadOwner(string path)
   {
      try
      {
         // A missing or empty path gives Owner_NotAvailable rather than an error.
         if (!string.IsNullOrEmpty(path) && (File.Exists(path) || Directory.Exists(path)))
         {
            // IsFile decides which ACL class is used, so a folder is read through
            // DirectorySecurity.
            FileSystemSecurity? fileSecurity = this.IsFile
               ? new FileSecurity(path, AccessControlSections.Owner)
               : new DirectorySecurity(path, AccessControlSections.Owner);

            if (fileSecurity != null)
            {
               // Translating the owner SID to an account name can throw; that case lands in the
               // outer catch and yields Owner_Error.
               return fileSecurity.GetOwner(typeof(NTAccount))?.Value ?? Resources.Owner_Unknown;
            }

            return Resources.Owner_Unknown;
         }

         return Resources.Owner_NotAvailable;
      }
      catch
      {
         return Resources.Owner_Error;
      }
   }

   private string ReadAccessRightsSummary(string path)
   {
      try
      {
         if (!string.IsNullOrEmpty(path) && (File.Exists(path) || Directory.Exists(path)))
         {
            FileSystemSecurity? fileSecurity = this.IsFile
               ? new FileSecurity(path, AccessControlSections.Access)
               : new DirectorySecurity(path, AccessControlSections.Access);

            if (fileSecurity != null)
            {
               bool hasRead = false;
               bool hasWrite = false;
               bool hasExecute = false;

               try
               {
                  // Explicit and inherited rules are both included, for every identity. Allow and
                  // deny rules are not told apart, so any rule carrying the bits sets the flag.
                  foreach (FileSystemAccessRule rule in fileSecurity.GetAccessRules(true, true, typeof(NTAccount)))
                  {
                     // The test is any-bit: a rule granting only ReadAttributes already counts as
                     // R, because Read is a combination of several read bits.
                     if ((rule.FileSystemRights & FileSystemRights.Read) != 0) hasRead = true;
                     if ((rule.FileSystemRights & FileSystemRights.Write) != 0) hasWrite = true;
                     if ((rule.FileSystemRights & FileSystemRights.ExecuteFile) != 0) hasExecute = true;
                  }
               }
               catch
               {
               }

               var summary = string.Empty;
               // Letters keep a fixed R, W, X order. Example: rules for ReadAndExecute and Modify
               // give "RWX"; a single ReadAndExecute rule gives "RX".
               if (hasRead) summary += "R";
               if (hasWrite) summary += "W";
               if (hasExecute) summary += "X";

               return !string.IsNullOrEmpty(summary) ? summary : Resources.AccessRights_None;
            }

            return Resources.AccessRights_Unknown;
         }

         return Resources.AccessRights_NotAvailable;
      }
      catch
      {
         return Resources.AccessRights_Error;
      }
   }

   public string Owner
   {
      get
      {
         // The first access starts the read and returns the "…" placeholder. Computer and sub-root
         // entries never read and return an empty string.
         if (this.ExtrasOrNull?.Owner == null && !this.IsComputer && !this.IsSubRoot)
         {
            // The cached value stays until Extras is reset; a changed owner is not re-read on
            // later accesses.
            this.ReadSecurityAsync(this.ReadOwner, (extras, value) => extras.Owner = value, nameof(this.Owner));
         }

         return this.ExtrasOrNull?.Owner ?? string.Empty;
      }
   }

   public string AccessRightsSummary
   {
      get
      {
         if (this.ExtrasOrNull?.AccessRightsSummary == null && !this.IsComputer && !this.IsSubRoot)
         {
            // Same caching pattern as Owner: placeholder first, replaced when the background read
            // finishes.
            this.ReadSecurityAsync(this.ReadAccessRightsSummary, (extras, value) => extras.AccessRightsSummary = value, nameof(this.AccessRightsSummary));
         }

         return this.ExtrasOrNull?.AccessRightsSummary ?? string.Empty;
      }
   }

   public string DigitalSignature
   {
      get
      {
         // The check starts only for files without a cached value. Folders fall into the else-if
         // branch below and receive NotApplicable.
         if (this.ExtrasOrNull?.DigitalSignature == null && !this.IsComputer && !this.IsSubRoot && this.IsFile)
         {
            string path = this.FullPath;

            if (!string.IsNullOrEmpty(path))
            {
               // This early return stores nothing, so a later access asks the pipeline again and
               // starts its own check once the other one has finished.
               if (CertificateCheckPipeline.Instance.IsCheckInProgress(path))
               {
                  // Another ViewModel (e.g. Analysis) is already calculating the signature for this file —
                  // don't start a second CertificateCheckPipeline job for the same file.
                  return Resources.DigitalSignature_Checking;
               }

               if (!File.Exists(path))
               {
                  // Missing files and remote-only content are cached as final answers and are not
                  // rechecked.
                  this.Extras.DigitalSignature = Resources.DigitalSignature_NotAvailable;
                  return Resources.DigitalSignature_NotAvailable;
               }

               // Content that is only stored remotely is not checked.
               if (this.IsContentStoredRemotely)
               {
                  this.Extras.DigitalSignature = Resources.DigitalSignature_OnlineOnly;
                  return Resources.DigitalSignature_OnlineOnly;
               }

               // Checking is stored before the async call so repeated getter calls while it runs
               // do not queue duplicate jobs.
               this.Extras.DigitalSignature = Resources.DigitalSignature_Checking;

               // The pipeline's callback may run off the UI thread, so the result is marshalled
               // through the dispatcher before storing it and raising the property.
               CertificateCheckPipeline.Instance.CheckSignatureAsync(path, result =>
               {
                  Application.Current?.Dispatcher.BeginInvoke(() =>
                  {
                     this.Extras.DigitalSignature = result;
                     this.RaisePropertyChanged(nameof(this.DigitalSignature));
                  });
               });
            }
            else
            {
               this.Extras.DigitalSignature = Resources.DigitalSignature_NotAvailable;
            }
         }
         else if (!this.IsFile)
         {
            this.Extras.DigitalSignature = Resources.DigitalSignature_NotApplicable;
         }

         return this.ExtrasOrNull?.DigitalSignature ?? string.Empty;
      }
   }

   public string SHA256
   {
      get
      {
         // Mirrors DigitalSignature: files only, computed once, with an unstored Computing answer
         // while another job hashes the same path.
         if (this.ExtrasOrNull?.Sha256 == null && !this.IsComputer && !this.IsSubRoot && this.IsFile)
         {
            string path = this.FullPath;

            if (!string.IsNullOrEmpty(path))
            {
               if (SHA256ComputationPipeline.Instance.IsComputationInProgress(path))
               {
                  // Another ViewModel (e.g. Analysis) is already hashing this file in the background —
                  // queuing a second job for the same file would just duplicate the work.
                  return Resources.SHA256_Computing;
               }

               if (!File.Exists(path))
               {
                  this.Extras.Sha256 = Resources.SHA256_NotAvailable;
                  return Resources.SHA256_NotAvailable;
               }

               // Same as the signature path: content that is only stored remotely is not hashed.
               if (this.IsContentStoredRemotely)
               {
                  this.Extras.Sha256 = Resources.SHA256_OnlineOnly;
                  return Resources.SHA256_OnlineOnly;
               }

               // The Computing marker is cached before queuing, which stops further getter calls
               // from queuing the same file again.
               this.Extras.Sha256 = Resources.SHA256_Computing;

               SHA256ComputationPipeline.Instance.ComputeHashAsync(path, result =>
               {
                  Application.Current?.Dispatcher.BeginInvoke(() =>
                  {
                     this.Extras.Sha256 = result;
                     this.RaisePropertyChanged(nameof(this.SHA256));
                  });
               });
            }
            else
            {
               this.Extras.Sha256 = Resources.SHA256_NotAvailable;
            }
         }
         else if (!this.IsFile)
         {
            this.Extras.Sha256 = Resources.SHA256_NotApplicable;
         }

         return this.ExtrasOrNull?.Sha256 ?? string.Empty;
      }
   }

   /// <summary>
   /// Returns only an already cached value and never starts a hardware query.
   /// </summary>
   public DiskHardwareInfo? HardwareInfoIfKnown => this.ExtrasOrNull?.HardwareInfo;

   public DiskHardwareInfo? HardwareInfo
   {
      // The query runs synchronously on the getter's thread. It applies only to volume or sub-root
      // items with a non-empty device path; a null result is retried on the next access.
      get
      {
         // Only for volume root (drive root)
         if (this.ExtrasOrNull?.HardwareInfo == null && this.IsVolumeOrSubRoot)
         {
            string devicePath = this.LogicalDiskVolumeRaw;
            if (!string.IsNullOrEmpty(devicePath))
            {
               this.Extras.HardwareInfo = DiskHardwareInfo.GetHardwareInfo(devicePath);
            }
         }

         return this.ExtrasOrNull?.HardwareInfo;
      }
   }

   public void RefreshHardwareInfo()
   {
      // Clearing the cache makes the next HardwareInfo access query again. No property change is
      // raised here.
      if (this.ExtrasOrNull != null)
      {
         this.ExtrasOrNull.HardwareInfo = null;
      }
   }

   void InitDuplicates()
   {
      // Goes through the setters, so clearing Duplicates also raises its notifications and makes
      // the wizard forget its review of the old result.
      this.Duplicates = null;
      this.DuplicatesOfThisFile = null;
   }

   public FileObjectCollection? DuplicatesOfThisFile
   {
      get => this.ExtrasOrNull?.DuplicatesOfThisFile;
      set
      {
         // A null value never creates Extras; only a real collection does.
         if (value != null)
         {
            this.Extras.DuplicatesOfThisFile = value;
         }
         else
         {
            this.ExtrasOrNull?.DuplicatesOfThisFile = null;
         }
      }
   }

   public FileObject? AnchorForDuplicatesOfThisFile
   {
      // Anchors are kept in DuplicateAnchors keyed by this object, outside Extras. Setting null
      // removes the entry.
      get => DuplicateAnchors.TryGetValue(this, out var anchor) ? anchor : null;
      set
      {
         if (value == null)
         {
            DuplicateAnchors.Remove(this);
         }
         else
         {
            DuplicateAnchors.AddOrUpdate(this, value);
         }
      }
   }

   public long DuplicatesOfThisFileCount => this.DuplicatesOfThisFile?.Count ?? 0;

   /// <summary>
   /// Size times duplicate count; example: a 10 MB file with 3 entries gives 30 MB, and 0 entries
   /// gives 0.
   /// </summary>
   public long DuplicatesOfThisFileSize => this.Size * this.DuplicatesOfThisFileCount;

   public bool IsDuplicatesProcessing
   {
      get => this.ExtrasOrNull?.IsDuplicatesProcessing ?? false;
      set
      {
         // A missing Extras counts as false, so setting false on a fresh item neither creates
         // Extras nor raises anything.
         if (value != (this.ExtrasOrNull?.IsDuplicatesProcessing ?? false))
         {
            // Besides this property, the message, both visibility flags and the application busy
            // state depend on the value, so all are refreshed.
            this.Extras.IsDuplicatesProcessing = value;
            this.RaisePropertyChanged(nameof(this.IsDuplicatesProcessing));
            this.RaisePropertyChanged(nameof(this.DuplicateSearchStatusMessage));
            this.RaisePropertyChanged(nameof(this.IsDuplicateSearchRunningVisible));
            this.RaisePropertyChanged(nameof(this.IsDuplicateResultVisible));
            this.UpdateDuplicateSearchApplicationState();
         }
      }
   }

   public bool WasDuplicateSearchCancelled
   {
      get => this.ExtrasOrNull?.WasDuplicateSearchCancelled ?? false;
      set
      {
         // Same change-only pattern as IsDuplicatesProcessing, refreshing the status message and
         // application state.
         if (value != (this.ExtrasOrNull?.WasDuplicateSearchCancelled ?? false))
         {
            this.Extras.WasDuplicateSearchCancelled = value;
            this.RaisePropertyChanged(nameof(this.WasDuplicateSearchCancelled));
            this.RaisePropertyChanged(nameof(this.DuplicateSearchStatusMessage));
            this.UpdateDuplicateSearchApplicationState();
         }
      }
   }

   public DateTime? DuplicateSearchCompletedTime
   {
      get => this.ExtrasOrNull?.DuplicateSearchCompletedTime;
      set
      {
         // Nullable comparison: null to null is no change, and any set or cleared time counts as
         // one.
         if (value != this.ExtrasOrNull?.DuplicateSearchCompletedTime)
         {
            this.Extras.DuplicateSearchCompletedTime = value;
            this.RaisePropertyChanged(nameof(this.DuplicateSearchCompletedTime));
            this.RaisePropertyChanged(nameof(this.DuplicateSearchStatusMessage));
            this.UpdateDuplicateSearchApplicationState();
         }
      }
   }

   public string DuplicateSearchStatusMessage
   {
      get
      {
         // Priority order: running, then cancelled, then completed time, else empty. A running
         // search hides a stale completion time.
         if (this.IsDuplicatesProcessing)
         {
            return Resources.StatusBar_DuplicateSearchInProgress;
         }

         if (this.WasDuplicateSearchCancelled)
         {
            return Resources.StatusBar_DuplicateSearchCancelled;
         }

         if (this.DuplicateSearchCompletedTime.HasValue)
         {
            // The stored local DateTime converts to a DateTimeOffset with the local offset before
            // formatting.
            return string.Format(
               Resources.StatusBar_DuplicateSearchCompleted,
               TimeFormatter.FormatPointInTime(new DateTimeOffset(this.DuplicateSearchCompletedTime.Value), Resources.TimeFormatter_AtTime, Resources.TimeFormatter_OnDate));
         }

         return string.Empty;
      }
   }

   private void UpdateDuplicateSearchApplicationState()
   {
      if (this.IsDuplicatesProcessing)
      {
         var names = new List<string>();
         // Without a search scope only this item's name is shown; roots whose display name is
         // empty are left out.
         foreach (var root in DuplicateSearchScope.Of(this)?.Places.Select(place => place.Root) ?? [this])
         {
            var name = root.GetDisplayNameForStatusBar();
            if (!string.IsNullOrEmpty(name))
            {
               names.Add(name);
            }
         }

         ApplicationStateManager.Instance.SetSearchingDuplicates(names);
      }
      else if (!IsAnyScanRunningOrScheduled && !IsAnyAnalysisRunning())
      {
         ApplicationStateManager.Instance.SetIdle();
      }
   }

   private bool IsAnyAnalysisRunning()
   {
      return this.IsLargestFilesStatsProcessing
             || this.IsLargestFoldersStatsProcessing
             || this.IsFileTypeStatsProcessing
             || this.IsFileCategoryStatsProcessing
             || this.IsTreeMapProcessing
             || this.IsUsedSpaceStatsProcessing;
   }

   public bool HasDuplicates => this.ExtrasOrNull?.Duplicates != null;

   internal bool AreDuplicatesOutdated => this.ExtrasOrNull?.DuplicatesOutdated ?? false;

   private void MarkVolumeDuplicatesOutdated()
   {
      var volume = this.GetVolume;
      // The volume itself and a volume without results are left alone, so only an existing result
      // can be marked outdated.
      if (volume != null && volume != this && volume.HasDuplicates)
      {
         volume.Extras.DuplicatesOutdated = true;
      }
   }

   public long DuplicatesCount => this.HasDuplicates ? (this.Duplicates?.Count ?? 0) : 0;

   public FileObjectCollection? Duplicates
   {
      get
      {
         return this.ExtrasOrNull?.Duplicates;
      }

      set
      {
         // Any assignment clears the outdated mark, even when the same collection is set again.
         if (this.ExtrasOrNull != null) this.ExtrasOrNull.DuplicatesOutdated = false;
         if (value != this.ExtrasOrNull?.Duplicates)
         {
            var before = this.ExtrasOrNull?.Duplicates;
            this.Extras.Duplicates = value;

            // the review no longer applies to the previous duplicates
            if (before != null)
            {
               // The wizard is touched only if already built, on the UI thread, so its review of
               // the replaced result is dropped.
               RaiseOnUIThread(() => MainWindow.Instance?.DiskCommanderContent?.DuplicatesWizardControlIfBuilt?
                  .ViewModel.ForgetReviewOf(before));
            }

            this.RaisePropertyChanged(nameof(this.Duplicates));
            this.RaisePropertyChanged(nameof(this.HasDuplicates));
            this.RaisePropertyChanged(nameof(this.DuplicatesCount));
            this.RaisePropertyChanged(nameof(this.IsDuplicateResultVisible));
         }
      }
   }

   public async Task<bool> RunDuplicateScanAsync(CancellationToken cancellationToken, IProgress<DuplicateScanProgress>? progress = null)
   {
      // Returns false without touching any state when a search is running, the folder is not
      // analyzed, or the item is a file.
      if (this.IsDuplicatesProcessing || !this.IsFolderAnalyzed || this.IsFile)
      {
         return false;
      }

      // searches over Drives as the scope are gathered across all drives; searches on a single
      // drive or a folder keep the old single-root behaviour
      DuplicateSearchScope.BeforeSearch(this);

      this.WasDuplicateSearchCancelled = false;
      this.DuplicateSearchCompletedTime = null;
      // Processing is set last so the status and application state are recomputed after the old
      // cancel flag and time are cleared.
      this.IsDuplicatesProcessing = true;

      FileObjectCollection? duplicates = null;
      try
      {
         duplicates = await Task.Run(() => ProcessDuplicates(this, cancellationToken, progress));
      }
      finally
      {
         // A null result counts as cancelled too, including when ProcessDuplicates throws; the
         // exception then still propagates after this block.
         var cancelled = duplicates == null || cancellationToken.IsCancellationRequested;
         this.Duplicates = cancelled ? null : duplicates;
         this.WasDuplicateSearchCancelled = cancelled;
         this.DuplicateSearchCompletedTime = cancelled ? null : DateTime.Now;
         // Cleared last so the idle check in UpdateDuplicateSearchApplicationState sees the final
         // result, cancel flag and time.
         this.IsDuplicatesProcessing = false;
      }

      // Only reached when the scan did not throw; the return value is true exactly when the search
      // was not cancelled.
      MainWindow.Instance?.UpdateContent(UpdateContentFlags.All);
      return !this.WasDuplicateSearchCancelled;
   }
}
