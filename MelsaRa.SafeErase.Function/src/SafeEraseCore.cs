/*
 * Securely erases single files and whole directory trees. It overwrites contents with one pass per
 * fill method, then renames and deletes them. WipeFile and WipeDirectory validate input and send
 * each file through WipeFileInternal, which only removes a name for links, hard-linked files and
 * cloud placeholders and otherwise overwrites. On Windows the overwrite, stream wipe, rename and
 * deletion go through one exclusive LinkFreeFile handle; elsewhere they go through a FileStream
 * and path-based moves. OverwritePasses is the shared chunked writer where a false callback return
 * halts an overwrite, and failures go to the static ErrorHandler and to the callback as error
 * reports.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace MelsaRa.SafeErase.Function.Core
{
    /// <summary>
    /// All members are static, so an ErrorHandler set once applies to every wipe on every thread.
    /// </summary>
    public class SafeEraseCore
    {
        /// <summary>
        /// Chunk size in bytes: OverwritePasses fills and writes at most this many bytes between
        /// progress reports.
        /// </summary>
        private const int DefaultBufferSize = 65536;
        /// <summary>
        /// Reported as Win32Error when the callback cancels mid-overwrite, telling the caller the
        /// file was left partly overwritten and was not deleted.
        /// </summary>
        public const int ErrorCancelledPartlyOverwritten = 0x20000982;

        /// <summary>
        /// Access-right masks combined for LinkFreeFile.Open; each operation asks only for what it
        /// uses, e.g. ClearReadOnlyOfFile first opens with read-attributes access alone.
        /// </summary>
        private const uint AccessWriteData = 0x00000002;
        private const uint AccessReadAttributes = 0x00000080;
        private const uint AccessWriteAttributes = 0x00000100;
        private const uint AccessDelete = 0x00010000;

        /// <summary>
        /// Sharing used when a handle only reads or changes attributes or deletes; the overwrite
        /// handle in EraseThroughHandle uses FileShare.None instead.
        /// </summary>
        private const FileShare ShareAll = FileShare.Read | FileShare.Write | FileShare.Delete;

        /// <summary>
        /// The 36 characters GenerateRandomName picks from, using a random byte modulo this length.
        /// </summary>
        private const string RandomNameCharacters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

        /// <summary>
        /// Optional sink for caught exceptions plus a context message; when null, failures surface
        /// only through return values and the progress callback.
        /// </summary>
        public static Action<Exception, string> ErrorHandler { get; set; }

        /// <summary>
        /// Argument errors and a missing file throw; every later failure is caught inside
        /// WipeFileInternal and becomes false. True is also returned when only a name was removed
        /// (link, hard link, cloud placeholder), so the outcome is visible only through the
        /// callback.
        /// </summary>
        public static bool WipeFile(string fileName, EraseMethod method, EraseProgressCallback progressCallback = null)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                throw new ArgumentException("File name cannot be null or empty.", nameof(fileName));
            }

            if (!File.Exists(FileSystemLinks.ExactPath(fileName)))
            {
                throw new FileNotFoundException("File not found.", fileName);
            }

            List<IFillMethod> fillMethods = EraseMethodFactory.CreateFillMethods(method, null);
            return WipeFileInternal(fileName, fillMethods, progressCallback, out _);
        }

        /// <summary>
        /// Chooses per file between removing only a name and a full overwrite, reports start and
        /// completion, and turns every exception into false plus an error report. When an exception
        /// escapes, outcome holds whatever value it last had, so callers check the return value
        /// first.
        /// </summary>
        private static bool WipeFileInternal(string fileName, List<IFillMethod> fillMethods,
            EraseProgressCallback progressCallback, out EraseOutcome outcome)
        {
            // Default for a full overwrite; the branches below replace it.
            outcome = EraseOutcome.Overwritten;
            string ioPath = FileSystemLinks.ExactPath(fileName);

            try
            {
                var fileInfo = new FileInfo(ioPath);
                // On Windows, EraseThroughHandle replaces this with the length read through its
                // own handle, and the completion report uses that value.
                long fileSize = fileInfo.Length;
                byte[] buffer = new byte[DefaultBufferSize];

                progressCallback?.Invoke(new EraseProgressData
                {
                    ProcessStep = EraseProgressData.ProcessingStep.EraseStart,
                    IsStepChange = true,
                    ItemName = fileName,
                    PassTotal = fillMethods.Count,
                    ItemCurrent = 1,
                    ItemTotal = 1
                });

                // A link is only unlinked; its target is never opened or overwritten here.
                if (FileSystemLinks.IsLink(fileInfo))
                {
                    DeleteName(ioPath, false);
                    outcome = EraseOutcome.LinkRemoved;
                    ReportLinkRemoved(progressCallback, fileName);
                    return true;
                }

                // Another name for the same data means overwriting would destroy it under that
                // name too, so further down only this name is removed.
                bool hasOtherNames = FileSystemLinks.HasMultipleHardLinks(ioPath);

                // Read-only is cleared only when this is the sole name; with other names the flag
                // stays set and DeleteName is told about it instead.
                if (!hasOtherNames)
                {
                    ClearReadOnlyOfFile(ioPath);
                }

                // This check runs before the hard-link branch, so a cloud placeholder with other
                // names also ends here. Nothing is overwritten, yet ItemDoneSize reports the full
                // size.
                if (CloudFileDetector.IsContentNotLocal(ioPath))
                {
                    DeleteName(ioPath, hasOtherNames);
                    outcome = EraseOutcome.DeletedCloudOnly;

                    progressCallback?.Invoke(new EraseProgressData
                    {
                        ProcessStep = EraseProgressData.ProcessingStep.EraseComplete,
                        IsStepChange = true,
                        IsItemDone = true,
                        Outcome = EraseOutcome.DeletedCloudOnly,
                        ItemName = fileName,
                        ItemDoneSize = fileSize,
                        Progress = 100
                    });

                    return true;
                }

                // Only this name goes; ItemDoneSize is 0 because no data was overwritten.
                if (hasOtherNames)
                {
                    DeleteName(ioPath, hasOtherNames);
                    outcome = EraseOutcome.HardLinkNameRemoved;

                    progressCallback?.Invoke(new EraseProgressData
                    {
                        ProcessStep = EraseProgressData.ProcessingStep.EraseComplete,
                        IsStepChange = true,
                        IsItemDone = true,
                        Outcome = EraseOutcome.HardLinkNameRemoved,
                        ItemName = fileName,
                        ItemDoneSize = 0L,
                        Progress = 100
                    });

                    return true;
                }

                // The overwrite still runs; only the reported outcome is downgraded.
                if (!OverwriteLocation.IsInPlace(fileName))
                {
                    outcome = EraseOutcome.OverwrittenLocationNotGuaranteed;
                }

                // On Windows the whole sequence uses one exclusive handle; elsewhere the stream is
                // closed before the rename and delete by path.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    if (!EraseThroughHandle(fileName, ioPath, fillMethods, buffer, progressCallback, ref fileSize))
                    {
                        return ReportCancelledPartlyOverwritten(progressCallback, fileName);
                    }
                }
                else
                {
                    bool completed;

                    // FileShare.None keeps other openers out during the passes; the using block
                    // closes the stream before ScrambleFileName moves the file.
                    using (var fileStream = new FileStream(ioPath, FileMode.Open, FileAccess.Write, FileShare.None))
                    {
                        completed = OverwritePasses(fileSize, fillMethods, buffer,
                            (count, offset) =>
                            {
                                // Position is set on every write because OverwritePasses restarts
                                // at offset 0 for each pass.
                                fileStream.Position = offset;
                                fileStream.Write(buffer, 0, count);
                            },
                            () => fileStream.Flush(true), progressCallback, fileName);
                    }

                    if (!completed)
                    {
                        return ReportCancelledPartlyOverwritten(progressCallback, fileName);
                    }

                    // ScrambleFileName returns whatever name the file ended up with, so the delete
                    // targets the renamed file even if the second move failed.
                    File.Delete(ScrambleFileName(ioPath));
                }

                progressCallback?.Invoke(new EraseProgressData
                {
                    ProcessStep = EraseProgressData.ProcessingStep.EraseComplete,
                    IsStepChange = true,
                    IsItemDone = true,
                    Outcome = outcome,
                    ItemName = fileName,
                    ItemDoneSize = fileSize,
                    Progress = 100
                });

                return true;
            }
            catch (Exception ex)
            {
                ErrorHandler?.Invoke(ex, "Failed to wipe file: " + fileName);
                ReportError(progressCallback, fileName, ex);
                return false;
            }
        }

        /// <summary>
        /// Erases every file under the folder, removes link entries, checks that the folder did not
        /// change, then renames and deletes it. Cancellation, any file or folder failure, or new
        /// content found by the recheck returns false before the folder itself is deleted; files
        /// already wiped stay wiped.
        /// </summary>
        public static bool WipeDirectory(string directoryPath, EraseMethod method,
            EraseProgressCallback progressCallback, bool followLinks = false)
        {
            if (string.IsNullOrWhiteSpace(directoryPath))
            {
                throw new ArgumentException("Directory path cannot be null or empty.", nameof(directoryPath));
            }

            // The trailing separator is trimmed first so the link check, GetParent and
            // GetRelativePath see the folder itself, e.g. /data/ becomes /data.
            directoryPath = FileSystemLinks.ExactPath(Path.TrimEndingDirectorySeparator(directoryPath));

            if (!Directory.Exists(directoryPath))
            {
                throw new DirectoryNotFoundException("Directory not found: " + directoryPath);
            }

            try
            {
                List<IFillMethod> fillMethods = EraseMethodFactory.CreateFillMethods(method, null);

                // A linked root is only unlinked, never walked, so its target's contents are
                // untouched.
                if (FileSystemLinks.IsLink(new DirectoryInfo(directoryPath)))
                {
                    return DeleteDirectoryLink(directoryPath, progressCallback);
                }

                // One walk supplies every list used below; with followLinks, followed link targets
                // appear in FollowedLinks with their own directory lists.
                DirectoryWalk walk = DirectoryWalk.Run(directoryPath, followLinks);
                List<FileInfo> files = walk.Files;
                List<FollowedLink> fileLinks = walk.FollowedLinks.FindAll(link => !link.IsDirectory);
                List<FollowedLink> directoryLinks = walk.FollowedLinks.FindAll(link => link.IsDirectory);

                // Counts the walked files plus followed file links whose targets the walk has not
                // already included.
                progressCallback?.Invoke(new EraseProgressData
                {
                    ProcessStep = EraseProgressData.ProcessingStep.EraseStart,
                    IsStepChange = true,
                    ItemTotal = files.Count + fileLinks.Count(link => !link.TargetAlreadyIncluded),
                    PassTotal = fillMethods.Count
                });

                bool cloudContentDeleted = false;
                bool cancelled = false;

                // Wraps the caller's callback to remember any false return from any report, so a
                // false from WipeFileInternal can be told apart as cancellation rather than
                // failure. With no callback nothing can cancel, so the wrapper stays null.
                EraseProgressCallback trackingCallback = progressCallback == null
                    ? null
                    : data =>
                    {
                        bool proceed = progressCallback(data);
                        cancelled |= !proceed;
                        return proceed;
                    };

                bool failed = false;

                foreach (FileInfo file in files)
                {
                    // A cancelled file aborts the whole run at once; other failures are recorded
                    // and the loop goes on, so the remaining files are still wiped.
                    if (!WipeFileInternal(file.FullName, fillMethods, trackingCallback, out EraseOutcome fileOutcome))
                    {
                        if (cancelled)
                        {
                            return false;
                        }

                        failed = true;
                    }
                    else if (LinkTargetPolicy.IsSameOrBelow(file.FullName, directoryPath))
                    {
                        cloudContentDeleted |= fileOutcome == EraseOutcome.DeletedCloudOnly;
                    }
                }

                foreach (FollowedLink fileLink in fileLinks)
                {
                    // The target is wiped unless the walk already included it or it no longer
                    // exists; in those cases, and after a successful wipe, only the link entry is
                    // deleted.
                    if (!fileLink.TargetAlreadyIncluded && File.Exists(fileLink.TargetPath)
                        && !WipeFileInternal(fileLink.TargetPath, fillMethods, trackingCallback, out _))
                    {
                        if (cancelled)
                        {
                            return false;
                        }

                        failed = true;
                    }
                    else
                    {
                        DeleteName(fileLink.LinkPath, false);
                        ReportLinkFollowed(progressCallback, fileLink);
                    }
                }

                // An unreadable folder keeps its content, so the tree cannot be deleted; each one
                // is reported as an error.
                foreach (string failedFolder in walk.FailedFolders)
                {
                    ReportError(progressCallback, failedFolder,
                        new IOException("The folder could not be read, so it is not erased: " + failedFolder));
                    failed = true;
                }

                // Unfollowed directory links are removed as entries only, without touching their
                // targets. Both kinds of link entry go before the recheck below, which counts any
                // remaining DirectoryLinks entry as a change.
                foreach (string linkPath in walk.DirectoryLinks)
                {
                    DeleteFolderItself(linkPath);
                    ReportLinkRemoved(progressCallback, linkPath);
                }

                foreach (FollowedLink directoryLink in directoryLinks)
                {
                    DeleteFolderItself(directoryLink.LinkPath);
                    ReportLinkFollowed(progressCallback, directoryLink);
                }

                // A second walk without following links must find no files, no links and no
                // unreadable folders; anything found appeared during the erase, and the folder is
                // kept.
                if (!failed)
                {
                    DirectoryWalk recheck = DirectoryWalk.Run(directoryPath, false);

                    if (recheck.Files.Count > 0 || recheck.DirectoryLinks.Count > 0 || recheck.FailedFolders.Count > 0)
                    {
                        ReportError(progressCallback, directoryPath,
                            new IOException("The folder changed while it was erased, so it is not deleted: " + directoryPath));
                        failed = true;
                    }
                }

                if (failed)
                {
                    return false;
                }

                // Folder streams are wiped only once the recheck has passed; file streams were
                // already wiped through each file's own handle.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    foreach (string subdirectory in walk.Directories)
                    {
                        WipeAlternateDataStreams(subdirectory, fillMethods);
                    }

                    WipeAlternateDataStreams(directoryPath, fillMethods);
                }

                // The folder is renamed before deletion unless cloud-only content was removed from
                // it or the folder itself is cloud-backed; in those cases it is deleted under its
                // own name.
                string deletePath = directoryPath;

                if (!cloudContentDeleted && !IsCloudDirectory(directoryPath))
                {
                    deletePath = ScrambleDirectoryName(directoryPath);
                }

                // Walk paths still point under the old name, so each is rebased onto deletePath,
                // e.g. /data/a/b becomes /ZZZZZZZZ/a/b after the root moved to /ZZZZZZZZ;
                // read-only is cleared so the recursive delete can remove it.
                foreach (string subdirectory in walk.Directories)
                {
                    ClearReadOnlyAttribute(Path.Combine(deletePath, Path.GetRelativePath(directoryPath, subdirectory)));
                }

                ClearReadOnlyAttribute(deletePath);
                Directory.Delete(deletePath, true);

                // Followed directory link targets lie outside the folder, so their read-only flags
                // are cleared separately before they are deleted.
                foreach (FollowedLink directoryLink in directoryLinks)
                {
                    if (directoryLink.TargetAlreadyIncluded)
                    {
                        continue;
                    }

                    foreach (string targetDirectory in directoryLink.Directories)
                    {
                        ClearReadOnlyAttribute(targetDirectory);
                    }

                    ClearReadOnlyAttribute(directoryLink.TargetPath);
                }

                // Targets are deleted in reverse order of discovery; a failure returns false at
                // this point, after the main folder is already gone.
                for (int index = directoryLinks.Count - 1; index >= 0; index--)
                {
                    FollowedLink directoryLink = directoryLinks[index];

                    if (directoryLink.TargetAlreadyIncluded || !Directory.Exists(directoryLink.TargetPath))
                    {
                        continue;
                    }

                    try
                    {
                        DeleteEmptiedTree(directoryLink.TargetPath, directoryLink.Directories);
                    }
                    catch (Exception targetException)
                    {
                        ErrorHandler?.Invoke(targetException, "Failed to delete followed link target: " + directoryLink.TargetPath);
                        ReportError(progressCallback, directoryLink.TargetPath, targetException);
                        return false;
                    }
                }

                progressCallback?.Invoke(new EraseProgressData
                {
                    ProcessStep = EraseProgressData.ProcessingStep.EraseComplete,
                    IsStepChange = true,
                    Progress = 100
                });

                return true;
            }
            catch (Exception ex)
            {
                ErrorHandler?.Invoke(ex, "Failed to wipe directory: " + directoryPath);
                ReportError(progressCallback, directoryPath, ex);
                return false;
            }
        }

        /// <summary>
        /// The folder counts as cloud-backed if either detector check says so.
        /// </summary>
        private static bool IsCloudDirectory(string directoryPath)
        {
            return CloudFileDetector.IsContentNotLocal(directoryPath) || CloudFileDetector.IsCloudFile(directoryPath);
        }

        /// <summary>
        /// Draws one random byte per character; e.g. byte 40 gives 40 % 36 = 4, the fifth
        /// character, 'E'.
        /// </summary>
        private static string GenerateRandomName(int length)
        {
            char[] name = new char[length];
            Span<byte> randomBytes = stackalloc byte[length];
            RandomNumberGenerator.Fill(randomBytes);

            for (int index = 0; index < length; index++)
            {
                name[index] = RandomNameCharacters[randomBytes[index] % RandomNameCharacters.Length];
            }

            return new string(name);
        }

        /// <summary>
        /// Best effort: every exception is swallowed and the flag may stay set.
        /// </summary>
        private static void ClearReadOnlyAttribute(string path)
        {
            try
            {
                FileAttributes attributes = File.GetAttributes(path);

                if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// On Windows the flag is read and changed through LinkFreeFile handles; a second handle
        /// with write-attributes access is opened only when the first handle shows the flag set.
        /// Every exception is swallowed.
        /// </summary>
        private static void ClearReadOnlyOfFile(string path)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                ClearReadOnlyAttribute(path);
                return;
            }

            try
            {
                using (SafeFileHandle readHandle = LinkFreeFile.Open(path, AccessReadAttributes, ShareAll, false, true))
                {
                    if ((LinkFreeFile.GetAttributes(readHandle) & FileAttributes.ReadOnly) == 0)
                    {
                        return;
                    }
                }

                using (SafeFileHandle writeHandle = LinkFreeFile.Open(path,
                    AccessReadAttributes | AccessWriteAttributes, ShareAll, false, true))
                {
                    FileAttributes attributes = LinkFreeFile.GetAttributes(writeHandle);

                    if ((attributes & FileAttributes.ReadOnly) != 0)
                    {
                        LinkFreeFile.SetAttributes(writeHandle, attributes & ~FileAttributes.ReadOnly);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Removes one name only. On Windows it marks the open handle for deletion, passing true
        /// only when the file has other names and is read-only; elsewhere File.Delete unlinks the
        /// path.
        /// </summary>
        private static void DeleteName(string fileName, bool hasOtherNames)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                using (SafeFileHandle handle = LinkFreeFile.Open(fileName,
                    AccessDelete | AccessReadAttributes, ShareAll, false, true))
                {
                    bool readOnly = (LinkFreeFile.GetAttributes(handle) & FileAttributes.ReadOnly) != 0;
                    LinkFreeFile.MarkForDeletion(handle, hasOtherNames & readOnly);
                }
            }
            else
            {
                File.Delete(fileName);
            }
        }

        /// <summary>
        /// Deletes a single folder or folder link entry without recursing; on Windows this goes
        /// through a handle marked for deletion.
        /// </summary>
        private static void DeleteFolderItself(string path)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                Directory.Delete(path);
                return;
            }

            using (SafeFileHandle handle = LinkFreeFile.Open(path,
                AccessDelete | AccessReadAttributes, ShareAll, true, true))
            {
                LinkFreeFile.MarkForDeletion(handle, false);
            }
        }

        /// <summary>
        /// Deletes the longest paths first, so a child goes before its parent, e.g. /t/a/b, then
        /// /t/a, then /t. Folders that are already gone are skipped.
        /// </summary>
        private static void DeleteEmptiedTree(string root, IEnumerable<string> subdirectories)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                Directory.Delete(root, true);
                return;
            }

            foreach (string subdirectory in subdirectories.OrderByDescending(folder => folder.Length))
            {
                if (Directory.Exists(FileSystemLinks.ExactPath(subdirectory)))
                {
                    DeleteFolderItself(subdirectory);
                }
            }

            DeleteFolderItself(root);
        }

        /// <summary>
        /// Overwrites, wipes streams, renames and marks the file for deletion through one handle
        /// opened with FileShare.None, so the checks and the writes apply to the same file. On
        /// cancellation it returns false and leaves the file partly overwritten under its own name;
        /// errors throw to WipeFileInternal.
        /// </summary>
        private static bool EraseThroughHandle(string fileName, string ioPath, List<IFillMethod> fillMethods,
            byte[] buffer, EraseProgressCallback progressCallback, ref long fileSize)
        {
            using (SafeFileHandle handle = LinkFreeFile.Open(ioPath,
                AccessDelete | AccessWriteAttributes | AccessReadAttributes | AccessWriteData,
                FileShare.None, false, false))
            {
                var (length, hardLinks) = LinkFreeFile.GetSizeAndLinks(handle);

                // Checked again through the handle because a name could have been added after
                // HasMultipleHardLinks ran.
                if (hardLinks > 1u)
                {
                    throw new IOException("The file has further names (hard links) now, so it is not overwritten: " + fileName);
                }

                // Written back through ref so the completion report shows the length actually
                // overwritten.
                fileSize = length;

                if (!OverwritePasses(length, fillMethods, buffer,
                    (count, offset) => RandomAccess.Write(handle, buffer.AsSpan(0, count), offset),
                    () => LinkFreeFile.Flush(handle), progressCallback, fileName))
                {
                    return false;
                }

                // Streams are wiped only after every main pass has completed.
                WipeStreamsOf(handle, fillMethods, buffer);
                ScrambleOpenFile(handle, ioPath);
                LinkFreeFile.MarkForDeletion(handle, false);
                return true;
            }
        }

        /// <summary>
        /// Runs each fill method as one full pass over size bytes in buffer-sized chunks, flushing
        /// after every pass and before returning on cancellation. E.g. size 150000 with a 65536
        /// buffer writes 65536, 65536 and 18928 bytes per pass, reporting 43, 87 and 100 percent.
        /// Size 0 writes nothing but still flushes once per pass.
        /// </summary>
        private static bool OverwritePasses(long size, List<IFillMethod> fillMethods, byte[] buffer,
            Action<int, long> write, Action flush, EraseProgressCallback progressCallback, string itemName)
        {
            for (int pass = 0; pass < fillMethods.Count; pass++)
            {
                long position = 0L;

                while (position < size)
                {
                    int count = (int)Math.Min(buffer.Length, size - position);
                    fillMethods[pass].Fill(buffer, 0, count);
                    write(count, position);
                    position += count;

                    // A null item name marks a stream wipe: no progress is reported and it cannot
                    // be cancelled.
                    if (itemName == null)
                    {
                        continue;
                    }

                    // Inside the loop size is above 0, so the percentage never divides by zero.
                    bool? proceed = progressCallback?.Invoke(new EraseProgressData
                    {
                        ProcessStep = EraseProgressData.ProcessingStep.Erase,
                        ItemName = itemName,
                        PassCurrent = pass + 1,
                        PassTotal = fillMethods.Count,
                        Progress = (int)(position * 100d / size),
                        ItemCurrent = 1,
                        ItemTotal = 1
                    });

                    // Only an explicit false cancels; a null result from a missing callback keeps
                    // going.
                    if (proceed == false)
                    {
                        flush();
                        return false;
                    }
                }

                flush();
            }

            return true;
        }

        /// <summary>
        /// Always returns false, so callers can return its result directly.
        /// </summary>
        private static bool ReportCancelledPartlyOverwritten(EraseProgressCallback progressCallback, string fileName)
        {
            progressCallback?.Invoke(new EraseProgressData
            {
                ProcessStep = EraseProgressData.ProcessingStep.Erase,
                ItemName = fileName,
                IsError = true,
                Win32Error = ErrorCancelledPartlyOverwritten
            });

            return false;
        }

        /// <summary>
        /// Each named stream of the open item gets its own handle and the same passes, without
        /// progress reports or cancellation.
        /// </summary>
        private static void WipeStreamsOf(SafeFileHandle item, List<IFillMethod> fillMethods, byte[] buffer)
        {
            foreach (string streamName in LinkFreeFile.GetStreamNames(item))
            {
                using (SafeFileHandle stream = LinkFreeFile.OpenStream(item, streamName,
                    AccessReadAttributes | AccessWriteData))
                {
                    var (streamSize, _) = LinkFreeFile.GetSizeAndLinks(stream);

                    OverwritePasses(streamSize, fillMethods, buffer,
                        (count, offset) => RandomAccess.Write(stream, buffer.AsSpan(0, count), offset),
                        () => LinkFreeFile.Flush(stream), null, null);
                }
            }
        }

        /// <summary>
        /// Renames through the handle in two steps: first to a random name, then to ZZZZZZZZ.ZZZ,
        /// or to ZZZZZZZZ_ plus four random characters if that fails. If the first rename fails the
        /// file keeps its name; exceptions go only to ErrorHandler.
        /// </summary>
        private static void ScrambleOpenFile(SafeFileHandle handle, string filePath)
        {
            try
            {
                string extension = Path.GetExtension(filePath);
                // E.g. report.docx gives an 8-character name and a 4-character extension; a name
                // without an extension still gets 3 extension characters.
                int nameLength = Math.Max(8, Path.GetFileNameWithoutExtension(filePath).Length);
                int extensionLength = Math.Max(3, extension.Length > 0 ? extension.Length - 1 : 0);

                if (!LinkFreeFile.TryRename(handle, GenerateRandomName(nameLength) + "." + GenerateRandomName(extensionLength)))
                {
                    return;
                }

                if (!LinkFreeFile.TryRename(handle, "ZZZZZZZZ.ZZZ"))
                {
                    LinkFreeFile.TryRename(handle, "ZZZZZZZZ_" + GenerateRandomName(4) + ".ZZZ");
                }
            }
            catch (Exception ex)
            {
                ErrorHandler?.Invoke(ex, "Failed to scramble filename: " + filePath);
            }
        }

        private static void ReportLinkRemoved(EraseProgressCallback progressCallback, string linkPath)
        {
            progressCallback?.Invoke(new EraseProgressData
            {
                ProcessStep = EraseProgressData.ProcessingStep.EraseComplete,
                IsStepChange = true,
                IsItemDone = true,
                Outcome = EraseOutcome.LinkRemoved,
                ItemName = linkPath,
                ItemDoneSize = 0L,
                Progress = 100
            });
        }

        private static void ReportLinkFollowed(EraseProgressCallback progressCallback, FollowedLink link)
        {
            progressCallback?.Invoke(new EraseProgressData
            {
                ProcessStep = EraseProgressData.ProcessingStep.EraseComplete,
                IsStepChange = true,
                IsItemDone = true,
                Outcome = EraseOutcome.LinkFollowed,
                ItemName = link.LinkPath,
                LinkTarget = link.TargetPath,
                ItemDoneSize = 0L,
                Progress = 100
            });
        }

        /// <summary>
        /// Reports a run with ItemTotal 0 around removing the single link entry, so callers see the
        /// same start and completion steps as for a walked folder.
        /// </summary>
        private static bool DeleteDirectoryLink(string linkPath, EraseProgressCallback progressCallback)
        {
            progressCallback?.Invoke(new EraseProgressData
            {
                ProcessStep = EraseProgressData.ProcessingStep.EraseStart,
                IsStepChange = true,
                ItemTotal = 0
            });

            DeleteFolderItself(linkPath);
            ReportLinkRemoved(progressCallback, linkPath);

            progressCallback?.Invoke(new EraseProgressData
            {
                ProcessStep = EraseProgressData.ProcessingStep.EraseComplete,
                IsStepChange = true,
                Progress = 100
            });

            return true;
        }

        /// <summary>
        /// Callback exceptions are swallowed because this runs inside catch blocks; the callback's
        /// return value is ignored.
        /// </summary>
        private static void ReportError(EraseProgressCallback progressCallback, string itemName, Exception ex)
        {
            if (progressCallback == null)
            {
                return;
            }

            try
            {
                progressCallback(new EraseProgressData
                {
                    ProcessStep = EraseProgressData.ProcessingStep.EraseComplete,
                    ItemName = itemName,
                    IsError = true,
                    Win32Error = ExtractWin32ErrorCode(ex)
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// HRESULTs of the form 0x8007xxxx wrap a Win32 code in their low 16 bits, e.g. 0x80070020
        /// gives 32. A zero code or any other HRESULT falls back to 5.
        /// </summary>
        private static int ExtractWin32ErrorCode(Exception ex)
        {
            uint hResult = (uint)ex.HResult;

            if ((hResult & 0xFFFF0000u) == 0x80070000u)
            {
                int code = (int)(hResult & 0xFFFFu);
                return code != 0 ? code : 5;
            }

            return 5;
        }

        /// <summary>
        /// Path-based counterpart of ScrambleOpenFile: moves the file to a random name, then to
        /// ZZZZZZZZ.ZZZ, or to a suffixed variant if that path already exists. Returns the path
        /// after the last successful move, so the caller can still delete the file.
        /// </summary>
        private static string ScrambleFileName(string filePath)
        {
            string currentPath = filePath;

            try
            {
                string directory = Path.GetDirectoryName(filePath);

                if (directory == null)
                {
                    return filePath;
                }

                string extension = Path.GetExtension(filePath);
                int nameLength = Math.Max(8, Path.GetFileNameWithoutExtension(filePath).Length);
                int extensionLength = Math.Max(3, extension.Length > 0 ? extension.Length - 1 : 0);

                string randomPath = Path.Combine(directory,
                    GenerateRandomName(nameLength) + "." + GenerateRandomName(extensionLength));
                File.Move(filePath, randomPath);
                currentPath = randomPath;

                string finalPath = Path.Combine(directory, "ZZZZZZZZ.ZZZ");

                if (Path.Exists(finalPath))
                {
                    finalPath = Path.Combine(directory, "ZZZZZZZZ_" + GenerateRandomName(4) + ".ZZZ");
                }

                File.Move(randomPath, finalPath);
                return finalPath;
            }
            catch (Exception ex)
            {
                ErrorHandler?.Invoke(ex, "Failed to scramble filename: " + filePath);
                return currentPath;
            }
        }

        /// <summary>
        /// Same two-step rename for a folder, without an extension; a folder with no parent keeps
        /// its path. The returned path is where WipeDirectory then deletes the folder.
        /// </summary>
        private static string ScrambleDirectoryName(string directoryPath)
        {
            string currentPath = directoryPath;

            try
            {
                string parent = Directory.GetParent(directoryPath)?.FullName;

                if (parent == null)
                {
                    return directoryPath;
                }

                int nameLength = Math.Max(8, new DirectoryInfo(directoryPath).Name.Length);
                string randomPath = Path.Combine(parent, GenerateRandomName(nameLength));
                Directory.Move(directoryPath, randomPath);
                currentPath = randomPath;

                string finalPath = Path.Combine(parent, "ZZZZZZZZ");

                if (Path.Exists(finalPath))
                {
                    finalPath = Path.Combine(parent, "ZZZZZZZZ_" + GenerateRandomName(4));
                }

                Directory.Move(randomPath, finalPath);
                return finalPath;
            }
            catch (Exception ex)
            {
                ErrorHandler?.Invoke(ex, "Failed to scramble directory name: " + directoryPath);
                return currentPath;
            }
        }

        /// <summary>
        /// Opens the folder only to enumerate its streams; WipeStreamsOf opens each stream with
        /// write access through its own handle.
        /// </summary>
        private static void WipeAlternateDataStreams(string path, List<IFillMethod> fillMethods)
        {
            using (SafeFileHandle handle = LinkFreeFile.Open(path, AccessReadAttributes, ShareAll, true, true))
            {
                WipeStreamsOf(handle, fillMethods, new byte[DefaultBufferSize]);
            }
        }
    }

    /// <summary>
    /// Selects the passes EraseMethodFactory.CreateFillMethods builds; their count becomes
    /// PassTotal in progress reports.
    /// </summary>
    public enum EraseMethod
    {
        Zeros,
        Nsa3,
        Nsa7,
        Bsi,
        Gutmann,
        Random,
        Solid,
        /// <summary>
        /// Nothing is overwritten or deleted. It has no fill passes, so it is handled before
        /// <see cref="EraseMethodFactory.CreateFillMethods"/> and never reaches it.
        /// </summary>
        NoErasure
    }

    /// <summary>
    /// Reported per item in completion data. OverwrittenLocationNotGuaranteed still means all
    /// passes ran; DeletedCloudOnly, LinkRemoved and HardLinkNameRemoved mean no data was
    /// overwritten; LinkFollowed marks a link entry removed after its target was wiped or skipped.
    /// </summary>
    public enum EraseOutcome
    {
        Overwritten,
        DeletedCloudOnly,
        LinkRemoved,
        HardLinkNameRemoved,
        LinkFollowed,
        OverwrittenLocationNotGuaranteed
    }

    /// <summary>
    /// Returning false during an overwrite cancels it; returns from start, completion and error
    /// reports are ignored here, though WipeDirectory's wrapper records any false as cancellation.
    /// </summary>
    public delegate bool EraseProgressCallback(EraseProgressData data);

    public interface IFillMethod
    {
        /// <summary>
        /// Must write length bytes starting at offset; OverwritePasses calls it with offset 0 and
        /// at most the buffer length.
        /// </summary>
        void Fill(byte[] buffer, int offset, int length);

        bool IsConstantBetweenRuns { get; }
    }
}
