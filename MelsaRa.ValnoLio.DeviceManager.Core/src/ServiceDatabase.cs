/*
 * Reads the services and drivers of an offline Windows installation from its registry hive files.
 * Read loads the SYSTEM hive and picks its control set, then reads the Program Files folders from
 * the SOFTWARE hive if that file exists, since the TargetPaths built from them must be ready
 * before any entry is read. ReadEntry turns each Services subkey into a ServiceEntry, and one
 * shared IndirectStrings instance resolves display names and descriptions for all of them.
 * Problems with single entries or with the SOFTWARE hive become warnings, but a SYSTEM hive
 * without a control set stops the read.
 */
using System.Linq;
using Registry;
using Registry.Abstractions;
using MelsaRa.ValnoLio.Offline;

namespace MelsaRa.ValnoLio.DeviceManager;

/// <summary>
/// The services and drivers registered in a foreign system's SYSTEM hive.
///
/// HKLM\SYSTEM\&lt;CurrentControlSet&gt;\Services holds one key per service or driver:
/// Start (0=boot, 1=system, 2=automatic, 3=manual, 4=disabled), Type (1=kernel driver,
/// 2=file system driver, 8=recognizer driver, any higher bit set = service),
/// ErrorControl, ImagePath and - for services - ObjectName and Group. Optional services
/// may carry a DelayedAutostart and a TriggerInfo subkey. The control set to use is named
/// by HKLM\SYSTEM\Select\Current.
/// </summary>
public static class ServiceDatabase
{
    public const string ServicesKey = "Services";

    /// <summary>
    /// Fails only when the SYSTEM hive cannot be loaded or has no control set. All other problems
    /// are returned as warnings in the snapshot.
    /// </summary>
    public static ServiceSnapshot Read(
        string windowsDirectory, IEnumerable<string>? languages = null)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(windowsDirectory);
        // Normalizes the folder so that later paths join cleanly: "D:\Windows\" becomes
        // "D:\Windows".
        windowsDirectory = System.IO.Path.GetFullPath(windowsDirectory).TrimEnd('\\');
        var config = System.IO.Path.Combine(windowsDirectory, "System32", "config");
        var systemPath = System.IO.Path.Combine(config, "SYSTEM");
        var warnings = new List<string>();

        // The principal hive: Windows stores names in UTF-16LE REG_SZ.
        var system = Load(systemPath, warnings);
        // ControlSet returns null only when neither Select\Current nor ControlSet001 leads to an
        // existing key.
        var controlSet = ControlSet(system) ??
            throw new System.IO.InvalidDataException(
                $"The SYSTEM hive '{systemPath}' has no control set - is this a Windows installation?");

        string? programFiles = null, programFilesX86 = null;
        var softwarePath = System.IO.Path.Combine(config, "SOFTWARE");
        // A missing SOFTWARE file leaves both folders null and adds no warning. Any exception
        // other than the three caught below ends Read.
        if(System.IO.File.Exists(softwarePath))
        {
            try
            {
                // The principal SOFTWARE hive of offline Windows: the Windows
                // CurrentVersion location.
                var software = Load(softwarePath, warnings);
                var current  = Values(software, "Microsoft\\Windows\\CurrentVersion");
                programFiles    = Text(current, "ProgramFilesDir");
                programFilesX86 = Text(current, "ProgramFilesDir (x86)");
            }
            catch(System.Exception exception) when(exception is System.IO.IOException ||
                                                   exception is System.UnauthorizedAccessException ||
                                                   exception is System.IO.InvalidDataException)
            {
                warnings.Add($"The SOFTWARE hive cannot be read ({exception.Message}); %ProgramFiles% is taken as \\Program Files.");
            }
        }
        var paths = new TargetPaths(windowsDirectory, programFiles, programFilesX86);

        var entries = new List<ServiceEntry>();
        // This path is relative to the hive root, for example "ControlSet001\Services".
        var servicesPath = $"{controlSet}\\{ServicesKey}";

