/*
 * Builds the tree of system-report nodes and supplies the reader methods that fill each section.
 * Build returns six top-level nodes; each node or section pairs an id and a cost class with a
 * reader delegate that receives the shared report context, a section builder and a cancellation
 * token. Most readers query WMI through WmiQuery: as a flat table, as one group per instance, or
 * by collecting rows in a callback and writing them afterwards in a sorted order. Other readers
 * draw on engine snapshots, the registry, the Application event log, process module lists or
 * cfgmgr32 calls. Data used by several sections, the hardware resource assignments and the
 * security snapshot, is stored in the context under a string key, so each of those sections sees
 * the same values within one report.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace MelsaRa.DeskInfo.Lib.Engine;

/// <summary>The system report tree: the ordered nodes and the readers that fill their sections.</summary>
internal static class SystemReportCatalog
{
    /// <summary>Hard cap on rows exported per list, to bound archive size on hosts with huge histories.</summary>
    internal const int MaxErrorReports = 500;

    /// <summary>Window of crashes/hangs exported from the application event log.</summary>
    internal static readonly TimeSpan ErrorReportingPeriod = TimeSpan.FromDays(30);

    /// <summary>
    /// WMI namespace of the MSFT_PhysicalDisk and MSFT_Disk classes that ReadDisks queries,
    /// separate from root\CIMV2, which supplies the Win32_DiskDrive and Win32_DiskPartition rows
    /// for the same disks.
    /// </summary>
    private const string StorageNamespace = @"root\Microsoft\Windows\Storage";

    /// <summary>Shared-cache key of the hardware resource assignments read once per report.</summary>
    private const string ResourceAssignmentsKey = "HardwareResources.Assignments";

    /// <summary>
    /// Resolves a PnP device instance ID string to a device-node handle. HasForcedConfiguration
    /// treats any return value other than CrSuccess as a device without a forced configuration, not
    /// as an error. The Unicode character set passes the ID as UTF-16 to the W entry point.
    /// </summary>
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern uint CM_Locate_DevNodeW(out uint devInst, string deviceId, uint flags);

    /// <summary>
    /// Fetches the first logical configuration of the kind named by the flags for a device node.
    /// HasForcedConfiguration passes ForcedLogConf, so success means the device carries a forced
    /// configuration and a handle is returned in logConf.
    /// </summary>
    [DllImport("cfgmgr32.dll")]
    private static extern uint CM_Get_First_Log_Conf(out nint logConf, uint devInst, uint flags);

    /// <summary>
    /// Releases a handle returned by CM_Get_First_Log_Conf. HasForcedConfiguration calls it only
    /// after a successful fetch, because no handle exists when the fetch fails.
    /// </summary>
    [DllImport("cfgmgr32.dll")]
    private static extern uint CM_Free_Log_Conf_Handle(nint logConf);

    private const uint ForcedLogConf = 4; // CM_LOG_CONF_FORCED
    /// <summary>
    /// Return code of the cfgmgr32 calls that means success; every other value is read as a
    /// negative answer.
    /// </summary>
    private const uint CrSuccess = 0;

    #region Device classes

    /// <summary>
    /// Enumerates every device under a WMI class as one group per instance, titled when there is more
    /// than one. Each device's driver files follow it unless <paramref name="withDriver"/> is false.
    /// </summary>
    private static void ReadDeviceGroups(
        SystemReportContext context, SystemReportSectionBuilder builder, CancellationToken cancellationToken,
        string className, string titleProperty, IReadOnlyList<WmiColumn> properties, string? where = null,
        bool withDriver = true)
    {
        // Each device's title, column values and PnP ID are buffered here. That lets the groups be
        // sorted by title before any of them is written, so the order in which WMI returns
        // instances does not matter.
        var devices = new List<(string Title, SystemReportValue[] Values, string? DeviceId)>();
        // The two extra columns exist only so that BuildSelect adds the title property and
        // PNPDeviceID to the query. They are never written: the write loop walks properties, not
        // columns. Both are plain columns, so they never force a SELECT * on their own.
        var columns = new List<WmiColumn>(properties)
        {
            new("_Title", titleProperty, SystemReportValueKind.Text),
            new("_Pnp", "PNPDeviceID", SystemReportValueKind.Text)
        };

        // ForEach runs the callback once per instance and returns a result. That result is applied
        // to the builder only after every group is written, so any status notes come after the
        // data.
        var result = WmiQuery.ForEach("root\\CIMV2", BuildSelect(className, columns, where), obj =>
        {
            // Values are read in the order of properties, and the write loop relies on that:
            // values[i] is written under properties[i].Key.
            var values = properties.Select(p => p.GetValue(obj)).ToArray();
            // The title is read with the null-forgiving operator. A device lacking its title
            // property still gets a null title, and the culture comparer used below sorts such a
            // device ahead of the named ones.
            devices.Add((WmiQuery.GetString(obj, titleProperty)!, values, WmiQuery.GetString(obj, "PNPDeviceID")));
        }, context.Log, cancellationToken);

        // Sorted by title, case-insensitively in the current culture. For example, "nvidia" and
        // "Intel" come out as Intel first, whatever their case.
        foreach ((string title, SystemReportValue[] values, string? deviceId) in devices.OrderBy(d => d.Title, StringComparer.CurrentCultureIgnoreCase))
        {
            // A single device gets an untitled group and two or more get their titles. So on a
            // machine with one CD-ROM drive, its properties appear directly under the section
            // without a heading.
            builder.Group(devices.Count > 1 ? title : null);
            for (int i = 0; i < properties.Count; i++)
                builder.Add(properties[i].Key, values[i]);
            // Each device's driver files follow its own rows inside the same group. The PnP ID may
            // be null, and DriverFiles.ForDevice then decides what is listed.
            if (withDriver)
                DriverFiles.Add(builder, DriverFiles.ForDevice(context, deviceId, cancellationToken));
        }

        WmiQuery.Apply(builder, result);
    }

    /// <summary>
    /// Selects only the properties the columns read; a computed column that names no properties of its
    /// own falls back to <c>SELECT *</c>.
    /// </summary>
    private static string BuildSelect(string className, IEnumerable<WmiColumn> columns, string? where)
    {
        // Compares names case-insensitively, so a property requested by two columns, or by a plain
        // column and a computed column, appears only once in the SELECT list.
        var properties = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (WmiColumn column in columns)
        {
            // Each column is handled in one of three ways. A plain column adds its Property. A
            // computed column adds every name in its ReadProperties. A computed column without
            // ReadProperties ends the loop at once with SELECT *, because its Read delegate could
            // touch any property.
            if (column.Read is null)
                properties.Add(column.Property);
            else if (column.ReadProperties is not null)
                properties.UnionWith(column.ReadProperties);
            else
                return $"SELECT * FROM {className}" + (where is null ? string.Empty : $" WHERE {where}");
        }

        // Example: a Win32_CodecFile table with a Name column and the filter Group='Audio' gives
        // "SELECT Name,... FROM Win32_CodecFile WHERE Group='Audio'". The where text is inserted
        // as given, so callers must supply their own WQL quoting.
        return $"SELECT {string.Join(",", properties)} FROM {className}"
               + (where is null ? string.Empty : $" WHERE {where}");
    }

    /// <summary>
    /// An expression-bodied property, so every access creates a new column instance. All device
    /// readers share the same report key and source property this way.
    /// </summary>
    private static WmiColumn PnpDeviceIdColumn =>
        new("PnpDeviceId", "PNPDeviceID", SystemReportValueKind.Text);

    /// <summary>
    /// Lists codec files from Win32_CodecFile filtered on its Group property. CreateComponents
    /// calls it once with "Audio" and once with "Video", giving two separate sections.
    /// </summary>
    private static void ReadCodecs(
        SystemReportContext context, SystemReportSectionBuilder builder, CancellationToken cancellationToken,
        string group)
    {
        // ReadTable takes the where clause as its last argument. The group name is placed inside
        // single quotes without escaping, so only the fixed literals from CreateComponents are
        // passed here.
        WmiQuery.ReadTable(context, builder, "root\\CIMV2", "Win32_CodecFile",
        [
            new WmiColumn("Codec", "Name", SystemReportValueKind.Text),
            new WmiColumn("Manufacturer", "Manufacturer", SystemReportValueKind.Text),
            new WmiColumn("Description", "Description", SystemReportValueKind.Text),
            new WmiColumn("Status", "Status", SystemReportValueKind.Text),
            new WmiColumn("Version", "Version", SystemReportValueKind.Text),
            new WmiColumn("Size", "FileSize", SystemReportValueKind.Bytes),
            new WmiColumn("CreationDate", "CreationDate", SystemReportValueKind.DateTime)
        ], cancellationToken, $"Group='{group}'");
    }

    /// <summary>
    /// CD-ROM drives, one group per drive, titled by Name when there is more than one, each
    /// followed by its driver files.
    /// </summary>
    private static void ReadCdRom(SystemReportContext context, SystemReportSectionBuilder builder,
        CancellationToken cancellationToken)
    {
        ReadDeviceGroups(context, builder, cancellationToken, "Win32_CDROMDrive", "Name",
        [
            new WmiColumn("Drive", "Drive", SystemReportValueKind.Text),
            new WmiColumn("Description", "Description", SystemReportValueKind.Text),
            new WmiColumn("MediaLoaded", "MediaLoaded", SystemReportValueKind.Boolean),
            new WmiColumn("MediaType", "MediaType", SystemReportValueKind.Text),
            new WmiColumn("Name", "Name", SystemReportValueKind.Text),
            new WmiColumn("Manufacturer", "Manufacturer", SystemReportValueKind.Text),
            new WmiColumn("Status", "Status", SystemReportValueKind.Text),
            new WmiColumn("TransferRate", "TransferRate", SystemReportValueKind.Integer),
            PnpDeviceIdColumn
        ]);
    }

    /// <summary>
    /// Sound devices, read through ReadDeviceGroups with driver files after each device.
    /// </summary>
    private static void ReadSoundDevices(SystemReportContext context, SystemReportSectionBuilder builder,
        CancellationToken cancellationToken)
    {
        ReadDeviceGroups(context, builder, cancellationToken, "Win32_SoundDevice", "Name",
        [
            new WmiColumn("Name", "Name", SystemReportValueKind.Text),
            new WmiColumn("Manufacturer", "Manufacturer", SystemReportValueKind.Text),
            new WmiColumn("Status", "Status", SystemReportValueKind.Text),
            PnpDeviceIdColumn
        ]);
    }

    /// <summary>
    /// Infrared devices; on machines without any, the group list stays empty and only the query
    /// result reaches the builder.
    /// </summary>
    private static void ReadInfrared(SystemReportContext context, SystemReportSectionBuilder builder,
        CancellationToken cancellationToken)
    {
        ReadDeviceGroups(context, builder, cancellationToken, "Win32_InfraredDevice", "Name",
        [
            new WmiColumn("Name", "Name", SystemReportValueKind.Text),
            new WmiColumn("Manufacturer", "Manufacturer", SystemReportValueKind.Text),
            new WmiColumn("Status", "Status", SystemReportValueKind.Text),
            PnpDeviceIdColumn
        ]);
    }

    /// <summary>
    /// Keyboards are titled by Description rather than Name, so the group headings show the
    /// description text when several keyboards exist.
    /// </summary>
    private static void ReadKeyboards(SystemReportContext context, SystemReportSectionBuilder builder,
        CancellationToken cancellationToken)
    {
        ReadDeviceGroups(context, builder, cancellationToken, "Win32_Keyboard", "Description",
        [
            new WmiColumn("Description", "Description", SystemReportValueKind.Text),
            new WmiColumn("Name", "Name", SystemReportValueKind.Text),
            new WmiColumn("Layout", "Layout", SystemReportValueKind.Text),
            PnpDeviceIdColumn,
            new WmiColumn("NumberOfFunctionKeys", "NumberOfFunctionKeys", SystemReportValueKind.Integer)
        ]);
    }

    /// <summary>
    /// Pointing devices. The report key DoubleClickThreshold reads the WMI property
    /// DoubleSpeedThreshold; key and source property differ here.
    /// </summary>
    private static void ReadPointingDevices(SystemReportContext context, SystemReportSectionBuilder builder,
        CancellationToken cancellationToken)
    {
        ReadDeviceGroups(context, builder, cancellationToken, "Win32_PointingDevice", "Name",
        [
            new WmiColumn("HardwareType", "HardwareType", SystemReportValueKind.Text),
            new WmiColumn("NumberOfButtons", "NumberOfButtons", SystemReportValueKind.Integer),
            new WmiColumn("Status", "Status", SystemReportValueKind.Text),
            PnpDeviceIdColumn,
            new WmiColumn("PowerManagementSupported", "PowerManagementSupported", SystemReportValueKind.Boolean),
            new WmiColumn("DoubleClickThreshold", "DoubleSpeedThreshold", SystemReportValueKind.Integer),
            new WmiColumn("Handedness", "Handedness", SystemReportValueKind.Integer)
        ]);
    }

    /// <summary>
    /// Modems from Win32_POTSModem, including the INF path and section they were installed from,
    /// each followed by its driver files.
    /// </summary>
    private static void ReadModems(SystemReportContext context, SystemReportSectionBuilder builder,
        CancellationToken cancellationToken)
    {
        ReadDeviceGroups(context, builder, cancellationToken, "Win32_POTSModem", "Name",
        [
            new WmiColumn("Name", "Name", SystemReportValueKind.Text),
            new WmiColumn("Description", "Description", SystemReportValueKind.Text),
            new WmiColumn("DeviceType", "DeviceType", SystemReportValueKind.Text),
            new WmiColumn("AttachedTo", "AttachedTo", SystemReportValueKind.Text),
            new WmiColumn("AnswerMode", "AnswerMode", SystemReportValueKind.Integer),
            PnpDeviceIdColumn,
            new WmiColumn("ProviderName", "ProviderName", SystemReportValueKind.Text),
            new WmiColumn("ModemInfPath", "ModemInfPath", SystemReportValueKind.Text),
            new WmiColumn("ModemInfSection", "ModemInfSection", SystemReportValueKind.Text)
        ]);
    }

    /// <summary>
    /// Display adapters combine Win32_VideoController rows with the engine's GPU adapter list,
    /// which supplies the memory size when it has a matching entry.
    /// </summary>
    private static void ReadDisplayAdapters(SystemReportContext context, SystemReportSectionBuilder builder,
        CancellationToken cancellationToken)
    {
        // Starts as an empty list, so a failed GPU read still lets the WMI part run; AdapterMemory
        // then falls back to AdapterRAM for every adapter.
        IReadOnlyList<GpuAdapterInfo> gpus = Array.Empty<GpuAdapterInfo>();
        try
        {
            // Blocks on the async engine call. The catch filter excludes
            // OperationCanceledException, so a cancellation propagates while any other failure is
            // logged and swallowed.
            gpus = SystemReportContext.Wait(context.Engine.Gpus.GetAdaptersAsync(cancellationToken), cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Logged at debug level only; the section gets no note for this failure.
            context.Log.Debug("SystemReport: GPU adapters not readable: " + ex.Message);
        }

        // Several columns are computed: Read builds the value and ReadProperties names the WMI
        // properties that BuildSelect must fetch. AdapterType joins the processor name with
        // "<vendor> compatible", for example a processor "X" and vendor "Y" give "X, Y
        // compatible", and both missing give an empty value. InfFile appends the INF section in
        // parentheses. InstalledDrivers splits the comma-separated property into a list. The
        // AdapterRam delegate captures gpus, so the GPU list must be loaded before this call.
        ReadDeviceGroups(context, builder, cancellationToken, "Win32_VideoController", "Name", new[]
        {
            new WmiColumn("Name", "Name", SystemReportValueKind.Text),
            PnpDeviceIdColumn,
            new WmiColumn("AdapterType", "VideoProcessor", SystemReportValueKind.Text)
            {
                Read = o => SystemReportValue.Text(JoinNonEmpty(", ",
                    WmiQuery.GetString(o, "VideoProcessor"),
                    WmiQuery.GetString(o, "AdapterCompatibility") is { } vendor ? vendor + " compatible" : null)),
                ReadProperties = new[] { "VideoProcessor", "AdapterCompatibility" }
            },
            new WmiColumn("AdapterDescription", "Description", SystemReportValueKind.Text),
            // Win32_VideoController.AdapterRAM overflows at 4 GB; the GPU adapter list carries the real size.
            new WmiColumn("AdapterRam", "AdapterRAM", SystemReportValueKind.Text)
            {
                Read = o => AdapterMemory(o, gpus),
                ReadProperties = new[] { "AdapterRAM", "Name" }
            },
            new WmiColumn("InstalledDrivers", "InstalledDisplayDrivers", SystemReportValueKind.Text)
            {
                Read = o => SystemReportValue.TextList(
                    WmiQuery.GetString(o, "InstalledDisplayDrivers")?.Split(',')),
                ReadProperties = new[] { "InstalledDisplayDrivers" }
            },
            new WmiColumn("DriverVersion", "DriverVersion", SystemReportValueKind.Text),
            new WmiColumn("DriverDate", "DriverDate", SystemReportValueKind.Date),
            new WmiColumn("InfFile", "InfFilename", SystemReportValueKind.Text)
            {
                Read = o => SystemReportValue.Text(JoinNonEmpty(" ",
                    WmiQuery.GetString(o, "InfFilename"),
                    WmiQuery.GetString(o, "InfSection") is { } section ? "(" + section + ")" : null)),
                ReadProperties = new[] { "InfFilename", "InfSection" }
            },
            new WmiColumn("ColorTableEntries", "CurrentNumberOfColors", SystemReportValueKind.Integer),
            new WmiColumn("Resolution", "CurrentHorizontalResolution", SystemReportValueKind.Text)
            {
                Read = Resolution,
                ReadProperties = new[]
                {
                    "CurrentHorizontalResolution", "CurrentVerticalResolution", "CurrentRefreshRate"
                }
            },
            new WmiColumn("BitsPerPixel", "CurrentBitsPerPixel", SystemReportValueKind.Integer),
            new WmiColumn("VideoModeDescription", "VideoModeDescription", SystemReportValueKind.Text)
        });
    }

    /// <summary>
    /// The adapter's dedicated memory from the GPU adapter list, which unlike
    /// Win32_VideoController.AdapterRAM is not capped at 4 GB; AdapterRAM when the list has none.
    /// </summary>
    private static SystemReportValue AdapterMemory(ManagementBaseObject adapter,
        IReadOnlyList<GpuAdapterInfo> gpus)
    {
        // Name is the join key against GpuAdapterInfo.Name, compared case-insensitively; the first
        // GPU entry with an equal name is used.
        string? name = WmiQuery.GetString(adapter, "Name");
        GpuAdapterInfo? dxgi = gpus.FirstOrDefault(
            g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase));
        // A matching entry with zero dedicated memory counts as no match. For example, an entry
        // reporting 0 falls back to AdapterRAM, and a missing AdapterRAM then gives an empty byte
        // value.
        return dxgi is { DedicatedMemoryBytes: > 0 }
            ? SystemReportValue.Bytes(dxgi.DedicatedMemoryBytes)
            : SystemReportValue.Bytes(WmiQuery.GetUInt64(adapter, "AdapterRAM"));
    }

    /// <summary>
    /// Formats the current display mode as one text value from three Win32_VideoController
    /// properties.
    /// </summary>
    private static SystemReportValue Resolution(ManagementBaseObject adapter)
    {
        long? width = WmiQuery.GetInt64(adapter, "CurrentHorizontalResolution");
        long? height = WmiQuery.GetInt64(adapter, "CurrentVerticalResolution");
        long? refresh = WmiQuery.GetInt64(adapter, "CurrentRefreshRate");
        // Both dimensions must be positive. A missing or zero width or height gives an empty value
        // rather than a text such as "0 x 0".
        if (width is not > 0 || height is not > 0)
            return SystemReportValue.Empty;
        string value = width.Value.ToString(CultureInfo.InvariantCulture) + " x "
            + height.Value.ToString(CultureInfo.InvariantCulture);
        // The refresh rate is appended only when it is above 1. For example, 1920, 1080 and 60
        // give "1920 x 1080 x 60 Hz", while a rate of 0 or 1 leaves "1920 x 1080". The invariant
        // culture keeps the numbers free of group separators.
        return SystemReportValue.Text(refresh is > 1
            ? value + " x " + refresh.Value.ToString(CultureInfo.InvariantCulture) + " Hz"
            : value);
    }

    /// <summary>
    /// Monitors come from WmiMonitorBasicDisplayParams (image size) and WmiMonitorID (EDID identity),
    /// joined on InstanceName. EDID strings arrive as arrays of character codes. Monitor width and height
    /// are in centimetres; the diagonal is converted to inches and rounded to halves.
    /// </summary>
    private static void ReadMonitors(SystemReportContext context, SystemReportSectionBuilder builder,
        CancellationToken cancellationToken)
    {
        // InstanceName is the join key between the two monitor classes and is matched
        // case-insensitively; a later row with the same instance replaces an earlier one.
        var sizes = new Dictionary<string, (long? Width, long? Height)>(StringComparer.OrdinalIgnoreCase);
        // This query's result is discarded and only the WmiMonitorID result is applied to the
        // builder. A failure here therefore only leaves the diagonal empty and adds no note.
        WmiQuery.ForEach(
            "root\\WMI",
            "SELECT InstanceName, MaxHorizontalImageSize, MaxVerticalImageSize FROM WmiMonitorBasicDisplayParams",
            obj =>
            {
                string? instance = WmiQuery.GetString(obj, "InstanceName");
                if (instance is not null)
                    sizes[instance] =
                        (WmiQuery.GetInt64(obj, "MaxHorizontalImageSize"),
                         WmiQuery.GetInt64(obj, "MaxVerticalImageSize"));
            },
            context.Log, cancellationToken);

        // Each monitor becomes a deferred write action holding its own captured values. This lets
        // all monitors be sorted by friendly name before anything reaches the builder.
        var monitors = new List<(string? Name, Action Write)>();
        WmiQueryResult result = WmiQuery.ForEach(
            "root\\WMI",
            "SELECT InstanceName, ManufacturerName, ProductCodeID, SerialNumberID, UserFriendlyName, "
            + "YearOfManufacture, WeekOfManufacture FROM WmiMonitorID",
            obj =>
            {
                string? instance = WmiQuery.GetString(obj, "InstanceName");
                // The EDID properties are decoded through EdidString, which turns their arrays of
                // character codes into trimmed text or null.
                string? name = EdidString(obj, "UserFriendlyName");
                string? manufacturer = EdidString(obj, "ManufacturerName");
                string? product = EdidString(obj, "ProductCodeID");
                string? serial = EdidString(obj, "SerialNumberID");
                long? year = WmiQuery.GetInt64(obj, "YearOfManufacture");
                long? week = WmiQuery.GetInt64(obj, "WeekOfManufacture");
                (long? Width, long? Height) size =
                    instance is not null && sizes.TryGetValue(instance, out var found) ? found : (null, null);
                // A monitor whose instance has no size row gets (null, null), which DiagonalInches
                // turns into an empty value.
                monitors.Add((name, () =>
                {
                    // The title falls back to the product code when the EDID has no friendly name;
                    // when both are missing, the group has no title.
                    builder.Group(name ?? product);
                    builder.Add("Name", name);
                    builder.Add("Manufacturer", manufacturer);
                    builder.Add("ProductCode", product);
                    // The serial number identifies the panel.
                    builder.Add("SerialNumber", SystemReportValue.Text(serial).AsSensitive());
                    // Example: year 2021 with week 7 gives "2021/07", since the week is
                    // zero-padded to two digits; week 0 gives "2021"; a year of 0 or none leaves
                    // the date empty.
                    builder.Add("ManufactureDate", SystemReportValue.Text(
                        year is > 0
                            ? week is > 0
                                ? year + "/" + week.Value.ToString("00", CultureInfo.InvariantCulture)
                                : year.Value.ToString(CultureInfo.InvariantCulture)
                            : null));
                    // The size comes from the first query, so the diagonal is empty for monitors
                    // that WmiMonitorBasicDisplayParams does not list.
                    builder.Add("DiagonalInches", SystemReportValue.Text(DiagonalInches(size.Width, size.Height)));
                    // The WMI InstanceName is written under the PnpDeviceId key.
                    builder.Add("PnpDeviceId", instance);
                }));
            },
            context.Log, cancellationToken);

        // Sorting on the nullable friendly name puts unnamed monitors first, since the string
        // comparer orders null before any string.
        foreach ((_, var write) in monitors.OrderBy(m => m.Name, StringComparer.CurrentCultureIgnoreCase))
            write();
        WmiQuery.Apply(builder, result);
    }

    /// <summary>
    /// An EDID string is a run of character codes padded with 0x00 / 0x0A; the first NUL ends it.
    /// </summary>
    internal static string? EdidString(ManagementBaseObject obj, string property)
        => EdidString(WmiQuery.GetInt64Array(obj, property));

    /// <summary>Decodes EDID character codes up to the first NUL; null when nothing remains.</summary>
    internal static string? EdidString(IReadOnlyList<long>? codes)
    {
        // Null when the property is missing or could not be read as a number array.
        if (codes is null)
            return null;
        var text = new StringBuilder();
        // Each code is cast directly to a char, so only its low 16 bits are used.
        foreach (long code in codes)
        {
            // The first zero ends the text even when non-zero codes follow. For example, [65, 66,
            // 0, 67] reads as "AB".
            if (code == 0)
                break;
            text.Append((char)code);
        }

        // Trim removes the 0x0A padding and spaces after the text, so [65, 66, 10, 32] also gives
        // "AB". An array holding only padding becomes null rather than an empty string.
        string value = text.ToString().Trim();
        return value.Length == 0 ? null : value;
    }

    internal static string? DiagonalInches(long? widthCm, long? heightCm)
    {
        // Returns null unless both sides are positive centimetre counts.
        if (widthCm is not > 0 || heightCm is not > 0)
            return null;
        // Pythagoras in centimetres, then divided by 2.54 per inch. For example, 53 by 30 cm gives
        // sqrt(3709), about 60.90 cm or 23.98 in.
        double inches = Math.Sqrt((double)(widthCm.Value * widthCm.Value
            + heightCm.Value * heightCm.Value)) / 2.54;
        // Doubling, rounding and halving snaps to the nearest half inch: 23.98 becomes 24 and
        // prints as 24". 34 by 19 cm gives about 15.33 in, doubled 30.67, rounded 31, so 15.5".
        // Math.Round sends exact halves to the even neighbour.
        return (Math.Round(inches * 2.0) / 2.0).ToString("0.#", CultureInfo.InvariantCulture) + "\"";
    }

    private static void ReadSerialPorts(SystemReportContext context, SystemReportSectionBuilder builder,
        CancellationToken cancellationToken)
    {
        // Serial ports report both the PnP device ID and their own DeviceID, plus a set of
        // capability flags, each written as a Boolean.
        ReadDeviceGroups(context, builder, cancellationToken, "Win32_SerialPort", "Name", new[]
        {
            new WmiColumn("Name", "Name", SystemReportValueKind.Text),
            new WmiColumn("Status", "Status", SystemReportValueKind.Text),
            PnpDeviceIdColumn,
            new WmiColumn("DeviceId", "DeviceID", SystemReportValueKind.Text),
            new WmiColumn("MaximumInputBufferSize", "MaximumInputBufferSize", SystemReportValueKind.Integer),
            new WmiColumn("MaximumOutputBufferSize", "MaximumOutputBufferSize", SystemReportValueKind.Integer),
            new WmiColumn("MaxBaudRate", "MaxBaudRate", SystemReportValueKind.Integer),
            new WmiColumn("SettableBaudRate", "SettableBaudRate", SystemReportValueKind.Boolean),
            new WmiColumn("SettableDataBits", "SettableDataBits", SystemReportValueKind.Boolean),
            new WmiColumn("SettableFlowControl", "SettableFlowControl", SystemReportValueKind.Boolean),
            new WmiColumn("SettableParity", "SettableParity", SystemReportValueKind.Boolean),
            new WmiColumn("SettableParityCheck", "SettableParityCheck", SystemReportValueKind.Boolean),
            new WmiColumn("SettableStopBits", "SettableStopBits", SystemReportValueKind.Boolean),
            new WmiColumn("SettableRlsd", "SettableRLSD", SystemReportValueKind.Boolean),
            new WmiColumn("SupportsRlsd", "SupportsRLSD", SystemReportValueKind.Boolean),
            new WmiColumn("Supports16BitMode", "Supports16BitMode", SystemReportValueKind.Boolean),
            new WmiColumn("SupportsSpecialCharacters", "SupportsSpecialCharacters", SystemReportValueKind.Boolean)
        });
    }

    private static void ReadParallelPorts(SystemReportContext context, SystemReportSectionBuilder builder,
        CancellationToken cancellationToken)
    {
        // Parallel ports, with the same three-column layout as the controllers.
        ReadDeviceGroups(context, builder, cancellationToken, "Win32_ParallelPort", "Name",
        [
            new WmiColumn("Name", "Name", SystemReportValueKind.Text),
            new WmiColumn("Status", "Status", SystemReportValueKind.Text),
            PnpDeviceIdColumn
        ]);
    }

    /// <summary>
    /// Printers are a flat table with one row per printer and no driver files; Default marks the
    /// default printer.
    /// </summary>
    private static void ReadPrinters(SystemReportContext context, SystemReportSectionBuilder builder,
        CancellationToken cancellationToken)
    {
        WmiQuery.ReadTable(context, builder, "root\\CIMV2", "Win32_Printer",
        [
            new WmiColumn("Name", "Name", SystemReportValueKind.Text),
            new WmiColumn("Driver", "DriverName", SystemReportValueKind.Text),
            new WmiColumn("PortName", "PortName", SystemReportValueKind.Text),
            new WmiColumn("ServerName", "ServerName", SystemReportValueKind.Text),
            new WmiColumn("Default", "Default", SystemReportValueKind.Boolean)
        ], cancellationToken);
    }

    /// <summary>
    /// Devices reporting a nonzero problem code; codes outside <see cref="DeviceProblem"/> show as numbers.
    /// </summary>
    private static void ReadProblemDevices(SystemReportContext context, SystemReportSectionBuilder builder,
        CancellationToken cancellationToken)
    {
        // Columns are declared before any row is added. Every ErrorCode cell is marked as a
        // warning, because only devices with a problem reach this table.
        builder.Columns("Device", "PnpDeviceId", "ErrorCode");
        foreach (PnpDevice device in GetProblemDevices(context, cancellationToken))
        {
            // A device without a name shows its device ID in the Device column. ErrorCode cannot
            // be null here, because GetProblemDevices keeps only codes above zero.
            builder.Row(
                SystemReportValue.Text(device.Name ?? device.DeviceId),
                SystemReportValue.Text(device.DeviceId),
                ProblemValue(device.ErrorCode!.Value).AsWarning(true));
        }
    }

    /// <summary>Every device with a nonzero ConfigManagerErrorCode, sorted by name.</summary>
    internal static IEnumerable<PnpDevice> GetProblemDevices(
        SystemReportContext context, CancellationToken cancellationToken)
        => PnpDevices.Get(context, cancellationToken).Values
            .Where(d => d.ErrorCode is > 0)
            .OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase);

    /// <summary>
    /// The code is narrowed to int before the enum lookup. A defined code shows as its
    /// DeviceProblem name and any other as the raw number, so codes without an enum member stay
    /// visible.
    /// </summary>
    internal static SystemReportValue ProblemValue(long code)
        => Enum.IsDefined(typeof(DeviceProblem), (int)code)
            ? SystemReportValue.Enum((DeviceProblem)(int)code)
            : SystemReportValue.Integer(code);

    private static void ReadUsbControllers(SystemReportContext context, SystemReportSectionBuilder builder,
        CancellationToken cancellationToken)
    {
        // USB controllers as a table of name and PnP ID, without driver files.
        WmiQuery.ReadTable(context, builder, "root\\CIMV2", "Win32_USBController",
        [
            new WmiColumn("Device", "Name", SystemReportValueKind.Text),
            PnpDeviceIdColumn
        ], cancellationToken);
    }

    /// <summary>
    /// Drops null, empty and whitespace-only parts before joining. For example, ("GPU", null) gives
    /// "GPU" with no stray separator, and all-blank input gives null rather than an empty string.
    /// </summary>
    private static string? JoinNonEmpty(string separator, params string?[] parts)
    {
        string joined = string.Join(separator, parts.Where(p => !string.IsNullOrWhiteSpace(p)));
        return joined.Length == 0 ? null : joined;
    }

    /// <summary>
    /// Extra WMI details for one network adapter. Every field is nullable because either source
    /// class may lack a value.
    /// </summary>
    private sealed record AdapterDetails(string? ProductName, string? PnpDeviceId, string? ServiceName,
        DateTime? LastReset, DateTime? LeaseObtained, DateTime? LeaseExpires);

    /// <summary>
    /// Win32_NetworkAdapter details per adapter GUID, with the DHCP lease times from
    /// Win32_NetworkAdapterConfiguration joined on SettingID = GUID.
    /// </summary>
    private static Dictionary<string, AdapterDetails> ReadAdapterDetails(
        SystemReportContext context, CancellationToken cancellationToken)
    {
        // Lease times keyed by SettingID. This table is filled before the adapter query, whose
        // callback looks leases up by the adapter GUID.
        var leases = new Dictionary<string, (DateTime? Obtained, DateTime? Expires)>(StringComparer.OrdinalIgnoreCase);
        // Both query results here are discarded. A WMI failure therefore leaves the extra adapter
        // lines empty and adds no note to the section.
        _ = WmiQuery.ForEach(
            "root\\CIMV2",
            "SELECT SettingID, DHCPLeaseObtained, DHCPLeaseExpires FROM Win32_NetworkAdapterConfiguration",
            obj =>
            {
                string? id = WmiQuery.GetString(obj, "SettingID");
                if (id is not null)
                    leases[id] = (WmiQuery.GetDateTime(obj, "DHCPLeaseObtained"),
                                  WmiQuery.GetDateTime(obj, "DHCPLeaseExpires"));
            }, context.Log, cancellationToken);

        var details = new Dictionary<string, AdapterDetails>(StringComparer.OrdinalIgnoreCase);
        _ = WmiQuery.ForEach(
            "root\\CIMV2",
            "SELECT GUID, ProductName, PNPDeviceID, ServiceName, TimeOfLastReset FROM Win32_NetworkAdapter",
            obj =>
            {
                // An adapter without a GUID cannot be matched to the network snapshot, so it is
                // skipped.
                string? id = WmiQuery.GetString(obj, "GUID");
                if (id is null)
                    return;
                (DateTime? Obtained, DateTime? Expires) lease = leases.TryGetValue(id, out var l) ? l : (null, null);
                // An adapter with no configuration row gets null lease times; a second adapter
                // with the same GUID replaces the first.
                details[id] = new AdapterDetails(
                    WmiQuery.GetString(obj, "ProductName"),
                    WmiQuery.GetString(obj, "PNPDeviceID"),
                    WmiQuery.GetString(obj, "ServiceName"),
                    WmiQuery.GetDateTime(obj, "TimeOfLastReset"),
                    lease.Obtained,
                    lease.Expires);
            }, context.Log, cancellationToken);
        return details;
    }

    private static void ReadNetworkProtocols(SystemReportContext context, SystemReportSectionBuilder builder,
        CancellationToken cancellationToken)
    {
        // Protocols as one group per instance, titled by Name through WmiQuery.ReadGroups; the
        // size properties are shown as byte values.
        WmiQuery.ReadGroups(context, builder, "root\\CIMV2", "Win32_NetworkProtocol", "Name",
        [
            new WmiColumn("Name", "Name", SystemReportValueKind.Text),
            new WmiColumn("ConnectionlessService", "ConnectionlessService", SystemReportValueKind.Boolean),
            new WmiColumn("GuaranteesDelivery", "GuaranteesDelivery", SystemReportValueKind.Boolean),
            new WmiColumn("GuaranteesSequencing", "GuaranteesSequencing", SystemReportValueKind.Boolean),
            new WmiColumn("MaximumAddressSize", "MaximumAddressSize", SystemReportValueKind.Bytes),
            new WmiColumn("MaximumMessageSize", "MaximumMessageSize", SystemReportValueKind.Bytes),
            new WmiColumn("MessageOriented", "MessageOriented", SystemReportValueKind.Boolean),
            new WmiColumn("MinimumAddressSize", "MinimumAddressSize", SystemReportValueKind.Bytes),
            new WmiColumn("PseudoStreamOriented", "PseudoStreamOriented", SystemReportValueKind.Boolean),
            new WmiColumn("SupportsBroadcasting", "SupportsBroadcasting", SystemReportValueKind.Boolean),
            new WmiColumn("SupportsConnectData", "SupportsConnectData", SystemReportValueKind.Boolean),
            new WmiColumn("SupportsDisconnectData", "SupportsDisconnectData", SystemReportValueKind.Boolean),
            new WmiColumn("SupportsEncryption", "SupportsEncryption", SystemReportValueKind.Boolean),
            new WmiColumn("SupportsExpeditedData", "SupportsExpeditedData", SystemReportValueKind.Boolean),
            new WmiColumn("SupportsGracefulClosing", "SupportsGracefulClosing", SystemReportValueKind.Boolean),
            new WmiColumn("SupportsGuaranteedBandwidth", "SupportsGuaranteedBandwidth", SystemReportValueKind.Boolean),
            new WmiColumn("SupportsMulticasting", "SupportsMulticasting", SystemReportValueKind.Boolean)
        ], cancellationToken);
    }

    /// <summary>
    /// The WinSock client DLL in SysWOW64 and System32, each present copy with its size and version.
    /// </summary>
    private static void ReadWinSock(SystemReportContext context, SystemReportSectionBuilder builder,
        CancellationToken cancellationToken)
    {
        // The Windows folder is resolved at run time, so a system installed outside the default
        // folder is also found.
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // SysWOW64 is checked before System32. A directory or file that does not exist is skipped,
        // so a system without SysWOW64 lists a single copy.
        foreach (string directory in new[] { "SysWOW64", "System32" })
        {
            string path = System.IO.Path.Combine(windows, directory, "wsock32.dll");
            var file = new System.IO.FileInfo(path);
            if (!file.Exists)
                continue;
            Version? version = null;
            try
            {
                // The version is built from the four numeric file-version parts. If reading fails
                // with an I/O or access error, the version stays null and the file is still listed
                // with its size.
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
                version = new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
            {
            }

            // The full path is the group title, so the two copies can be told apart.
            builder.Group(path);
            builder.Add("File", path);
            builder.Add("Size", SystemReportValue.Bytes((ulong)file.Length));
            builder.Add("Version", SystemReportValue.Version(version));
        }
    }

    private static void ReadMemorySlots(
        SystemReportContext context, SystemReportSectionBuilder builder, CancellationToken cancellationToken)
    {
        // Totals add up across all Win32_PhysicalMemoryArray instances, so a board reporting two
        // arrays of two slots each shows 4.
        long slots = 0;
        ulong maxCapacity = 0;
        WmiQueryResult arrays = WmiQuery.ForEach(
            "root\\CIMV2",
            "SELECT MemoryDevices, MaxCapacityEx, MaxCapacity FROM Win32_PhysicalMemoryArray",
            obj =>
            {
                // A missing MemoryDevices value adds nothing to the slot total.
                slots += WmiQuery.GetInt64(obj, "MemoryDevices") ?? 0;
                // MaxCapacityEx carries values that overflow MaxCapacity; both are in kilobytes.
                ulong capacity = WmiQuery.GetUInt64(obj, "MaxCapacityEx")
                                 ?? WmiQuery.GetUInt64(obj, "MaxCapacity") ?? 0;
                // Example: a MaxCapacityEx of 67108864 KB becomes 68719476736 bytes (64 GiB). A
                // row with neither property adds 0.
                maxCapacity += capacity * 1024;
            }, context.Log, cancellationToken);

        // Slots in use are counted as one per Win32_PhysicalMemory instance. Capacity is selected
        // but never read; only the row count matters.
        var used = 0;
        _ = WmiQuery.ForEach(
            "root\\CIMV2", "SELECT Capacity FROM Win32_PhysicalMemory",
            _ => used++, context.Log, cancellationToken);

        // A slot total of 0 shows as empty rather than 0, while the used count is always written,
        // even when it is 0.
        builder.Add("MemorySlots", SystemReportValue.Integer(slots <= 0 ? null : slots));
        builder.Add("MemorySlotsUsed", SystemReportValue.Integer(used));
        builder.Add("MaximumMemoryCapacity", SystemReportValue.Bytes(maxCapacity <= 0 ? null : maxCapacity));
        // Only the array query's result reaches the builder; the module count query's result is
        // discarded.
        WmiQuery.Apply(builder, arrays);
    }

    private static void ReadMemoryModules(SystemReportContext context, SystemReportSectionBuilder builder,
        CancellationToken cancellationToken)
    {
        // One row per installed module. Memory type and form factor are computed columns that turn
        // the numeric SMBIOS codes into enum names through EnumOrEmpty.
        WmiQuery.ReadTable(context, builder, "root\\CIMV2", "Win32_PhysicalMemory",
        [
            new WmiColumn("DeviceLocator", "DeviceLocator", SystemReportValueKind.Text),
            new WmiColumn("BankLabel", "BankLabel", SystemReportValueKind.Text),
            new WmiColumn("Capacity", "Capacity", SystemReportValueKind.Bytes),
            new WmiColumn("MemoryType", "SMBIOSMemoryType", SystemReportValueKind.Text)
            {
                Read = o => EnumOrEmpty<MemoryType>(WmiQuery.GetInt64(o, "SMBIOSMemoryType")),
                ReadProperties = new[] { "SMBIOSMemoryType" }
            },
            new WmiColumn("FormFactor", "FormFactor", SystemReportValueKind.Text)
            {
                Read = o => EnumOrEmpty<MemoryFormFactor>(WmiQuery.GetInt64(o, "FormFactor")),
                ReadProperties = new[] { "FormFactor" }
            },
            new WmiColumn("Speed", "Speed", SystemReportValueKind.MegaHertz),
            new WmiColumn("ConfiguredSpeed", "ConfiguredClockSpeed", SystemReportValueKind.MegaHertz),
            new WmiColumn("Manufacturer", "Manufacturer", SystemReportValueKind.Text),
            new WmiColumn("PartNumber", "PartNumber", SystemReportValueKind.Text),
            new WmiColumn("SerialNumber", "SerialNumber", SystemReportValueKind.Text, SystemReportValueFlags.Sensitive)
        ], cancellationToken);
    }

    /// <summary>
    /// Three outcomes: a defined member shows its name; an undefined positive value shows as its
    /// number; zero, a negative value or a missing value gives an integer value with no number.
    /// </summary>
    private static SystemReportValue EnumOrEmpty<TEnum>(long? value) where TEnum : struct, Enum
    {
        TEnum? defined = ToDefinedEnum<TEnum>(value);
        return defined is null ? SystemReportValue.Integer(value is > 0 ? value : null) : SystemReportValue.Enum(defined.Value);
    }

    /// <summary>
    /// Each child node carries either one reader through WithContent or several named sections
    /// through AddSection. Codec, serial-port, printer and problem-device readers are marked
    /// Expensive; the rest are Cheap.
    /// </summary>
    private static SystemReportNode CreateComponents()
    {
        return Node("Components").AddChild(
            Node("Components.Multimedia")
                .AddSection("Components.Multimedia.AudioCodecs", SystemReportCost.Expensive,
                    (c, b, t) => ReadCodecs(c, b, t, "Audio"))
                .AddSection("Components.Multimedia.VideoCodecs", SystemReportCost.Expensive,
                    (c, b, t) => ReadCodecs(c, b, t, "Video")))
            .AddChild(Node("Components.CdRom")
                .WithContent(SystemReportCost.Cheap, ReadCdRom))
            .AddChild(Node("Components.Sound")
                .WithContent(SystemReportCost.Cheap, ReadSoundDevices))
            .AddChild(Node("Components.Display")
                .AddSection("Components.Display.Adapters", SystemReportCost.Cheap, ReadDisplayAdapters)
                .AddSection("Components.Display.Monitors", SystemReportCost.Cheap, ReadMonitors))
            .AddChild(Node("Components.Infrared")
                .WithContent(SystemReportCost.Cheap, ReadInfrared))
            .AddChild(Node("Components.Input")
                .AddSection("Components.Input.Keyboard", SystemReportCost.Cheap, ReadKeyboards)
                .AddSection("Components.Input.PointingDevice", SystemReportCost.Cheap,
                    ReadPointingDevices))
            .AddChild(Node("Components.Modem")
                .WithContent(SystemReportCost.Cheap, ReadModems))
            .AddChild(Node("Components.Network")
                .AddSection("Components.Network.Adapter", SystemReportCost.Cheap, ReadNetworkAdapters)
                .AddSection("Components.Network.Protocol", SystemReportCost.Cheap,
                    ReadNetworkProtocols)
                .AddSection("Components.Network.WinSock", SystemReportCost.Cheap, ReadWinSock))
            .AddChild(Node("Components.Ports")
                .AddSection("Components.Ports.Serial", SystemReportCost.Expensive, ReadSerialPorts)
                .AddSection("Components.Ports.Parallel", SystemReportCost.Cheap, ReadParallelPorts))
            .AddChild(Node("Components.Storage")
                .AddSection("Components.Storage.Drives", SystemReportCost.Cheap, ReadLogicalDrives)
                .AddSection("Components.Storage.Disks", SystemReportCost.Cheap, ReadDisks)
                .AddSection("Components.Storage.Scsi", SystemReportCost.Cheap, ReadScsiControllers)
                .AddSection("Components.Storage.Ide", SystemReportCost.Cheap, ReadIdeControllers))
            .AddChild(Node("Components.Printing")
                .WithContent(SystemReportCost.Expensive, ReadPrinters))
            .AddChild(Node("Components.ProblemDevices")
                .WithContent(SystemReportCost.Expensive, ReadProblemDevices))
            .AddChild(Node("Components.Usb")
                .WithContent(SystemReportCost.Cheap, ReadUsbControllers))
            .AddChild(Node("Components.MemoryModules")
                .AddSection("Components.MemoryModules.Slots", SystemReportCost.Cheap, ReadMemorySlots)
                .AddSection("Components.MemoryModules.Modules", SystemReportCost.Cheap,
                    ReadMemoryModules))
            .AddChild(Node("Components.Battery")
                .WithContent(SystemReportCost.Cheap, ReadBattery));
    }

    /// <summary>
    /// Adapters come from the engine's network snapshot. WMI only adds the product name, PnP ID,
    /// service name, last reset time and DHCP lease times.
    /// </summary>
    private static void ReadNetworkAdapters(
        SystemReportContext context, SystemReportSectionBuilder builder, CancellationToken cancellationToken)
    {
        // The snapshot is awaited synchronously; cancellation passes through to both the task and
        // the wait.
        NetworkSnapshot snapshot = SystemReportContext.Wait(context.Engine.Network.GetSnapshotAsync(cancellationToken), cancellationToken);
        // The details are keyed by GUID, and adapter.Id is used as the lookup key against them.
        Dictionary<string, AdapterDetails> details = ReadAdapterDetails(context, cancellationToken);
        // Active adapters first, then by name.
        foreach (NetworkAdapterInfo adapter in snapshot.Adapters
            .OrderByDescending(a => a.IsActive)
            .ThenBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            // One group per adapter, titled by the snapshot name.
            builder.Group(adapter.Name);
            builder.Add("AdapterDescription", adapter.Description);
            builder.Add("AdapterType", SystemReportValue.Enum(adapter.InterfaceType));
            builder.Add("Status", SystemReportValue.Enum(adapter.OperationalStatus));
            builder.Add("ActiveAdapter", SystemReportValue.Boolean(adapter.IsActive));
            // With no matching detail the out value is null, so every detail?. read below gives
            // null and the AddIfPresent calls receive empty values.
            _ = details.TryGetValue(adapter.Id, out AdapterDetails? detail);
            builder.AddIfPresent("ProductType", SystemReportValue.Text(detail?.ProductName));
            builder.AddIfPresent("PnpDeviceId", SystemReportValue.Text(detail?.PnpDeviceId));
            builder.AddIfPresent("ServiceName", SystemReportValue.Text(detail?.ServiceName));
            builder.Add("Speed", SystemReportValue.BitsPerSecond(adapter.SpeedBitsPerSecond));
            // The MAC address and every address list are marked sensitive.
            builder.Add("MacAddress", SystemReportValue.Text(adapter.MacAddress).AsSensitive());
            builder.Add("DhcpEnabled", SystemReportValue.Boolean(adapter.IsDhcpEnabled));
            builder.Add("IpAddress", Addresses(adapter.UnicastAddresses).AsSensitive());
            builder.Add("DefaultIpGateway", Addresses(adapter.GatewayAddresses).AsSensitive());
            builder.Add("DhcpServer", Addresses(adapter.DhcpServerAddresses).AsSensitive());
            builder.AddIfPresent("DhcpLeaseObtained", SystemReportValue.DateTime(detail?.LeaseObtained));
            builder.AddIfPresent("DhcpLeaseExpires", SystemReportValue.DateTime(detail?.LeaseExpires));
            builder.Add("DnsServer", Addresses(adapter.DnsServerAddresses).AsSensitive());
            builder.AddIfPresent("WinsServer", Addresses(adapter.WinsServerAddresses).AsSensitive());
            builder.AddIfPresent("DnsSuffix", SystemReportValue.Text(adapter.DnsSuffix));
            // A negative or missing counter shows as empty, since a negative long cannot become an
            // unsigned byte count.
            builder.Add("BytesSent", SystemReportValue.Bytes(
                adapter.BytesSent is >= 0 ? (ulong)adapter.BytesSent.Value : null));
            builder.Add("BytesReceived", SystemReportValue.Bytes(
                adapter.BytesReceived is >= 0 ? (ulong)adapter.BytesReceived.Value : null));
            builder.AddIfPresent("LastReset", SystemReportValue.DateTime(detail?.LastReset));
            // Driver files are listed only when WMI supplied a service name for this adapter.
            if (detail?.ServiceName is not null)
                DriverFiles.Add(builder, DriverFiles.ForService(context, detail.ServiceName, cancellationToken));
        }

        // With no adapters in the snapshot, the NotAvailable note is the section's only content.
        if (snapshot.Adapters.Count == 0)
            builder.Note(SystemReportNote.NotAvailable);
    }

    /// <summary>
    /// Each address is formatted with IPAddress.ToString; the list keeps the snapshot's order.
    /// </summary>
    private static SystemReportValue Addresses(IReadOnlyList<System.Net.IPAddress> addresses)
        => SystemReportValue.TextList(addresses.Select(a => a.ToString()));

    private static void ReadBattery(
        SystemReportContext context, SystemReportSectionBuilder builder, CancellationToken cancellationToken)
    {
        // The battery snapshot is read first because it decides whether the section shows
        // anything.
        BatterySnapshot battery = SystemReportContext.Wait(context.Engine.Battery.GetSnapshotAsync(cancellationToken), cancellationToken);
        // Without a battery, the section gets a note and returns before the system-management
        // snapshot is read.
        if (!battery.IsPresent)
        {
            builder.Note(SystemReportNote.NotAvailable);
            return;
        }

        // The designed and full-charge capacities come from the system-management snapshot, not
        // from the battery snapshot.
        SystemManagementSnapshot system = SystemReportContext.Wait(context.Engine.SystemManagement.GetSnapshotAsync(cancellationToken), cancellationToken);
        ulong? design = system.BatteryDesignedCapacityMilliwattHours;
        ulong? full = system.BatteryFullChargedCapacityMilliwattHours;
        builder.Add("Status", SystemReportValue.Enum(battery.Status));
        builder.Add("ChargePercent", SystemReportValue.Percent(battery.ChargePercent));
        builder.Add("Charging", SystemReportValue.Boolean(battery.IsCharging));
        builder.AddIfPresent("EstimatedRunTime", SystemReportValue.Duration(battery.EstimatedRunTime));
        builder.AddIfPresent("TimeToFullCharge", SystemReportValue.Duration(battery.TimeToFullCharge));
        // The capacities are converted from ulong to long to fit Integer; a missing value stays
        // empty.
        builder.Add("DesignedCapacityMilliwattHours",
            SystemReportValue.Integer(design is null ? null : (long)design.Value));
        builder.Add("FullChargedCapacityMilliwattHours",
            SystemReportValue.Integer(full is null ? null : (long)full.Value));
        // Health below 60 % of the designed capacity is marked as a warning.
        double? health = design is > 0 && full is not null ? Math.Min(100, full.Value * 100.0 / design.Value) : null;
        // Example: designed 50000 mWh and full 28000 give 56 %, a warning. Full 52000 gives 104,
        // capped to 100. With no designed capacity, health is null, and null < 60 is false, so no
        // warning appears.
        builder.Add("BatteryHealth", SystemReportValue.Percent(health)
            .AsWarning(health < 60));
    }

    private static void ReadLogicalDrives(
        SystemReportContext context, SystemReportSectionBuilder builder, CancellationToken cancellationToken)
    {
        // Logical drives, one group per drive titled by DeviceID. The volume serial number and the
        // network provider name are marked sensitive.
        WmiQuery.ReadGroups(context, builder, "root\\CIMV2", "Win32_LogicalDisk", "DeviceID", new[]
        {
            new WmiColumn("Drive", "DeviceID", SystemReportValueKind.Text),
            new WmiColumn("Description", "Description", SystemReportValueKind.Text),
            new WmiColumn("Compressed", "Compressed", SystemReportValueKind.Boolean),
            new WmiColumn("FileSystem", "FileSystem", SystemReportValueKind.Text),
            new WmiColumn("Size", "Size", SystemReportValueKind.Bytes),
            new WmiColumn("FreeSpace", "FreeSpace", SystemReportValueKind.Bytes),
            new WmiColumn("VolumeName", "VolumeName", SystemReportValueKind.Text),
            new WmiColumn("VolumeSerialNumber", "VolumeSerialNumber", SystemReportValueKind.Text, SystemReportValueFlags.Sensitive),
            new WmiColumn("ProviderName", "ProviderName", SystemReportValueKind.Text, SystemReportValueFlags.Sensitive)
        }, cancellationToken);
    }

    private static void ReadDisks(
        SystemReportContext context, SystemReportSectionBuilder builder, CancellationToken cancellationToken)
    {
        // MSFT_PhysicalDisk reports how each disk is attached and what kind of media it is, which
        // Win32_DiskDrive's MediaType/InterfaceType do not.
        string ns = StorageNamespace;
        // Keyed by MSFT_PhysicalDisk.DeviceId parsed as an integer; rows whose DeviceId does not
        // parse are dropped. The lookup below uses Win32_DiskDrive.Index as the key.
        var physical = new Dictionary<long, (StorageBusType? Bus, StorageMediaType? Media)>();
        // This query's result, like those of the two queries after it, is discarded; only the
        // Win32_DiskDrive result is applied to the builder.
        _ = WmiQuery.ForEach(ns, "SELECT DeviceId, BusType, MediaType FROM MSFT_PhysicalDisk",
            obj =>
            {
                if (long.TryParse(WmiQuery.GetString(obj, "DeviceId"), out long id))
                    physical[id] = (ToDefinedEnum<StorageBusType>(WmiQuery.GetInt64(obj, "BusType")),
                        ToDefinedEnum<StorageMediaType>(WmiQuery.GetInt64(obj, "MediaType")));
            }, context.Log, cancellationToken);
        // Win32_DiskDrive does not expose the boot disk; MSFT_Disk does, and its Number is the
        // DiskIndex Win32_DiskPartition carries.
        var bootDisks = new Dictionary<long, bool?>();
        // IsBoot may itself be null, and it is stored as read, so BootDisk can be empty even for a
        // disk that MSFT_Disk lists.
        _ = WmiQuery.ForEach(ns, "SELECT Number, IsBoot FROM MSFT_Disk", obj =>
        {
            if (WmiQuery.GetInt64(obj, "Number") is { } number)
                bootDisks[number] = WmiQuery.GetBoolean(obj, "IsBoot");
        }, context.Log, cancellationToken);
        // Partitions grouped by DiskIndex; each disk's list is created the first time one of its
        // partitions appears.
        var partitions = new Dictionary<long, List<(string? Name, ulong? Size, ulong? Offset)>>();
        _ = WmiQuery.ForEach("root\\CIMV2", "SELECT DiskIndex, Index, Name, Size, StartingOffset "
            + "FROM Win32_DiskPartition", obj =>
        {
            if (WmiQuery.GetInt64(obj, "DiskIndex") is { } diskIndex)
            {
                if (!partitions.TryGetValue(diskIndex, out var list))
                    partitions[diskIndex] = list = [];
                list.Add((WmiQuery.GetString(obj, "Name"), WmiQuery.GetUInt64(obj, "Size"),
                    WmiQuery.GetUInt64(obj, "StartingOffset")));
            }
        }, context.Log, cancellationToken);

        // Deferred writes again, so disks are written in index order rather than in the order WMI
        // returns them.
        var disks = new List<(long Index, Action Write)>();
        // SELECT * because this callback reads many properties directly rather than through
        // columns, so BuildSelect is not used.
        WmiQueryResult result = WmiQuery.ForEach("root\\CIMV2", "SELECT * FROM Win32_DiskDrive", obj =>
        {
            // A disk without Index takes the number of disks collected so far, for example 2 for
            // the third row. Such an index need not match the storage or partition tables.
            long index = WmiQuery.GetInt64(obj, "Index") ?? disks.Count;
            (StorageBusType? bus, StorageMediaType? media) =
                physical.TryGetValue(index, out var p) ? p : (null, null);
            // Disks missing from MSFT_Disk get a null boot flag.
            bool? boot = bootDisks.TryGetValue(index, out var b) ? b : null;
            // Values are positional: the keys array inside the write action must list the same
            // names in the same order. Adding a property means adding it to both lists at the same
            // position.
            SystemReportValue[] values =
            [
                SystemReportValue.Text(WmiQuery.GetString(obj, "Description")),
                SystemReportValue.Text(WmiQuery.GetString(obj, "Manufacturer")),
                SystemReportValue.Text(WmiQuery.GetString(obj, "Model")),
                SystemReportValue.Text(WmiQuery.GetString(obj, "SerialNumber")).AsSensitive(),
                SystemReportValue.Text(WmiQuery.GetString(obj, "FirmwareRevision")),
                SystemReportValue.Text(WmiQuery.GetString(obj, "InterfaceType")),
                SystemReportValue.Enum(bus),
                SystemReportValue.Enum(media),
                SystemReportValue.Boolean(boot),
                SystemReportValue.Integer(WmiQuery.GetInt64(obj, "BytesPerSector")),
                SystemReportValue.Boolean(WmiQuery.GetBoolean(obj, "MediaLoaded")),
                SystemReportValue.Text(WmiQuery.GetString(obj, "MediaType")),
                SystemReportValue.Integer(WmiQuery.GetInt64(obj, "Partitions")),
                SystemReportValue.Integer(WmiQuery.GetInt64(obj, "SCSIBus")),
                SystemReportValue.Integer(WmiQuery.GetInt64(obj, "SCSILogicalUnit")),
                SystemReportValue.Integer(WmiQuery.GetInt64(obj, "SCSIPort")),
                SystemReportValue.Integer(WmiQuery.GetInt64(obj, "SCSITargetId")),
                SystemReportValue.Integer(WmiQuery.GetInt64(obj, "SectorsPerTrack")),
                SystemReportValue.Bytes(WmiQuery.GetUInt64(obj, "Size")),
                SystemReportValue.Integer(WmiQuery.GetInt64(obj, "TotalCylinders")),
                SystemReportValue.Integer(WmiQuery.GetInt64(obj, "TotalSectors")),
                SystemReportValue.Integer(WmiQuery.GetInt64(obj, "TotalTracks")),
                SystemReportValue.Integer(WmiQuery.GetInt64(obj, "TracksPerCylinder"))
            ];
            // Model is used as the group title.
            string? title = WmiQuery.GetString(obj, "Model");
            disks.Add((index, () =>
            {
                builder.Group(title);
                string[] keys =
                [
                    "Description", "Manufacturer", "Model", "SerialNumber", "FirmwareRevision", "InterfaceType",
                    "BusType", "MediaKind", "BootDisk", "BytesPerSector", "MediaLoaded", "MediaType", "Partitions",
                    "ScsiBus", "ScsiLogicalUnit", "ScsiPort", "ScsiTargetId", "SectorsPerTrack", "Size",
                    "TotalCylinders", "TotalSectors", "TotalTracks", "TracksPerCylinder"
                ];
                for (int i = 0; i < keys.Length; i++)
                    builder.Add(keys[i], values[i]);
                // Each partition adds three lines under the same keys, sorted by starting offset;
                // a partition with no offset sorts first.
                if (partitions.TryGetValue(index, out var list))
                    foreach ((string? name, ulong? size, ulong? offset) in list.OrderBy(x => x.Offset))
                    {
                        builder.Add("Partition", name);
                        builder.Add("PartitionSize", SystemReportValue.Bytes(size));
                        // The offset is written as an integer, converted from ulong? to long?.
                        builder.Add("PartitionStartingOffset", SystemReportValue.Integer((long?)offset));
                    }
            }));
        }, context.Log, cancellationToken);

        // Ascending disk index, for example disk 0 before disk 1.
        foreach ((_, var write) in disks.OrderBy(d => d.Index))
            write();
        WmiQuery.Apply(builder, result);
    }

    /// <summary>
    /// SCSI controllers share the controller column set with IDE controllers.
    /// </summary>
    private static void ReadScsiControllers(SystemReportContext context, SystemReportSectionBuilder builder,
        CancellationToken cancellationToken)
    {
        ReadDeviceGroups(context, builder, cancellationToken, "Win32_SCSIController", "Name",
            ControllerColumns);
    }

    private static void ReadIdeControllers(SystemReportContext context, SystemReportSectionBuilder builder,
        CancellationToken cancellationToken)
    {
        ReadDeviceGroups(context, builder, cancellationToken, "Win32_IDEController", "Name",
            ControllerColumns);
    }

    /// <summary>
    /// Rebuilt on each access, so each reader gets its own array.
    /// </summary>
    private static WmiColumn[] ControllerColumns =>
    [
        new("Name", "Name", SystemReportValueKind.Text),
        new("Manufacturer", "Manufacturer", SystemReportValueKind.Text),
        new("Status", "Status", SystemReportValueKind.Text),
        PnpDeviceIdColumn
    ];

    /// <summary>The enum member for a defined value; null for a missing or undefined one.</summary>
    private static TEnum? ToDefinedEnum<TEnum>(long? value) where TEnum : struct, Enum
        => value is { } v && Enum.IsDefined(typeof(TEnum), (int)v) ? (TEnum)Enum.ToObject(typeof(TEnum), (int)v) : null;

    /// <summary>The hardware resource tree: conflicts, DMA, forced hardware, I/O, IRQs and memory.</summary>
    private static SystemReportNode CreateHardwareResources()
    {
        // Six hardware-resource nodes, all Expensive. Four call ReadResources with a different
        // type, and all six share the assignments read once through GetResourceAssignments.
        return Node("HardwareResources")
            .AddChild(Node("HardwareResources.Conflicts")
                .WithContent(SystemReportCost.Expensive, ReadResourceConflicts))
            .AddChild(Node("HardwareResources.Dma")
                .WithContent(SystemReportCost.Expensive,
                    (c, b, t) => ReadResources(c, b, t, HardwareResourceType.Dma)))
            .AddChild(Node("HardwareResources.ForcedHardware")
                .WithContent(SystemReportCost.Expensive, ReadForcedHardware))
            .AddChild(Node("HardwareResources.Io")
                .WithContent(SystemReportCost.Expensive,
                    (c, b, t) => ReadResources(c, b, t, HardwareResourceType.Io)))
            .AddChild(Node("HardwareResources.Irqs")
                .WithContent(SystemReportCost.Expensive,
                    (c, b, t) => ReadResources(c, b, t, HardwareResourceType.Irq)))
            .AddChild(Node("HardwareResources.Memory")
                .WithContent(SystemReportCost.Expensive,
                    (c, b, t) => ReadResources(c, b, t, HardwareResourceType.Memory)));
    }

    /// <summary>
    /// The resource assignments of one kind, ordered by where the resource begins, with each owning device.
    /// </summary>
    private static void ReadResources(SystemReportContext context, SystemReportSectionBuilder builder,
        CancellationToken cancellationToken, HardwareResourceType type)
    {
        // Every resource section calls this, so the notes from the shared WMI read are applied to
        // each section's own builder.
        IReadOnlyList<HardwareResourceAssignment> assignments = GetResourceAssignments(context, builder, cancellationToken);
        builder.Columns("Resource", "Device", "Status");
        // Ordered by numeric start, then by device name. For example, IRQ 9 comes before IRQ 16,
        // and two devices on IRQ 16 appear in alphabetical order.
        foreach (HardwareResourceAssignment assignment in assignments
            .Where(a => a.Type == type)
            .OrderBy(a => a.Start)
            .ThenBy(a => a.Device?.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            // Row returns false once the builder accepts no more rows; the loop then stops instead
            // of formatting the rest.
            if (!builder.Row(
                SystemReportValue.Text(assignment.Text),
                SystemReportValue.Text(assignment.Device?.Name ?? assignment.DeviceId),
                SystemReportValue.Text(assignment.Device?.Status)))
            {
                return;
            }
        }
    }

    /// <summary>Two or more devices holding the same interrupt line, DMA channel, port range or memory range.</summary>
    private static void ReadResourceConflicts(SystemReportContext context, SystemReportSectionBuilder builder,
        CancellationToken cancellationToken)
    {
        IReadOnlyList<HardwareResourceAssignment> contents = GetResourceAssignments(context, builder, cancellationToken);
        builder.Columns("ResourceType", "Resource", "Device");
        // Each group holds two or more distinct devices, and its members are written together, so
        // the rows of one shared resource sit next to each other.
        foreach (IGrouping<(HardwareResourceType, ulong), HardwareResourceAssignment> shared in FindSharedResources(contents))
        {
            foreach (HardwareResourceAssignment assignment in shared)
            {
                // The Row result is ignored here, unlike in ReadResources.
                builder.Row(SystemReportValue.Enum(assignment.Type), SystemReportValue.Text(assignment.Text),
                    SystemReportValue.Text(assignment.Device?.Name ?? assignment.DeviceId));
            }
        }
    }

    /// <summary>Groups shared by at least two distinct devices, ordered by kind then by where the resource begins.</summary>
    internal static IEnumerable<IGrouping<(HardwareResourceType, ulong), HardwareResourceAssignment>>
        FindSharedResources(IEnumerable<HardwareResourceAssignment> assignments)
    {
        // Groups by kind and start value. For example, two devices on IRQ 16 form a group. One
        // device listed twice for the same IRQ counts once and is dropped. Device IDs are compared
        // ignoring case. Ranges with different starts fall into different groups.
        return assignments
            .GroupBy(a => (a.Type, a.Start))
            .Where(g => g.Select(a => a.DeviceId)
                .Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1)
            .OrderBy(g => g.Key.Item1)
            .ThenBy(g => g.Key.Item2);
    }

    /// <summary>
    /// PnP devices with a forced resource configuration, sorted by name; each is tested with
    /// CM_Locate_DevNode then CM_Get_First_Log_Conf.
    /// </summary>
    private static void ReadForcedHardware(SystemReportContext context, SystemReportSectionBuilder builder,
        CancellationToken cancellationToken)
    {
        builder.Columns("Device", "PnpDeviceId");
        // Every known PnP device is tested with one native lookup each, in name order, with
        // cancellation checked before each device.
        foreach (PnpDevice device in PnpDevices.Get(context, cancellationToken).Values
            .OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (HasForcedConfiguration(device.DeviceId))
            {
                builder.Row(
                    SystemReportValue.Text(device.Name),
                    SystemReportValue.Text(device.DeviceId));
            }
        }
    }

    private static IReadOnlyList<HardwareResourceAssignment> GetResourceAssignments(
        SystemReportContext context, SystemReportSectionBuilder builder, CancellationToken cancellationToken)
    {
        // GetShared runs ReadResourceAssignments under ResourceAssignmentsKey; later sections of
        // the same report receive the stored ResourceRead.
        ResourceRead read = context.GetShared(
            ResourceAssignmentsKey,
            token => ReadResourceAssignments(context, token),
            cancellationToken);
        // The WMI result is stored beside the assignments so that each section sharing the read
        // can still show the same notes.
        WmiQuery.Apply(builder, read.Result);
        return read.Assignments;
    }

    /// <summary>
    /// Pairs the parsed assignments with the allocation query's result, so one cached value can
    /// supply both.
    /// </summary>
    private sealed record ResourceRead(
        IReadOnlyList<HardwareResourceAssignment> Assignments, WmiQueryResult Result);

    private static ResourceRead ReadResourceAssignments(
        SystemReportContext context, CancellationToken cancellationToken)
    {
        // PnP devices keyed by device ID, used to turn an ID into a name and status. IDs missing
        // from it keep a null device.
        IReadOnlyDictionary<string, PnpDevice> devices = PnpDevices.Get(context, cancellationToken);
        // Both range-end tables are loaded before the allocation query, because its callback reads
        // them.
        Dictionary<ulong, ulong?> memoryEnds = ReadRangeEnds(context, "Win32_DeviceMemoryAddress", cancellationToken);
        Dictionary<ulong, ulong?> portEnds = ReadRangeEnds(context, "Win32_PortResource", cancellationToken);
        var assignments = new List<HardwareResourceAssignment>();
        // Each Win32_PnPAllocatedResource row links a resource object path, Antecedent, to a
        // device object path, Dependent.
        WmiQueryResult result = WmiQuery.ForEach(
            "root\\CIMV2", "SELECT Antecedent, Dependent FROM Win32_PnPAllocatedResource", obj =>
            {
                // Any path that does not parse, or a key that is not an unsigned integer, drops
                // the row silently. The resource path gives the class name and key, and the device
                // path gives the device ID.
                if (!PnpDevices.TryParsePath(WmiQuery.GetString(obj, "Antecedent"), out string className, out string key)
                    || !PnpDevices.TryParsePath(WmiQuery.GetString(obj, "Dependent"), out string _, out string deviceId)
                    || !ulong.TryParse(key, NumberStyles.Integer, CultureInfo.InvariantCulture, out ulong start))
                {
                    return;
                }

                devices.TryGetValue(deviceId, out PnpDevice? device);
                // IRQs and DMA channels are single values with no end. Port and memory ranges take
                // their end from the range tables and are formatted with 8 and 16 hex digits. Any
                // other resource class gives null and is dropped.
                var created = className switch
                {
                    "Win32_IRQResource" => new HardwareResourceAssignment(
                        HardwareResourceType.Irq, start, null, FormatIrq(start), device, deviceId),
                    "Win32_DMAChannel" => new HardwareResourceAssignment(
                        HardwareResourceType.Dma, start, null, FormatDma(start), device, deviceId),
                    "Win32_PortResource" => new HardwareResourceAssignment(
                        HardwareResourceType.Io, start, End(portEnds, start), FormatRange(start, End(portEnds, start), 8),
                        device, deviceId),
                    "Win32_DeviceMemoryAddress" => new HardwareResourceAssignment(
                        HardwareResourceType.Memory, start, End(memoryEnds, start), FormatRange(start, End(memoryEnds, start), 16),
                        device, deviceId),
                    _ => null
                };
                if (created is not null)
                {
                    assignments.Add(created);
                }
            }, context.Log, cancellationToken);
        return new ResourceRead(assignments, result);
    }

    /// <summary>
    /// Null when the start has no range row or that row had no end address.
    /// </summary>
    private static ulong? End(Dictionary<ulong, ulong?> ends, ulong start)
        => ends.TryGetValue(start, out ulong? value) ? value : null;

    /// <summary>Range end points by start address, for allocated-resource keys that carry only the start.</summary>
    private static Dictionary<ulong, ulong?> ReadRangeEnds(
        SystemReportContext context, string className, CancellationToken cancellationToken)
    {
        var ends = new Dictionary<ulong, ulong?>();
        _ = WmiQuery.ForEach(
            "root\\CIMV2",
            $"SELECT StartingAddress, EndingAddress FROM {className}",
            obj =>
            {
                if (WmiQuery.GetUInt64(obj, "StartingAddress") is { } start)
                {
                    // When two rows share a start address, the last row read keeps its end.
                    ends[start] = WmiQuery.GetUInt64(obj, "EndingAddress");
                }
            },
            context.Log,
            cancellationToken);
        return ends;
    }

    /// <summary>
    /// For example, 16 gives "IRQ 16".
    /// </summary>
    internal static string FormatIrq(ulong irq) => "IRQ " + irq.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// For example, 2 gives "Channel 2".
    /// </summary>
    internal static string FormatDma(ulong channel) => "Channel " + channel.ToString(CultureInfo.InvariantCulture);

    internal static string FormatRange(ulong start, ulong? end, int digits)
    {
        // Builds the hex format from the digit count, so 8 gives "X8", which zero-pads to eight
        // uppercase digits.
        string format = "X" + digits.ToString(CultureInfo.InvariantCulture);
        string value = "0x" + start.ToString(format, CultureInfo.InvariantCulture);
        // Example: start 0x3F8, end 0x3FF and 8 digits give "0x000003F8-0x000003FF"; a null end
        // gives just "0x000003F8". A memory start of 0xF0000000 with 16 digits gives
        // "0x00000000F0000000".
        return end is null ? value : value + "-0x" + end.Value.ToString(format, CultureInfo.InvariantCulture);
    }

    private static bool HasForcedConfiguration(string deviceId)
    {
        try
        {
            // A device ID that cfgmgr32 cannot locate counts as not forced.
            if (CM_Locate_DevNodeW(out uint devInst, deviceId, 0) != CrSuccess)
                return false;
            if (CM_Get_First_Log_Conf(out nint logConf, devInst, ForcedLogConf) != CrSuccess)
                return false;
            // The handle is freed before returning true; only whether the configuration exists
            // matters.
            CM_Free_Log_Conf_Handle(logConf);
            return true;
        }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException)
        {
            // If cfgmgr32 or an entry point cannot be loaded, every device reads as not forced and
            // the section lists none.
            return false;
        }
    }

    #endregion

    #region Product keys

    private static SystemReportNode CreateProductKeys()
    {
        // A single Cheap section with the product keys.
        return Node("ProductKeys").WithContent(SystemReportCost.Cheap, ReadProductKeys);
    }

    private static void ReadProductKeys(
        SystemReportContext context, SystemReportSectionBuilder builder, CancellationToken cancellationToken)
    {
        ProductKeySnapshot keys = SystemReportContext.Wait(context.Engine.ProductKeys.GetSnapshotAsync(cancellationToken), cancellationToken);
        // Both keys are marked sensitive.
        builder.Add("OsProductKey", SystemReportValue.Text(keys.OsProductKey).AsSensitive());
        builder.Add("OemProductKey", SystemReportValue.Text(keys.OemProductKey).AsSensitive());
    }

    #endregion

    #region Security

    /// <summary>
    /// Cache key under which GetSecurity stores the snapshot shared by the four Security sections.
    /// </summary>
    private const string SecuritySnapshotKey = "Security.Snapshot";

    private static SystemReportNode CreateSecurity()
    {
        // All four sections read the same cached snapshot.
        return Node("Security")
            .AddSection("Security.DeviceSecurity", SystemReportCost.Cheap, ReadDeviceSecurity)
            .AddSection("Security.VirtualizationBasedSecurity", SystemReportCost.Cheap,
                ReadVirtualizationBasedSecurity)
            .AddSection("Security.HyperV", SystemReportCost.Cheap, ReadHyperV)
            .AddSection("Security.BitLocker", SystemReportCost.Cheap, ReadBitLocker);
    }

    /// <summary>
    /// All four Security sections filter one <see cref="SecuritySnapshot"/>; reading it once per report
    /// keeps them consistent.
    /// </summary>
    private static SecuritySnapshot GetSecurity(SystemReportContext context, CancellationToken cancellationToken)
    {
        // The first section to ask runs the async read and blocks on it; later sections receive
        // the stored snapshot.
        return context.GetShared(
            SecuritySnapshotKey,
            token => SystemReportContext.Wait(context.Engine.Security.GetSnapshotAsync(token), token),
            cancellationToken);
    }

    private static void ReadDeviceSecurity(
        SystemReportContext context, SystemReportSectionBuilder builder, CancellationToken cancellationToken)
    {
        SecuritySnapshot snapshot = GetSecurity(context, cancellationToken);
        // Only an explicit Off is a warning; Unsupported (legacy BIOS) is not.
        builder.Add("SecureBootState", SystemReportValue.Enum(ToSecureBootState(snapshot.SecureBootEnabled))
            .AsWarning(snapshot.SecureBootEnabled == false));

        // An unreadable TPM state stays empty; an absent TPM is a warning.
        builder.Add("Tpm", snapshot.TpmPresent is null
            ? SystemReportValue.Empty
            : SystemReportValue.Enum(snapshot.TpmPresent.Value ? TpmState.Present : TpmState.NotPresent)
                .AsWarning(!snapshot.TpmPresent.Value));
        // The TPM specification version is written whatever the elevation.
        builder.Add("TpmSpecVersion", snapshot.TpmVersion);
        // The manufacturer lines appear only with elevation; without it they are left out, not
        // written as empty.
        if (snapshot.IsElevated)
        {
            builder.AddIfPresent("TpmManufacturer", SystemReportValue.Text(snapshot.TpmManufacturer));
            builder.AddIfPresent("TpmManufacturerVersion", SystemReportValue.Text(snapshot.TpmManufacturerVersion));
        }

        // OnOff marks an explicit Off as a warning and leaves an unknown value empty.
        builder.Add("KernelDmaProtection", OnOff(snapshot.KernelDmaProtection));
        // Both NotSupported and BindingNotPossible are warned about, as either one leaves PCR7
        // unusable for binding.
        builder.Add("Pcr7Configuration", SystemReportValue.Enum(snapshot.Pcr7Configuration)
            .AsWarning(snapshot.Pcr7Configuration is Pcr7Configuration.NotSupported or Pcr7Configuration.BindingNotPossible));
        builder.Add("DeviceEncryptionSupport", SystemReportValue.Enum(snapshot.DeviceEncryptionSupport));
        // The blocker list appears only when it has entries, so a device with no blockers shows no
        // empty line.
        if (snapshot.DeviceEncryptionBlockers.Count > 0)
            builder.Add("DeviceEncryptionBlockers", SystemReportValue.EnumList(snapshot.DeviceEncryptionBlockers));
        builder.Add("SmmIsolationLevel", SystemReportValue.Enum(snapshot.SmmIsolationLevel));
        // The note is added after the values, so it follows them.
        if (!snapshot.IsElevated)
            builder.Note(SystemReportNote.RequiresAdministrator);
    }

    private static void ReadVirtualizationBasedSecurity(
        SystemReportContext context, SystemReportSectionBuilder builder, CancellationToken cancellationToken)
    {
        SecuritySnapshot snapshot = GetSecurity(context, cancellationToken);
        // Without Device Guard data, the section is only a note.
        if (!snapshot.DeviceGuardAvailable)
        {
            builder.Note(SystemReportNote.NotAvailable);
            return;
        }

        // Any state other than Running is marked as a warning.
        builder.Add("VbsStatus", SystemReportValue.Enum(snapshot.VbsStatus)
            .AsWarning(snapshot.VbsStatus != VbsStatus.Running));
        // Memory integrity follows the OnOff rule: Off warns, unknown stays empty.
        builder.Add("MemoryIntegrity", OnOff(snapshot.MemoryIntegrityRunning));
        builder.Add("VbsRequiredProperties", SystemReportValue.EnumList(snapshot.VbsRequiredProperties));
        builder.Add("VbsAvailableProperties", SystemReportValue.EnumList(snapshot.VbsAvailableProperties));
        builder.Add("VbsServicesConfigured", SystemReportValue.EnumList(snapshot.VbsServicesConfigured));
        builder.Add("VbsServicesRunning", SystemReportValue.EnumList(snapshot.VbsServicesRunning));
        builder.Add("AppControlPolicy", SystemReportValue.Enum(snapshot.AppControlPolicy));
        builder.Add("AppControlUserModePolicy", SystemReportValue.Enum(snapshot.AppControlUserModePolicy));
    }

    private static void ReadHyperV(
        SystemReportContext context, SystemReportSectionBuilder builder, CancellationToken cancellationToken)
    {
        SecuritySnapshot snapshot = GetSecurity(context, cancellationToken);
        builder.Add("HypervisorPresent", SystemReportValue.Boolean(snapshot.HypervisorPresent));
        // Only an explicit true stops here; null or false continue to the requirement lines.
        if (snapshot.HypervisorPresent == true)
        {
            // Under a running hypervisor the hardware requirements below are not reported.
            builder.Note(SystemReportNote.HypervisorDetected);
            return;
        }

        // Each requirement warns only on an explicit false; an unknown null value is shown without
        // a warning.
        builder.Add("HyperVVmMonitorModeExtensions", SystemReportValue.Boolean(snapshot.VmMonitorModeExtensions)
            .AsWarning(snapshot.VmMonitorModeExtensions == false));
        builder.Add("HyperVSecondLevelAddressTranslation", SystemReportValue.Boolean(snapshot.SecondLevelAddressTranslation)
            .AsWarning(snapshot.SecondLevelAddressTranslation == false));
        builder.Add("HyperVVirtualizationFirmwareEnabled", SystemReportValue.Boolean(snapshot.VirtualizationFirmwareEnabled)
            .AsWarning(snapshot.VirtualizationFirmwareEnabled == false));
        builder.Add("HyperVDataExecutionPrevention", SystemReportValue.Boolean(snapshot.DataExecutionPreventionAvailable)
            .AsWarning(snapshot.DataExecutionPreventionAvailable == false));
    }

    private static void ReadBitLocker(
        SystemReportContext context, SystemReportSectionBuilder builder, CancellationToken cancellationToken)
    {
        SecuritySnapshot snapshot = GetSecurity(context, cancellationToken);

        // Elevation chooses between two table layouts.
        if (snapshot.IsElevated)
        {
            builder.Columns("Drive", "ProtectionStatus", "ConversionStatus", "EncryptionMethod",
                "EncryptionPercentage");
            foreach (BitLockerVolumeInfo volume in snapshot.BitLockerVolumes)
            {
                // Protection Off is a warning only on the system drive; other drives without
                // protection are not flagged.
                builder.Row(
                    SystemReportValue.Text(volume.Drive),
                    SystemReportValue.Enum(volume.ProtectionStatus)
                        .AsWarning(volume.IsSystemDrive && volume.ProtectionStatus == BitLockerProtectionStatus.Off),
                    SystemReportValue.Enum(volume.ConversionStatus),
                    SystemReportValue.Enum(volume.EncryptionMethod),
                    SystemReportValue.Percent(volume.EncryptionPercentage));
            }
        }
        else
        {
            // Without elevation only the shell's per-volume BitLocker state is readable.
            builder.Columns("Drive", "BitLockerState");
            foreach (BitLockerVolumeInfo volume in snapshot.BitLockerVolumes)
            {
                // On the system drive, a shell state of Off or Suspended is a warning.
                builder.Row(
                    SystemReportValue.Text(volume.Drive),
                    SystemReportValue.Enum(volume.ShellState)
                        .AsWarning(volume.IsSystemDrive
                            && volume.ShellState is BitLockerShellState.Off or BitLockerShellState.Suspended));
            }

            builder.Note(SystemReportNote.RequiresAdministrator);
        }

        // NotAvailable is added only with elevation and no volumes; an unelevated empty list
        // carries only the RequiresAdministrator note.
        if (!snapshot.BitLockerVolumes.Any() && snapshot.IsElevated == true)
            builder.Note(SystemReportNote.NotAvailable);
    }

    /// <summary>
    /// Null gives an empty value, true gives On, and false gives Off marked as a warning.
    /// </summary>
    private static SystemReportValue OnOff(bool? value)
        => value is null ? SystemReportValue.Empty : SystemReportValue.Enum(value.Value
            ? SwitchState.On : SwitchState.Off).AsWarning(!value.Value);

    #endregion

    #region Software environment

    /// <summary>
    /// The running-software trees: drivers, environment, print jobs, connections, processes, modules,
    /// services, program groups, startup programs, OLE registrations and error reports.
    /// </summary>
    private static SystemReportNode CreateSoftwareEnvironment()
    {
        // SystemDrivers, RunningTasks, LoadedModules, Services, OleRegistration and
        // WindowsErrorReporting are the Expensive nodes here.
        return Node("SoftwareEnvironment")
            .AddChild(Node("SoftwareEnvironment.SystemDrivers")
                .WithContent(SystemReportCost.Expensive, ReadSystemDrivers))
            .AddChild(Node("SoftwareEnvironment.EnvironmentVariables")
                .WithContent(SystemReportCost.Cheap, ReadEnvironmentVariables))
            .AddChild(Node("SoftwareEnvironment.PrintJobs")
                .WithContent(SystemReportCost.Cheap, ReadPrintJobs))
            .AddChild(Node("SoftwareEnvironment.NetworkConnections")
                .WithContent(SystemReportCost.Cheap, ReadNetworkConnections))
            .AddChild(Node("SoftwareEnvironment.RunningTasks")
                .WithContent(SystemReportCost.Expensive, ReadRunningTasks))
            .AddChild(Node("SoftwareEnvironment.LoadedModules")
                .WithContent(SystemReportCost.Expensive, ReadLoadedModules))
            .AddChild(Node("SoftwareEnvironment.Services")
                .WithContent(SystemReportCost.Expensive, ReadServices))
            .AddChild(Node("SoftwareEnvironment.ProgramGroups")
                .WithContent(SystemReportCost.Cheap, ReadProgramGroups))
            .AddChild(Node("SoftwareEnvironment.StartupPrograms")
                .WithContent(SystemReportCost.Cheap, ReadStartupPrograms))
            .AddChild(Node("SoftwareEnvironment.OleRegistration")
                .WithContent(SystemReportCost.Expensive, ReadOleRegistration))
            .AddChild(Node("SoftwareEnvironment.WindowsErrorReporting")
                .WithContent(SystemReportCost.Expensive, ReadWindowsErrorReporting));
    }

    private static void ReadSystemDrivers(
        SystemReportContext context, SystemReportSectionBuilder builder, CancellationToken cancellationToken)
    {
        // The File column passes PathName through DriverFiles.NormalizeImagePath before display;
        // type, start mode, state and error control are enum columns built by ServiceReportValues.
        WmiQuery.ReadTable(context, builder, "root\\CIMV2", "Win32_SystemDriver",
        [
            new WmiColumn("Name", "Name", SystemReportValueKind.Text),
            new WmiColumn("Description", "Description", SystemReportValueKind.Text),
            new WmiColumn("File", "PathName", SystemReportValueKind.Text)
            {
                Read = o => SystemReportValue.Text(DriverFiles.NormalizeImagePath(WmiQuery.GetString(o, "PathName"))),
                ReadProperties = new[] { "PathName" }
            },
            ServiceReportValues.Column<SystemServiceType>("Type", "ServiceType"),
            new WmiColumn("Started", "Started", SystemReportValueKind.Boolean),
            ServiceReportValues.Column<SystemServiceStartMode>("StartMode"),
            ServiceReportValues.Column<SystemServiceState>("State"),
            new WmiColumn("Status", "Status", SystemReportValueKind.Text),
            ServiceReportValues.Column<SystemServiceErrorControl>("ErrorControl"),
            new WmiColumn("AcceptPause", "AcceptPause", SystemReportValueKind.Boolean),
            new WmiColumn("AcceptStop", "AcceptStop", SystemReportValueKind.Boolean)
        ], cancellationToken);
    }

    private static void ReadEnvironmentVariables(
        SystemReportContext context, SystemReportSectionBuilder builder, CancellationToken cancellationToken)
    {
        // System and per-user variables come as separate rows; the user name column is marked
        // sensitive.
        WmiQuery.ReadTable(context, builder, "root\\CIMV2", "Win32_Environment",
        [
            new WmiColumn("Variable", "Name", SystemReportValueKind.Text),
            new WmiColumn("Value", "VariableValue", SystemReportValueKind.Text),
            new WmiColumn("UserName", "UserName", SystemReportValueKind.Text, SystemReportValueFlags.Sensitive)
        ], cancellationToken);
    }

    private static void ReadPrintJobs(
        SystemReportContext context, SystemReportSectionBuilder builder, CancellationToken cancellationToken)
    {
        // Current print jobs; the owner is marked sensitive.
        WmiQuery.ReadTable(context, builder, "root\\CIMV2", "Win32_PrintJob",
        [
            new WmiColumn("Document", "Document", SystemReportValueKind.Text),
            new WmiColumn("Size", "Size", SystemReportValueKind.Bytes),
            new WmiColumn("Owner", "Owner", SystemReportValueKind.Text, SystemReportValueFlags.Sensitive),
            new WmiColumn("Status", "Status", SystemReportValueKind.Text),
            new WmiColumn("TimeSubmitted", "TimeSubmitted", SystemReportValueKind.DateTime),
            new WmiColumn("PagesPrinted", "PagesPrinted", SystemReportValueKind.Integer),
            new WmiColumn("JobId", "JobId", SystemReportValueKind.Integer),
            new WmiColumn("Priority", "Priority", SystemReportValueKind.Integer),
            new WmiColumn("Driver", "DriverName", SystemReportValueKind.Text),
            new WmiColumn("HostPrintQueue", "HostPrintQueue", SystemReportValueKind.Text),
            new WmiColumn("Name", "Name", SystemReportValueKind.Text)
        ], cancellationToken);
    }

    private static void ReadNetworkConnections(
        SystemReportContext context, SystemReportSectionBuilder builder, CancellationToken cancellationToken)
    {
        // Mapped network connections; the remote name and user are marked sensitive.
        WmiQuery.ReadTable(context, builder, "root\\CIMV2", "Win32_NetworkConnection",
        [
            new WmiColumn("LocalName", "LocalName", SystemReportValueKind.Text),
            new WmiColumn("RemoteName", "RemoteName", SystemReportValueKind.Text, SystemReportValueFlags.Sensitive),
            new WmiColumn("Type", "ConnectionType", SystemReportValueKind.Text),
            new WmiColumn("Status", "ConnectionState", SystemReportValueKind.Text),
            new WmiColumn("UserName", "UserName", SystemReportValueKind.Text, SystemReportValueFlags.Sensitive)
        ], cancellationToken);
    }

    private static void ReadRunningTasks(
        SystemReportContext context, SystemReportSectionBuilder builder, CancellationToken cancellationToken)
    {
        // Cache shared by the three computed columns, so each executable's file data is read once
        // for this section. For example, ten processes of one host program cost one file read.
        var files = new Dictionary<string, FileDetails?>(StringComparer.OrdinalIgnoreCase);
        // The Version, Size and FileDate columns all read ExecutablePath, and BuildSelect merges
        // them into a single property in the query.
        WmiQuery.ReadTable(context, builder, "root\\CIMV2", "Win32_Process",
        [
            new WmiColumn("Name", "Name", SystemReportValueKind.Text),
            new WmiColumn("Path", "ExecutablePath", SystemReportValueKind.Text),
            new WmiColumn("ProcessId", "ProcessId", SystemReportValueKind.Integer),
            new WmiColumn("Priority", "Priority", SystemReportValueKind.Integer),
            new WmiColumn("MinWorkingSet", "MinimumWorkingSetSize", SystemReportValueKind.Bytes),
            new WmiColumn("MaxWorkingSet", "MaximumWorkingSetSize", SystemReportValueKind.Bytes),
            new WmiColumn("StartTime", "CreationDate", SystemReportValueKind.DateTime),
            new WmiColumn("Version", "ExecutablePath", SystemReportValueKind.Text)
            {
                Read = o => SystemReportValue.Version(GetFile(files, WmiQuery.GetString(o, "ExecutablePath"))?.Version),
                ReadProperties = new[] { "ExecutablePath" }
            },
            new WmiColumn("Size", "ExecutablePath", SystemReportValueKind.Text)
            {
                Read = o => SystemReportValue.Bytes(GetFile(files, WmiQuery.GetString(o, "ExecutablePath"))?.Size),
                ReadProperties = new[] { "ExecutablePath" }
            },
            new WmiColumn("FileDate", "ExecutablePath", SystemReportValueKind.Text)
            {
                Read = o => SystemReportValue.DateTime(GetFile(files, WmiQuery.GetString(o, "ExecutablePath"))?.Date),
                ReadProperties = new[] { "ExecutablePath" }
            }
        ], cancellationToken);
        // Without administrator rights the note is always added, since some process paths may not
        // be readable.
        if (!context.IsAdministrator)
            builder.Note(SystemReportNote.RequiresAdministrator);
    }

    private static void ReadLoadedModules(
        SystemReportContext context, SystemReportSectionBuilder builder, CancellationToken cancellationToken)
    {
        // The module paths are gathered from every process first, then each distinct path is
        // reported once with its file details.
        var paths = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Incremented through Interlocked because the body runs on up to four threads at once.
        var denied = 0;
        // Each Process returned here is disposed by the using inside the body, and the options
        // carry the cancellation token.
        Parallel.ForEach(Process.GetProcesses(), new ParallelOptions
        {
            MaxDegreeOfParallelism = 4,
            CancellationToken = cancellationToken
        }, process =>
        {
            using (process)
            {
                try
                {
                    // Enumerating Modules throws for processes the account cannot open and for
                    // processes that have exited; such processes add nothing to the list.
                    foreach (ProcessModule module in process.Modules)
                    {
                        // Each ProcessModule is disposed once its names have been read.
                        using (module)
                        {
                            string? file = module.FileName;
                            // TryAdd keeps the first module name recorded for a path; later
                            // sightings of the same file in other processes add nothing.
                            if (!string.IsNullOrEmpty(file))
                                paths.TryAdd(file, module.ModuleName ?? System.IO.Path.GetFileName(file));
                        }
                    }
                }
                catch (Exception ex) when (ex is Win32Exception or InvalidOperationException
                                               or NotSupportedException)
                {
                    // Only access denials count toward the administrator note; exited processes do not.
                    if (ex is Win32Exception)
                        Interlocked.Increment(ref denied);
                }
            }
        });

        builder.Columns("Name", "Version", "Size", "FileDate", "Manufacturer", "Path");
        var files = new Dictionary<string, FileDetails?>(StringComparer.OrdinalIgnoreCase);
        // Sorted by module name without extension, using the module name stored for each path.
        foreach ((string path, string fileName) in paths.OrderBy(
            p => System.IO.Path.GetFileNameWithoutExtension(p.Value), StringComparer.CurrentCultureIgnoreCase))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // File details come through GetFile, with a cache local to this section.
            FileDetails? file = GetFile(files, path);
            // Stops at the first row the builder refuses.
            if (!builder.Row(
                SystemReportValue.Text(System.IO.Path.GetFileNameWithoutExtension(fileName)),
                SystemReportValue.Version(file?.Version),
                SystemReportValue.Bytes(file?.Size),
                SystemReportValue.DateTime(file?.Date),
                SystemReportValue.Text(file?.Company),
                SystemReportValue.Text(path)))
            {
                break;
            }
        }

        // The note appears only when some process was denied and the report is not running as
        // administrator.
        if (denied > 0 && !context.IsAdministrator)
            builder.Note(SystemReportNote.RequiresAdministrator);
    }

    private static void ReadServices(
        SystemReportContext context, SystemReportSectionBuilder builder, CancellationToken cancellationToken)
    {
        // Services as a flat table; state, start mode, service type and error control are enum
        // columns.
        WmiQuery.ReadTable(context, builder, "root\\CIMV2", "Win32_Service",
        [
            new WmiColumn("DisplayName", "DisplayName", SystemReportValueKind.Text),
            new WmiColumn("Name", "Name", SystemReportValueKind.Text),
            ServiceReportValues.Column<SystemServiceState>("State"),
            ServiceReportValues.Column<SystemServiceStartMode>("StartMode"),
            ServiceReportValues.Column<SystemServiceType>("ServiceType"),
            new WmiColumn("Path", "PathName", SystemReportValueKind.Text),
            ServiceReportValues.Column<SystemServiceErrorControl>("ErrorControl"),
            new WmiColumn("StartName", "StartName", SystemReportValueKind.Text),
            new WmiColumn("TagId", "TagId", SystemReportValueKind.Integer)
        ], cancellationToken);
    }

    private static void ReadProgramGroups(
        SystemReportContext context, SystemReportSectionBuilder builder, CancellationToken cancellationToken)
    {
        // Program groups per user; the user name is marked sensitive.
        WmiQuery.ReadTable(context, builder, "root\\CIMV2", "Win32_LogicalProgramGroup",
        [
            new WmiColumn("GroupName", "GroupName", SystemReportValueKind.Text),
            new WmiColumn("Name", "Name", SystemReportValueKind.Text),
            new WmiColumn("UserName", "UserName", SystemReportValueKind.Text, SystemReportValueFlags.Sensitive)
        ], cancellationToken);
    }

    private static void ReadStartupPrograms(
        SystemReportContext context, SystemReportSectionBuilder builder, CancellationToken cancellationToken)
    {
        // Startup commands with their source location; the user is marked sensitive.
        WmiQuery.ReadTable(context, builder, "root\\CIMV2", "Win32_StartupCommand",
        [
            new WmiColumn("Program", "Caption", SystemReportValueKind.Text),
            new WmiColumn("Command", "Command", SystemReportValueKind.Text),
            new WmiColumn("UserName", "User", SystemReportValueKind.Text, SystemReportValueFlags.Sensitive),
            new WmiColumn("Location", "Location", SystemReportValueKind.Text)
        ], cancellationToken);
    }

    /// <summary>
    /// OLE registrations: HKCR\CLSID entries carrying an Insertable marker, with each object's local
    /// server from LocalServer32 or LocalServer.
    /// </summary>
    private static void ReadOleRegistration(
        SystemReportContext context, SystemReportSectionBuilder builder, CancellationToken cancellationToken)
    {
        builder.Columns("Object", "LocalServer");
        var rows = new List<(string ObjectName, string? LocalServer)>();
        // Shared across both registry views, so a class found in the 64-bit view is skipped when
        // the 32-bit view is read.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // On a 64-bit system both views are read, 64-bit first; otherwise only the default view is
        // read.
        var views = Environment.Is64BitOperatingSystem
            ? new[] { RegistryView.Registry64, RegistryView.Registry32 } : new[] { RegistryView.Default };
        foreach (RegistryView view in views)
            ReadInsertableObjects(context, builder, view, seen, rows, cancellationToken);
        // Rows are collected from all views first, then sorted by object name, so the output order
        // does not depend on the view.
        foreach ((string objectName, string? localServer) in rows.OrderBy(
            o => o.ObjectName, StringComparer.CurrentCultureIgnoreCase))
        {
            builder.Row(SystemReportValue.Text(objectName), SystemReportValue.Text(localServer));
        }
    }

    private static void ReadInsertableObjects(
        SystemReportContext context, SystemReportSectionBuilder builder, RegistryView view,
        HashSet<string> seen, List<(string ObjectName, string? LocalServer)> objects, CancellationToken cancellationToken)
    {
        // Each class identifier with its own Insertable marker; on a 64-bit system both registry views
        // are read, and a class already seen in the first is skipped in the second.
        try
        {
            using RegistryKey classes = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, view);
            using RegistryKey? clsid = classes.OpenSubKey(@"CLSID");
            // A missing CLSID key yields an empty name list rather than an exception.
            foreach (string guid in clsid?.GetSubKeyNames() ?? Array.Empty<string>())
            {
                // Classes already recorded from the earlier view are skipped before any key is
                // opened.
                if (seen.Contains(guid))
                    continue;
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    using RegistryKey? key = clsid!.OpenSubKey(guid);
                    // A subkey can be removed between listing and opening; a null key is then
                    // skipped.
                    if (key is null)
                        continue;
                    // Only objects that declare themselves insertable belong in the list.
                    using RegistryKey? insertable = key.OpenSubKey("Insertable");
                    if (insertable is null)
                        continue;
                    using RegistryKey? server = key.OpenSubKey("LocalServer32") ?? key.OpenSubKey("LocalServer");
                    // The object name is the class key's default value, and the server is the
                    // default value of LocalServer32, or of LocalServer when LocalServer32 is
                    // absent.
                    string? objectName = key.GetValue(null) as string;
                    string? localServer = server?.GetValue(null) as string;
                    // A class without a readable name is neither recorded nor added to seen, so
                    // the other registry view may still supply it.
                    if (!string.IsNullOrWhiteSpace(objectName))
                    {
                        seen.Add(guid);
                        objects.Add((objectName.Trim(), localServer?.Trim()));
                    }
                }
                catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException
                                               or System.IO.IOException)
                {
                    // A class registration the account cannot read is skipped, the rest still report.
                }
            }
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException
                                       or System.IO.IOException)
        {
            // A failure to open HKCR or CLSID for a view is logged and marked ReadFailed; rows
            // already gathered from the other view are kept.
            context.Log.Debug("SystemReport: HKCR\\CLSID not readable: " + ex.Message);
            builder.Note(SystemReportNote.ReadFailed);
        }
    }

    private static void ReadWindowsErrorReporting(
        SystemReportContext context, SystemReportSectionBuilder builder, CancellationToken cancellationToken)
    {
        // Crash and hang records from the Application event log, newest first.
        builder.Columns("Time", "Type", "Details");
        // Crash, hang and error-report records out of the application log, bounded in time and count,
        // read newest first.
        long recencyMilliseconds = (long)ErrorReportingPeriod.TotalMilliseconds;
        // XPath filter on the event's System element. The time window is in milliseconds, so the
        // 30-day period becomes 2592000000.
        string query = "*[System[Provider[@Name='Application Error' or @Name='Application Hang' or "
                       + "@Name='Windows Error Reporting'] and TimeCreated[timediff(@SystemTime) <= "
                       + recencyMilliseconds.ToString() + "]]]";
        try
        {
            // ReverseDirection makes the reader return the newest events first, so truncation
            // drops the oldest.
            using var reader = new System.Diagnostics.Eventing.Reader.EventLogReader(
                new System.Diagnostics.Eventing.Reader.EventLogQuery(
                    "Application", System.Diagnostics.Eventing.Reader.PathType.LogName, query)
                { ReverseDirection = true });
            int count = 0;
            for (System.Diagnostics.Eventing.Reader.EventRecord? ev = reader.ReadEvent();
                 ev is not null;
                 ev = reader.ReadEvent())
            {
                using System.Diagnostics.Eventing.Reader.EventRecord record = ev;
                // Cancellation is checked once per event.
                cancellationToken.ThrowIfCancellationRequested();
                // Post-increment: events 1 to 500 are written, and reading a 501st adds the
                // Truncated note and stops. With exactly 500 matching events, no note appears.
                if (count++ >= MaxErrorReports)
                {
                    builder.Note(SystemReportNote.Truncated);
                    break;
                }

                // A missing provider resource fails FormatDescription; the raw properties stand in then.
                string? description;
                // FormatDescription needs the provider's message resources; when it fails, the
                // event's raw property values are joined with commas.
                try { description = ev.FormatDescription(); }
                catch (System.Diagnostics.Eventing.Reader.EventLogException) { description = null; }
                builder.Row(
                    SystemReportValue.DateTime(ev.TimeCreated),
                    SystemReportValue.Text(ev.ProviderName),
                    SystemReportValue.Text(description
                                           ?? string.Join(", ", ev.Properties.Select(p => p.Value?.ToString()))));
            }
        }
        catch (Exception ex) when (ex is System.Diagnostics.Eventing.Reader.EventLogException
                                       or UnauthorizedAccessException)
        {
            context.Log.Debug("SystemReport: Application event log not readable: " + ex.Message);
            // An access denial becomes RequiresAdministrator; any other event log error becomes
            // ReadFailed.
            builder.Note(ex is UnauthorizedAccessException
                ? SystemReportNote.RequiresAdministrator : SystemReportNote.ReadFailed);
        }
    }

    /// <summary>
    /// File data shown for process images and modules; each field is null when it cannot be read.
    /// </summary>
    private sealed record FileDetails(Version? Version, ulong? Size, DateTime? Date, string? Company);

    /// <summary>
    /// Looks up or reads the file data for a path, using a cache supplied by the caller.
    /// </summary>
    private static FileDetails? GetFile(Dictionary<string, FileDetails?> cache, string? path)
    {
        // A null or empty path gives null without touching the cache.
        if (string.IsNullOrEmpty(path))
            return null;
        // Null results are cached too, so a missing or unreadable file is probed only once.
        if (cache.TryGetValue(path, out FileDetails? cached))
            return cached;

        FileDetails? details = null;
        try
        {
            var file = new System.IO.FileInfo(path);
            // A path that does not exist gives null details.
            if (file.Exists)
            {
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
                // An all-zero file version reads as no version; for example, 10.0.19041.1 gives a
                // non-zero sum and is kept.
                Version? version = info.FileMajorPart + info.FileMinorPart + info.FileBuildPart
                                   + info.FilePrivatePart > 0
                    ? new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart)
                    : null;
                // The file date is LastWriteTime in local time, and the company comes from the
                // version resource.
                details = new FileDetails(version, (ulong)file.Length, file.LastWriteTime, info.CompanyName);
            }
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException
                                       or ArgumentException or NotSupportedException)
        {
            // Unformattable paths and removed files read as empty cells instead of aborting the node.
        }

        // Stored even when null, which lets the null check above reuse failed lookups.
        cache[path] = details;
        return details;
    }

    #endregion

    #region Specification

    private static SystemReportNode CreateSystemSummary()
    {
        // The summary is a single Cheap node; its groups are written one after another by
        // ReadSystemSummary.
        return Node("SystemSummary")
            .WithContent(SystemReportCost.Cheap, ReadSystemSummary);
    }

    private static void ReadSystemSummary(
        SystemReportContext context, SystemReportSectionBuilder builder, CancellationToken cancellationToken)
    {
        DeskInfoEngine engine = context.Engine;
        // Each async engine snapshot is awaited synchronously with the same cancellation token;
        // the user snapshot is read synchronously.
        OperatingSystemSnapshot os = SystemReportContext.Wait(engine.OperatingSystem.GetSnapshotAsync(cancellationToken), cancellationToken);
        HardwareSnapshot hardware = SystemReportContext.Wait(engine.Hardware.GetSnapshotAsync(cancellationToken), cancellationToken);
        UserSnapshot user = engine.User.GetSnapshot();
        HardwareDetailsSnapshot details = SystemReportContext.Wait(engine.Hardware.GetDetailsAsync(cancellationToken), cancellationToken);
        OperatingSystemDetailsSnapshot osDetails = SystemReportContext.Wait(engine.OperatingSystem.GetDetailsAsync(cancellationToken), cancellationToken);
        // Memory status may be null, in which case the memory lines taken from it are empty.
        MemoryStatusSnapshot? memory = engine.OperatingSystem.GetMemoryStatus();

        // GroupByKey starts a named group, and the Add calls that follow belong to it until the
        // next group.
        builder.GroupByKey("OperatingSystem");
        builder.Add("OsName", os.ProductName);
        // A version is shown only when Major is positive, and a negative UBR becomes 0. For
        // example, 10.0.22631 with UBR -1 gives 10.0.22631.0.
        builder.Add("Version", SystemReportValue.Version(os.Major > 0
            ? new Version(os.Major, os.Minor, os.Build, Math.Max(0, os.Ubr)) : null));
        builder.AddIfPresent("OtherOsDescription", SystemReportValue.Text(osDetails.OtherTypeDescription));
        builder.Add("OsManufacturer", osDetails.Manufacturer);

        builder.GroupByKey("Computer");
        // Machine name and user name are marked sensitive.
        builder.Add("SystemName", SystemReportValue.Text(user.MachineName).AsSensitive());
        builder.Add("SystemManufacturer", hardware.SystemManufacturer);
        builder.Add("SystemModel", hardware.SystemModel);
        builder.Add("SystemType", details.SystemType);
        builder.Add("SystemSku", details.SystemSku);

        builder.GroupByKey("Processor");
        AddProcessors(builder, hardware, details);

        builder.GroupByKey("BiosAndMainboard");
        builder.Add("BiosManufacturer", details.BiosManufacturer);
        builder.Add("BiosVersion", hardware.BiosVersion);
        builder.Add("BiosReleaseDate", SystemReportValue.Date(hardware.BiosReleaseDate));
        builder.Add("SmbiosVersion", details.SmbiosVersion);
        builder.Add("EmbeddedControllerVersion", details.EmbeddedControllerVersion);
        // An unknown firmware type gives an empty value, and legacy BIOS mode is marked as a
        // warning.
        builder.Add("BiosMode", details.FirmwareType == FirmwareType.Unknown ? SystemReportValue.Empty
            : SystemReportValue.Enum(details.FirmwareType).AsWarning(details.FirmwareType == FirmwareType.Bios));
        builder.Add("BaseBoardManufacturer", hardware.MotherboardManufacturer);
        builder.Add("BaseBoardProduct", hardware.MotherboardModel);
        builder.Add("BaseBoardVersion", details.BaseBoardVersion);
        builder.Add("PlatformRole", SystemReportValue.Enum(details.PlatformRole));
        // Uses the hardware snapshot's secure-boot flag, mapped like the Security section's value.
        builder.Add("SecureBootState", SystemReportValue.Enum(ToSecureBootState(hardware.SecureBootEnabled))
            .AsWarning(hardware.SecureBootEnabled == false));

        builder.GroupByKey("WindowsEnvironment");
        builder.Add("WindowsDirectory", osDetails.WindowsDirectory);
        builder.Add("SystemDirectory", osDetails.SystemDirectory);
        builder.Add("BootDevice", osDetails.BootDevice);
        builder.Add("Locale", SystemReportValue.Culture(osDetails.LocaleName));
        builder.Add("HalVersion", SystemReportValue.Version(osDetails.HalVersion));
        builder.Add("UserName", SystemReportValue.Text(user.UserName).AsSensitive());
        builder.Add("TimeZone", SystemReportValue.TimeZone(osDetails.TimeZoneId));

        // Installed versus usable physical memory, the virtual address space, and the page files.
        builder.GroupByKey("Memory");
        // Installed memory comes from the hardware snapshot, and total and available from the
        // memory status, so the two can differ.
        builder.Add("InstalledPhysicalMemory", SystemReportValue.Bytes(hardware.TotalPhysicalMemoryBytes));
        builder.Add("TotalPhysicalMemory", SystemReportValue.Bytes(memory?.TotalPhysicalBytes));
        builder.Add("AvailablePhysicalMemory", SystemReportValue.Bytes(memory?.AvailablePhysicalBytes));
        builder.Add("TotalVirtualMemory", SystemReportValue.Bytes(memory?.TotalVirtualBytes));
        builder.Add("AvailableVirtualMemory", SystemReportValue.Bytes(memory?.AvailableVirtualBytes));
        builder.Add("PageFileSpace", SystemReportValue.Bytes(hardware.PageFileBytes));
        // Lists the page file paths from the OS details.
        builder.Add("PageFile", SystemReportValue.TextList(osDetails.PageFiles.Select(p => p.Path)));

        // The Windows status follows the machine identity.
        cancellationToken.ThrowIfCancellationRequested();
        // The Windows status group is written last, after a cancellation check.
        AddWindowsStatus(context, builder, os, cancellationToken);
    }

    private static void AddWindowsStatus(SystemReportContext context, SystemReportSectionBuilder builder,
        OperatingSystemSnapshot os, CancellationToken cancellationToken)
    {
        DeskInfoEngine engine = context.Engine;
        // Both snapshots are read before the group starts, so a failed read adds no partial group.
        SystemManagementSnapshot system = SystemReportContext.Wait(engine.SystemManagement.GetSnapshotAsync(cancellationToken), cancellationToken);
        VirtualMachineSnapshot virtualMachine = SystemReportContext.Wait(engine.VirtualMachine.GetSnapshotAsync(cancellationToken), cancellationToken);
        builder.GroupByKey("WindowsStatus");
        builder.Add("OsEdition", os.EditionId);
        builder.Add("OsCodename", os.Codename);
        builder.Add("OsInstallDate", SystemReportValue.DateTime(os.InstallDate));
        builder.Add("LastBootTime", SystemReportValue.DateTime(engine.OperatingSystem.GetLastBootTime()));
        builder.Add("Uptime", SystemReportValue.Duration(engine.OperatingSystem.GetUptime()));
        // A known status other than Licensed is a warning; an unknown status is shown without one.
        builder.Add("ActivationStatus", SystemReportValue.Enum(system.LicenseStatus)
            .AsWarning(system.LicenseStatus is not null and not WindowsLicenseStatus.Licensed));
        builder.Add("LastWindowsUpdate", system.LastWindowsUpdateHotfixId);
        builder.Add("LastWindowsUpdateDate", SystemReportValue.Date(system.LastWindowsUpdateInstalledOn));
        // A pending reboot is marked as a warning.
        builder.Add("RebootPending", SystemReportValue.Boolean(system.IsRebootPending)
            .AsWarning(system.IsRebootPending));
        // Only an explicit true shows Domain; null or false shows Workgroup. Both are marked
        // sensitive.
        if (system.PartOfDomain == true)
            builder.Add("Domain", SystemReportValue.Text(system.DomainName).AsSensitive());
        else
            builder.Add("Workgroup", SystemReportValue.Text(system.WorkgroupName).AsSensitive());
        builder.Add("AzureAdJoined", SystemReportValue.Boolean(system.IsAzureAdJoined));
        builder.Add("VirtualMachine", SystemReportValue.Boolean(virtualMachine.IsVirtualMachine));
        // The product and guest-tool lines appear only for virtual machines.
        if (virtualMachine.IsVirtualMachine)
        {
            // The product name is preferred over the vendor name.
            builder.AddIfPresent("VirtualMachineProduct",
                SystemReportValue.Text(virtualMachine.Product ?? virtualMachine.VendorName));
            // The guest tools version is preferred over the guest tools name.
            builder.AddIfPresent("GuestTools",
                SystemReportValue.Text(virtualMachine.GuestToolsVersion ?? virtualMachine.GuestTools));
        }
    }

    /// <summary>
    /// Each processor's name, clock, cores and caches; when none is enumerated, falls back to the
    /// hardware snapshot's CPU name so the group never comes up empty.
    /// </summary>
    private static void AddProcessors(SystemReportSectionBuilder builder, HardwareSnapshot hardware,
        HardwareDetailsSnapshot details)
    {
        // With no enumerated processors, only the snapshot's CPU name is written.
        if (details.Processors.Count == 0)
        {
            builder.Add("Processor", hardware.CpuName);
            return;
        }

        // Each processor repeats the same keys one after another, so two CPUs give two Processor
        // lines.
        foreach (ProcessorInfo cpu in details.Processors)
        {
            // A processor without a name falls back to the snapshot's CPU name.
            builder.Add("Processor", cpu.Name ?? hardware.CpuName);
            builder.Add("ProcessorClockSpeed", SystemReportValue.MegaHertz(cpu.MaxClockSpeedMHz));
            builder.Add("ProcessorCores", SystemReportValue.Integer(cpu.NumberOfCores));
            builder.Add("LogicalProcessors", SystemReportValue.Integer(cpu.NumberOfLogicalProcessors));
            builder.AddIfPresent("L2CacheSize", SystemReportValue.Bytes(cpu.L2CacheBytes));
            builder.AddIfPresent("L3CacheSize", SystemReportValue.Bytes(cpu.L3CacheBytes));
        }
    }

    /// <summary>
    /// Maps the secure-boot state onto the report vocabulary; an unknown state (legacy BIOS) reads
    /// as Unsupported.
    /// </summary>
    internal static SecureBootState ToSecureBootState(bool? enabled)
        => enabled switch
        {
            true => SecureBootState.On,
            false => SecureBootState.Off,
            null => SecureBootState.Unsupported
        };

    #endregion

    /// <summary>The ordered top-level nodes.</summary>
    public static IReadOnlyList<SystemReportNode> Build()
    {
        // The order of this list is the order of the top-level nodes in the report.
        return new List<SystemReportNode>
        {
            CreateSystemSummary(),
            CreateSecurity(),
            CreateHardwareResources(),
            CreateComponents(),
            CreateSoftwareEnvironment(),
            CreateProductKeys()
        };
    }

    /// <summary>
    /// Creates a node with only its id; children and sections are added by the callers.
    /// </summary>
    private static SystemReportNode Node(string id) => new(id);
}
