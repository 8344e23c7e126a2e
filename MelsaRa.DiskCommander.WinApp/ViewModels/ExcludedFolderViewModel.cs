/*
 * Wraps one excluded folder string for display, with Path simply returning ExcludedFolder.
 */
using MelsaRa.Shared.Lib.UI.MVVM;

namespace MelsaRa.DiskCommander.WinApp.ViewModels;

public class ExcludedFolderViewModel : ObservableObject
{
    public string Path
    {
        get
        {
            return ExcludedFolder;
        }
    }

    public string ExcludedFolder { get; set; } = string.Empty;

}
