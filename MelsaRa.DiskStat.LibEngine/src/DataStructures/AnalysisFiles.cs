/*
 * A serializable list of file path strings with no added behavior.
 */
using System.Collections.Generic;

namespace MelsaRa.DiskStat.LibEngine.DataStructures
{
    [System.Serializable]
    public class AnalysisFiles : List<string>
    {
        public AnalysisFiles()
        {
        }
    }
}
