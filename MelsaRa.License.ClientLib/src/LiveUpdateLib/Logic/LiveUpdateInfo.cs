namespace MelsaRa.License.LiveUpdateLib.Logic;

/// <summary>What the live update asks of the program while it downloads and installs a new version.</summary>
public static class LiveUpdateInfo
{
    public enum DownloadRequestEnum
    {
        ShowWindow,
        HideWindow,
        ShutdownApp
    }
}
