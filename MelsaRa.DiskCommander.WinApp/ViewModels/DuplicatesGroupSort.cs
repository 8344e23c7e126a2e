using System.Diagnostics.CodeAnalysis;

namespace MelsaRa.DiskCommander.WinApp.ViewModels;

/// <summary>
/// Group-list sort: by wasted space, by file name, or by copies.
/// </summary>
[SuppressMessage("Naming", "CA1720:Identifier contains type name", Justification = "S1P enum parity")]
public enum DuplicatesGroupSort
{
    /// <summary>
    /// Order the group list by wasted space, name or number of copies.
    /// </summary>
    WastedSpace,
    Name,
    Copies,
}
