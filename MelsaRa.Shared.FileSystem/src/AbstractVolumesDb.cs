/*
 * Adds one virtual volume to the collection for each analysis database that yields a drive, and
 * numbers each volume from a running counter.
 */
using System.Collections.Generic;

namespace MelsaRa.Shared.FileSystem
{
    public class AbstractVolumesDb : AbstractVolumes
    {
        public void InitVirtualDrives(List<string> analysisFilePaths)
        {
            Lib.Base.Logging.Internals.Log?.Debug($"InitVirtualDrives");

            if (analysisFilePaths.Count > 0)
            {
                foreach (VirtualDrive virtualDrive in VirtualDrives.GetAllDrives(analysisFilePaths))
                {
                    // The right-hand ID resolves to the collection's own counter, which is
                    // incremented first; a counter at 2 gives the next volumes 3 and 4.
                    AbstractVolumeDb vol = new AbstractVolumeDb(null, virtualDrive)
                    {
                        ID = ++ID
                    };
                    Add(vol);
                }
            }
        }
    }
}
