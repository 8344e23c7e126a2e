/*
 * Names the states the app can be in; Idle is value zero.
 */
namespace MelsaRa.DiskStat.WinApp.Logic
{
    public enum ApplicationState
    {
        Idle,
        Scanning,
        Analyzing,
        SearchingDuplicates,
        FileOperation,
        Searching
    }
}
