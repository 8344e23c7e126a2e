namespace MelsaRa.DiskCommander.WinApp.Logic;

public enum ApplicationState
{
    /// <summary>
    /// Idle is 0, the default of an unset field.
    /// </summary>
    Idle, // App is idle. Analysis is available from the start page
    Scanning, // Scanning drives / folders to list all files and folders
    Analyzing, // Running charts etc. to analyze what's in the drives
    SearchingDuplicates, 
    FileOperation, // Copying, moving, deleting
    Searching, // Searching files / or folders
}
