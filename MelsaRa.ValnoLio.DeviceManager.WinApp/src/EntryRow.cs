/*
 * Wraps one service entry for list display. The kind, start and dependency texts are built once in
 * the constructor, and the snapshot is used only to turn dependency names into display names. The
 * other properties read through to the entry on each access.
 */
using System.Linq;

namespace MelsaRa.ValnoLio.DeviceManager.WinApp;

/// <summary>
/// UI adapter over <see cref="ServiceEntry"/>.
/// </summary>
public sealed class EntryRow
{
    public EntryRow(ServiceEntry entry, ServiceSnapshot snapshot)
    {
        Entry = entry;
        KindText = Loc.Kind(entry);
        StartText = Loc.StartText(entry);

        // Dependencies in readable form – a name the snapshot knows becomes its
        // display name, any other name stays raw.
        DependsOn = string.Join(", ",
            entry.DependOnService
                 .Select(n => snapshot.Find(n)?.DisplayName ?? n)
                 .Concat(entry.DependOnGroup));
    }

    public ServiceEntry Entry { get; }

    public string Name => Entry.DisplayName;

    public string KindText { get; }

    public string StartText { get; }

    public string Description  => Entry.Description;

    public string DependsOn { get; }

    public string LogOnAs => Entry.LogOnAs ?? "";
    /// <summary>
    /// Only a known start type of Disabled counts; without HasKnownStart the row never shows as
    /// disabled.
    /// </summary>
    public bool IsDisabled => Entry.HasKnownStart && Entry.Start == StartType.Disabled;

    public bool FileMissing => Entry.FileMissing;

    internal bool Matches(string search)
    {
        if (search.Length == 0)
        {
            return true;
        }

        // Display name and description compare by current culture, service name and file path
        // ordinally, all ignoring case; a null File is simply no match.
        return Entry.DisplayName.Contains(search, StringComparison.CurrentCultureIgnoreCase)
            || Entry.Name.Contains(search, StringComparison.OrdinalIgnoreCase)
            || Entry.Description.Contains(search, StringComparison.CurrentCultureIgnoreCase)
            || (Entry.File?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false);
    }
}
