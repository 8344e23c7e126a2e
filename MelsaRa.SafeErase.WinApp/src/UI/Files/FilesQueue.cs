using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Resources.Properties;

namespace MelsaRa.SafeErase.WinApp.UI.Files;

/// <summary>What the Files and folders page queues when the user starts.</summary>
public static class FilesQueue
{
    /// <summary>Replaces the queue with one task that erases the paths, a folder with all it holds.</summary>
    public static void Queue(IEnumerable<string> paths)
    {
        List<string> chosen = [.. paths];
        TasksToExecute.Clear();
        TasksToExecute.Add(new TraceFilesTask("FilesFolders", Strings.Nav_FilesFolders, () => chosen));
    }
}