        // The using block frees the modules that IndirectStrings loaded, but only after every
        // entry has been resolved. The modules stay cached between entries, so they are loaded
        // once.
        using(var strings = new IndirectStrings(paths, languages))
        {
            // A hive with no Services key yields an empty snapshot and no warning.
            var services = system.GetKey(servicesPath)?.SubKeys.Select(k => k.KeyName).ToList() ?? new List<string>();

            foreach(var name in services)
            {
                // Any exception from one entry becomes a warning, so one damaged key does not hide
                // the rest.
                try
                {
                    var entry = ReadEntry(system, $"{servicesPath}\\{name}", name, paths, strings);
                    if(entry is not null) entries.Add(entry);
                }
                catch(System.Exception exception)
                {
                    warnings.Add($"The entry '{name}' cannot be read: {exception.Message}");
                }
            }
        }

        // Entries are sorted by display name, which falls back to the key name, ignoring case.
        return new ServiceSnapshot(windowsDirectory, systemPath, controlSet,
                                   entries.OrderBy(e => e.DisplayName, System.StringComparer.OrdinalIgnoreCase).ToList(),
                                   warnings);
    }

    // Select\Current names the control set that was actually booted - the live one.
    internal static string? ControlSet(RegistryHiveOnDemand system)
    {
        // A missing or non-DWORD Current value, or 0, skips this step. For example, Current = 2 is
        // formatted with three digits as "ControlSet002", and it is used only if that key exists.
        if(Dword(Values(system, "Select"), "Current") is uint value && value > 0)
        {
            var named = $"ControlSet{value:000}";
            if(system.GetKey(named) is not null) return named;
        }
        return system.GetKey("ControlSet001") is not null ? "ControlSet001" : null;
    }

    private static ServiceEntry? ReadEntry(
        RegistryHiveOnDemand system, string path, string name,
        TargetPaths paths, IndirectStrings strings)
    {
        var key = system.GetKey(path);
        // A subkey that disappears between listing and reading gives null, and the entry is
        // dropped without a warning.
        if(key is null) return null;
        var values = key.Values.ToArray();

        // Under HKLM\SYSTEM\<ControlSet>\Services\<Name>\Start and Type are numeric registry values.
        if(!(Dword(values, "Start") is uint start)) return null;   // not a service or driver entry

        var type    = Dword(values, "Type");
        var image   = Text(values, "ImagePath");
        var logOnAs = Text(values, "ObjectName");
        // Classify falls back on ImagePath and ObjectName when Type is missing or has no usable
        // bits.
        var kind    = Classify(type, image, logOnAs);
        var file    = paths.ImageFile(image, name, kind);

        // svchost.exe shares its binary between many - ServiceDll in the Parameters subkey names the real one
        string? serviceDll = null;
        // The ServiceDll in the Parameters subkey wins over one on the service key itself. The
        // file is replaced only when MapRecorded returns a path.
        if(kind == EntryKind.Service && file is not null &&
           System.IO.Path.GetFileName(file).Equals("svchost.exe", System.StringComparison.OrdinalIgnoreCase))
        {
            serviceDll = Text(Values(system, $"{path}\\Parameters"), "ServiceDll")
                      ?? Text(values, "ServiceDll");
            if(paths.MapRecorded(serviceDll) is { } mapped) file = mapped;
        }

        // Resolve passes literal text through unchanged. It returns null for a reference it cannot
        // resolve, and the fields below fall back to the key name or to "".
        var display     = strings.Resolve(Text(values, "DisplayName"));
        var description = strings.Resolve(Text(values, "Description"));

        // DelayedAutoStart is set only when the DWORD is exactly 1. TriggerStart needs only the
        // TriggerInfo subkey to exist. LogOnAs is kept only for services.
        return new ServiceEntry(
            Name:             name,
            DisplayName:      string.IsNullOrWhiteSpace(display) ? name : display,
            Description:      description ?? "",
            Kind:             kind,
            Type:             type,
            StartValue:       start,
            DelayedAutoStart: Dword(values, "DelayedAutostart") == 1,
            TriggerStart:     key.SubKeys.Any(k => k.KeyName.Equals("TriggerInfo", System.StringComparison.OrdinalIgnoreCase)),
            ImagePath:        image,
            ServiceDll:       serviceDll,
            File:             file,
            FileMissing:      file is not null && !System.IO.File.Exists(file),
            LogOnAs:          kind == EntryKind.Service ? logOnAs : null,
            Group:            Text(values, "Group"),
            DependOnService:  Strings(values, "DependOnService"),
            DependOnGroup:    Strings(values, "DependOnGroup"));
    }

    internal static EntryKind Classify(uint? type, string? imagePath, string? logOnAs)
    {
        if(type is uint kind)
        {
            // Examples: 0x10 or 0x20 is a service, 1 or 2 is a driver. A value of 0, or one whose
            // only set bits are above 0xFFFF, passes both tests and falls through to the evidence
            // below.
            if((kind & 0xFFF0) != 0) return EntryKind.Service;       // any bit above the low four: a service
            if((kind & 0x000F) != 0) return EntryKind.Driver;
        }

        // no usable type value - fall back on the record's own evidence
        return imagePath?.Contains(".exe", System.StringComparison.OrdinalIgnoreCase) == true ||
               !string.IsNullOrWhiteSpace(logOnAs)
             ? EntryKind.Service : EntryKind.Driver;
    }

    // -- Registry hives -------------------------------------------------------------------

    private static RegistryHiveOnDemand Load(
        string path, List<string> warnings)
    {
        return MelsaRa.ValnoLio.Offline.HiveFile.Load(path, warnings,
            "hive", "is this a Windows installation?", "Is it the running Windows?");
    }

    /// <summary>
    /// A missing key gives an empty array, so Dword, Text and Strings then return null or an empty
    /// list instead of failing.
    /// </summary>
    private static KeyValue[] Values(RegistryHiveOnDemand hive, string path) => hive.GetKey(path)?.Values.ToArray() ?? System.Array.Empty<KeyValue>();

    /// <summary>
    /// Returns the first value whose name matches, ignoring case.
    /// </summary>
    private static KeyValue? Find(KeyValue[] values, string name) =>
        values.FirstOrDefault(v => string.Equals(v.ValueName, name, System.StringComparison.OrdinalIgnoreCase));

    internal static uint? Dword(KeyValue[] values, string name)
    {
        var value = Find(values, name);
        // The value needs a type containing DWORD after Norm and at least four bytes of data. Only
        // the first four bytes are read.
        return value is not null && Norm(value).Contains("DWORD") && value.ValueDataRaw is { Length: >= 4 } raw
               ? System.BitConverter.ToUInt32(raw, 0) : null;
    }

    internal static string? Text(KeyValue[] values, string name)
    {
        var value = Find(values, name);
        // REG_SZ ("REGSZ") and REG_EXPAND_SZ ("REGEXPANDSZ") pass, while REG_MULTI_SZ is rejected.
        // The text ends at its first NUL.
        if(value is null || !Norm(value).EndsWith("SZ") || Norm(value).Contains("MULTI"))
            return null;
        var raw  = value.ValueDataRaw ?? [];
        var text = Utf16(raw);
        var stop = text.IndexOf('\0');
        return stop < 0 ? text : text.Substring(0, stop);
    }

    internal static IReadOnlyList<string> Strings(KeyValue[] values, string name)
    {
        var value = Find(values, name);
        if(value is null || !Norm(value).EndsWith("SZ"))
            return System.Array.Empty<string>();
        var raw = value.ValueDataRaw ?? [];
        // Multi-strings are split at every NUL and empty pieces are dropped. A plain REG_SZ
        // therefore gives one item, and empty data gives none.
        return Utf16(raw).Split('\0').Where(s => s.Length > 0).ToList();
    }

    /// <summary>
    /// A null type becomes "", which fails every type test above.
    /// </summary>
    private static string Norm(KeyValue v) => (v.ValueType ?? "").Replace("_", "").ToUpperInvariant();

    /// <summary>
    /// An odd trailing byte is ignored: 7 bytes decode as 6 bytes, which is 3 characters.
    /// </summary>
    private static string Utf16(byte[] raw) => System.Text.Encoding.Unicode
        .GetString(raw, 0, raw.Length - raw.Length % 2);
}
