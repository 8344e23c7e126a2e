using System;
using System.Collections.Generic;
using System.Linq;
using MelsaRa.ValnoLio.Offline;
using Registry;
using Registry.Abstractions;

namespace MelsaRa.ValnoLio.DeviceManager;

/// <summary>
/// Writes the one thing Device Manager changes to an offline service or driver: its start type.
/// </summary>
public static class StartTypeWriter
{
    /// <summary><c>REG_DWORD</c> - the only value type a start type is ever stored as.</summary>
    private const uint RegDword = 4;

    /// <summary>
    /// Sets the start type of the entries of this snapshot, and verifies what was written by reading
    /// the rewritten hive back.
    /// </summary>
    /// <exception cref="HiveWriteRefused">
    /// One of the entries changed since it was read.
    /// </exception>
    public static HiveWriteResult SetStart(ServiceSnapshot snapshot, IReadOnlyCollection<ServiceEntry> entries, StartType start, Func<DateTime>? clock = null, Func<string, IHiveFileEditor>? openHive = null)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(entries);

        // A cast number such as 7 is not one of the five start types and is rejected before any
        // hive is touched.
        if (!Enum.IsDefined(start))
        {
            throw new ArgumentOutOfRangeException(nameof(start), start, "Not a start type.");
        }

        // Before anything is written: 0 and 1 are start types of drivers - a service can not be
        // given them.
        ServiceEntry? refused = entries.FirstOrDefault(e => !e.Allows(start));

        if (refused is not null)
        {
            return Refused(snapshot, $"'{refused.Name}' is a service: Boot and System are start types of drivers.");
        }

        // Nothing to change: no hive is written, and the result says so instead of claiming a write
        // that did not happen.
        var changing = entries.Where(e => e.StartValue != (uint)start).ToList();

        // Entries that already have the start type are left out, so only real changes reach the
        // hive and the change list.
        if (changing.Count == 0)
        {
            return Refused(snapshot, "Nothing to change: the start type is set already.");
        }

        return HiveWriter.Write(
            snapshot.SystemHive,
            reg => Apply(reg, snapshot.ControlSet, changing, start),
            (_, rewritten) => Verify(rewritten, snapshot.ControlSet, changing, start),
            clock,
            openHive);
    }

    /// <summary>The key <c>Start</c> lives in: the control set in use, and
    /// <c>Services</c> below it.</summary>
    public static string KeyPath(string controlSet, string name) => $@"{controlSet}\Services\{name}";

    /// <summary>
    /// Writes the start type, after comparing what is in the hive to what the snapshot says it was.
    /// </summary>
    /// <returns>
    /// What was changed, in terms of the key names.
    /// </returns>
    /// <exception cref="HiveWriteRefused">
    /// A key's start type is missing or different from what the snapshot says it was - the hive changed
    /// between reading and writing, and rewriting it is not safe any more.
    /// </exception>
    private static List<string> Apply(IHiveFileEditor reg, string controlSet, List<ServiceEntry> entries, StartType start)
    {
        var changed = new List<string>();

        foreach (var entry in entries)
        {
            string path = KeyPath(controlSet, entry.Name);

            (uint type, byte[] data)? current = reg.GetValue(path, "Start");

            // A Start value stored as another type, or shorter than four bytes, counts as missing,
            // so a hive that no longer matches the snapshot is refused instead of overwritten.
            if (current is not (RegDword, { Length: >= 4 } start4))
            {
                throw new HiveWriteRefused($"'{entry.Name}' has no start type in {controlSet} any more - read the installation again.");
            }

            uint before = BitConverter.ToUInt32(start4, 0);

            // Every entry is checked before its own write, and a refusal throws out of the whole
            // edit, so a later mismatch also stops the values already set.
            if (before != entry.StartValue)
            {
                throw new HiveWriteRefused($"The start type of '{entry.Name}' changed since it was read ({entry.StartValue} -> {before}) - read the installation again.");
            }

            // The value is written little-endian as four bytes, the layout BitConverter gives on
            // the platforms .NET runs on; Manual becomes 03 00 00 00.
            reg.SetValue(path, "Start", RegDword, BitConverter.GetBytes((uint)start));

            changed.Add($"{entry.Name}: Start {entry.StartValue} -> {(uint)start}");
        }

        return changed;
    }

    /// <summary>
    /// Reads back what was written: every key asked about has to have the new start type.
    /// </summary>
    private static string? Verify(string rewritten, string controlSet, List<ServiceEntry> entries, StartType start)
    {
        // The rewritten file is opened fresh, so the check sees what is on disk and not the
        // editor's copy.
        var reg = new RegistryHiveOnDemand(rewritten);

        foreach (var entry in entries)
        {
            uint? written = ServiceDatabase.Dword((reg.GetKey(KeyPath(controlSet, entry.Name))?.Values.ToArray()) ?? [], "Start");

            // A missing key or Start value gives null here, which never equals the new type and so
            // fails the check.
            if (written != (uint)start)
            {
                return $"'{entry.Name}' does not have the new start type";
            }
        }

        return null;
    }

    /// <summary>A refused write, in the shape <see cref="HiveWriter"/> uses for everything it refuses.</summary>
    private static HiveWriteResult Refused(ServiceSnapshot snapshot, string why) => new(snapshot.SystemHive, false, null, [], why, null);
}
