namespace MelsaRa.SafeErase.WinApp;

/// <summary>The pages <see cref="MainWindow.NavigateTo"/> can show.</summary>
public enum NavTarget
{
    Start,
    FilesFolders,
    FreeSpace,
    Drives,
    Privacy,
    FortressMode,
    Tools,
}
