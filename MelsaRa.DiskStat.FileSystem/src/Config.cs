/*
 * Holds the folder where analysis databases are kept. DatabaseFiles lists the bare names of that
 * folder's .oods files, sorted by name. The folder is read afresh on each access of DatabaseFiles,
 * so set DatabasePath before reading it.
 */
namespace MelsaRa.DiskStat.FileSystem
{
    public static class Config
    {
        public const string DatabaseFilenameExtension = "oods";
        public static string DatabasePath { get; set; } = string.Empty;
        public static List<string> DatabaseFiles
        {
            get
            {
                List<string> files = new List<string>();
                DirectoryInfo dirInfo = new DirectoryInfo(DatabasePath);
                var analysisFiles = dirInfo.GetFiles("*." + DatabaseFilenameExtension).OrderBy(p => p.Name);
                foreach (var fileInfo in analysisFiles)
                {
                    files.Add(fileInfo.Name);
                }
                return files;
            }
        }
    }
}
