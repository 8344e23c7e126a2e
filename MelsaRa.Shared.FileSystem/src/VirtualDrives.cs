/*
 * Turns a list of analysis database paths into VirtualDrives. Each database is opened only long
 * enough to read its first volume row, which is then tagged with the path it came from. Databases
 * that cannot be read or hold no volume are skipped, so the result can be shorter than the input
 * and is never null.
 */
using MelsaRa.Shared.Lib.Base.Logging;
using System;
using System.Collections.Generic;

namespace MelsaRa.Shared.FileSystem
{
    public class VirtualDrives
    {
        public static List<VirtualDrive> GetAllDrives(List<string> analysisFilePaths)
        {
            List<VirtualDrive> virtualDrives = new List<VirtualDrive>();
            try
            {
                Lib.Base.Logging.Internals.Log?.Debug("GetAllDrives");

                foreach (string fullPath in analysisFilePaths)
                {
                    // The inner catch drops one file's failure so the remaining paths are still
                    // loaded.
                    try
                    {
                        VirtualDrive virtualDrive = LoadOneDrive(fullPath);
                        if (virtualDrive != null)
                        {
                            virtualDrives.Add(virtualDrive);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                Lib.Base.Logging.Internals.Log?.Error("GetAllDrives", ex);
            }

            return virtualDrives;
        }

        public static VirtualDrive LoadOneDrive(string fullPath)
        {
            Lib.Base.Logging.Internals.Log?.Debug($"FileDatabase: {fullPath}");
            try
            {
                using (Database.FileDatabase database = new Database.FileDatabase(fullPath))
                {
                    List<VirtualDrive> virtualDrives = database.FindVolumes();
                    foreach (VirtualDrive virtualDrive in virtualDrives)
                    {
                        Lib.Base.Logging.Internals.Log?.Debug($"VirtualDriveList: DateCreated={virtualDrive.DateCreated}");
                        // This path is what later lets VirtualFiles reopen the database to list
                        // folders.
                        virtualDrive.DatabasePath = fullPath;
                        // only one volume in the database
                        return virtualDrive;
                    }
                }
            }
            catch (Exception ex)
            {
                Lib.Base.Logging.Internals.Log?.Error("FileDatabase", ex);
            }

            // Reached when the database has no volume row, or when opening or reading it throws.
            return null;
        }
    }
}
