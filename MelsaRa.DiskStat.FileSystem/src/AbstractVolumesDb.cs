/*
 * Adds one virtual volume for each analysis database that yields a drive record, numbering the
 * volumes from the collection's ID counter.
 */
using MelsaRa.DiskStat.FileSystem.Database;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.DiskStat.FileSystem
{
    public class AbstractVolumesDb : AbstractVolumes
    {
        public void InitVirtualDrives(List<string> analysisFilePaths)
        {
            Internals.Log?.Debug("InitVirtualDrives");

            if (analysisFilePaths.Count > 0)
            {
                // init virtualdrive list from analysisFilePaths
                foreach (var virtualDrive in VirtualDrives.GetAllDrives(analysisFilePaths))
                {
                    var abstractVolume = new AbstractVolumeDb(null, virtualDrive)
                    { 
                        ID = ++ID
                    };
                    Add(abstractVolume);
                }
            }
        }
    }
}
