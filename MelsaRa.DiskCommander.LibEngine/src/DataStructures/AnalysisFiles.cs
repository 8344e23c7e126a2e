using System.Collections.Generic;

namespace MelsaRa.DiskCommander.LibEngine.DataStructures
{
    /// <summary>
    /// AnalysisFiles is a container to store path strings.
    /// </summary>
    [System.Serializable]
    public class AnalysisFiles : List<string>
    {
    }
}
