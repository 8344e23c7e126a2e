/*
 * Turns analysis database files into VirtualDrive records, at most one per file. Files that fail
 * to open or hold no volume rows are left out, and errors are logged instead of thrown.
 */
using MelsaRa.DiskStat.FileSystem.Database;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.DiskStat.FileSystem
{
    public class VirtualDrives
    {
        public static List<VirtualDrive> GetAllDrives(List<string> analysisFilePaths)
        {
            var result = new List<VirtualDrive>();

            try
            {
                Internals.Log?.Debug("GetAllDrives");

                foreach (var filePath in analysisFilePaths)
                {
                    // A failure on one path is swallowed so the remaining paths are still tried.
                    try
                    {
                        var virtualDrive = LoadOneDrive(filePath);
                        if (virtualDrive != null)
                        {
                            result.Add(virtualDrive);
                        }
                    }
                    catch
                    {
                        // can not load analysisFilePath
                    }
                }
            }
            catch (Exception e)
            {
                Internals.Log?.Error(nameof(GetAllDrives), e);
            }

            return result;
        }

        /// <summary>
        /// Opens the database, returns its first volume row with DatabasePath set to this file, and
        /// closes the database on return. It returns null when there are no rows or when opening or
        /// reading throws.
        /// </summary>
        public static VirtualDrive? LoadOneDrive(string fullPath)
        {
            Internals.Log?.Debug($"FileDatabase: {fullPath}");

            try
            {
                using var database = new FileDatabase(fullPath);
                foreach (var virtualDrive in database.FindVolumes())
                {
                    Internals.Log?.Debug($"VirtualDriveList: DateCreated={virtualDrive.DateCreated}");

                    virtualDrive.DatabasePath = fullPath;
                    return virtualDrive;
                }
            }
            catch (Exception e)
            {
                Internals.Log?.Error(nameof(FileDatabase), e);
            }

            return null;
        }
    }
}
