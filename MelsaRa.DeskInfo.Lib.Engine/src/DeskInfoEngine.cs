using System.Management;

namespace MelsaRa.DeskInfo.Lib.Engine;

/// <summary>
/// The front of the engine: one instance per application holds the providers, builds the
/// system report and reports arriving USB devices.
/// </summary>
public sealed class DeskInfoEngine : IDisposable
{
    private readonly object _usbLock = new();
    private EventHandler<UsbDeviceArrivedEventArgs>? _usbDeviceArrived;
    private ManagementEventWatcher? _usbWatcher;
    private bool _disposed;

    public DeskInfoEngine(EngineOptions? options = null)
    {
        Options = options ?? new EngineOptions();
        OperatingSystem = new OperatingSystemProvider(Options);
        Hardware = new HardwareProvider(Options);
        User = new UserProvider(Options);
        Battery = new BatteryProvider(Options);
        SystemManagement = new SystemManagementProvider(Options);
        VirtualMachine = new VirtualMachineProvider(Options);
        ProductKeys = new ProductKeyProvider(Options);
        Security = new SecurityProvider(this, Options);
        Gpus = new GpuProvider(Options);
        Network = new NetworkProvider(Options);
    }

    public EngineOptions Options { get; }

    public OperatingSystemProvider OperatingSystem { get; }

    public HardwareProvider Hardware { get; }

    public UserProvider User { get; }

    public BatteryProvider Battery { get; }

    public SystemManagementProvider SystemManagement { get; }

    public VirtualMachineProvider VirtualMachine { get; }

    public ProductKeyProvider ProductKeys { get; }

    public SecurityProvider Security { get; }

    public GpuProvider Gpus { get; }

    public NetworkProvider Network { get; }

    /// <summary>
    /// Reads the whole system report (summary, security, hardware resources, components,
    /// software environment, product keys) on the thread pool.
    /// </summary>
    public Task<SystemReport> CreateSystemReportAsync(CancellationToken cancellationToken = default)
        => Task.Run(() => SystemReportLoader.Load(new SystemReportContext(this), SystemReportCatalog.Build(), cancellationToken),
            cancellationToken);

    /// <summary>
    /// Raised on a WMI thread when a USB device arrives. The first handler starts the watch, the
    /// last one removed stops it.
    /// </summary>
    public event EventHandler<UsbDeviceArrivedEventArgs>? UsbDeviceArrived
    {
        add
        {
            lock (_usbLock)
            {
                _usbDeviceArrived += value;
                // The watch starts only once, for the first handler. If starting failed, the field
                // stays null and the next add tries again. After Dispose, handlers are still added
                // but no watch starts.
                if (_usbDeviceArrived is not null && _usbWatcher is null && !_disposed)
                    _usbWatcher = StartUsbWatcher();
            }
        }
        remove
        {
            lock (_usbLock)
            {
                _usbDeviceArrived -= value;
                if (_usbDeviceArrived is null)
                    StopUsbWatcher();
            }
        }
    }

    private ManagementEventWatcher? StartUsbWatcher()
    {
        try
        {
            var watcher = new ManagementEventWatcher(new ManagementScope(WmiQuery.CimV2),
                new WqlEventQuery("__InstanceCreationEvent", TimeSpan.FromSeconds(2), "TargetInstance ISA 'Win32_PnPEntity'"));
            watcher.EventArrived += OnDeviceCreated;
            watcher.Start();
            return watcher;
        }
        catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException
                                       or System.Runtime.InteropServices.COMException or PlatformNotSupportedException)
        {
            Options.Logger.Warn("DeskInfoEngine: USB arrival watch not started", ex);
            return null;
        }
    }

    private void StopUsbWatcher()
    {
        // The field is cleared first, so a later add starts a fresh watcher even if stopping this
        // one fails.
        ManagementEventWatcher? watcher = _usbWatcher;
        _usbWatcher = null;
        if (watcher is null)
            return;
        try
        {
            watcher.EventArrived -= OnDeviceCreated;
            watcher.Stop();
        }
        catch (Exception ex) when (ex is ManagementException or System.Runtime.InteropServices.COMException)
        {
            Options.Logger.Debug("DeskInfoEngine: USB arrival watch stop failed: " + ex.Message);
        }
        // Disposal runs even when Stop threw one of the caught exceptions.
        watcher.Dispose();
    }

    private void OnDeviceCreated(object sender, EventArrivedEventArgs e)
    {
        try
        {
            if (e.NewEvent["TargetInstance"] is not ManagementBaseObject device)
                return;
            string? pnpDeviceId = WmiQuery.GetString(device, "PNPDeviceID");
            // Only ids under USB\ or USBSTOR\ pass; every other PnP entity is ignored.
            if (pnpDeviceId is null
                || !pnpDeviceId.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase)
                && !pnpDeviceId.StartsWith(@"USBSTOR\", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The name falls back to the description and then to the id, so it is never null.
            string description = WmiQuery.GetString(device, "Name") ?? WmiQuery.GetString(device, "Description") ?? pnpDeviceId;
            List<UsbDeviceInfo> drives;
            // The USB disk list is read fresh for every arrival, on the WMI event thread.
            using (var usbDrives = new SystemUsbDrives())
            {
                drives = usbDrives.GetUSBDrivesInfo();
            }
            // Handlers run on the watcher's thread, outside _usbLock.
            _usbDeviceArrived?.Invoke(this, new UsbDeviceArrivedEventArgs(pnpDeviceId, description, FindUsbDrive(drives, pnpDeviceId)!));
        }
        catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException
                                       or System.Runtime.InteropServices.COMException)
        {
            Options.Logger.Warn("DeskInfoEngine: USB arrival not readable", ex);
        }
    }

    /// <summary>
    /// The USB disk behind an arrived device: the disk with the same PnP id, else the disk whose
    /// PnP id ends in the same instance (serial) segment, as "USBSTOR\...\SERIAL&amp;0" does for
    /// "USB\VID_...\SERIAL"; <c>null</c> when none matches.
    /// </summary>
    internal static UsbDeviceInfo? FindUsbDrive(IEnumerable<UsbDeviceInfo> drives, string pnpDeviceId)
    {
        // Disks without a PnP id can never match.
        List<UsbDeviceInfo> list = drives.Where(d => d.PnpDeviceId is not null).ToList();
        UsbDeviceInfo? exact = list.FirstOrDefault(d => string.Equals(d.PnpDeviceId, pnpDeviceId, StringComparison.OrdinalIgnoreCase));
        if (exact is not null)
            return exact;

        int slash = pnpDeviceId.LastIndexOf('\\');
        // For example, "USB\VID_1234&PID_5678\ABC123" gives "ABC123", which matches
        // "USBSTOR\DISK&VEN_X\ABC123&0".
        string instance = slash >= 0 ? pnpDeviceId[(slash + 1)..] : string.Empty;
        // An id with no backslash, or one that ends in a backslash, has no instance segment, so
        // only the exact match applies.
        if (instance.Length == 0)
            return null;
        return list.FirstOrDefault(d =>
        {
            string id = d.PnpDeviceId!;
            int last = id.LastIndexOf('\\');
            string tail = last >= 0 ? id[(last + 1)..] : id;
            // Requiring the "&" boundary keeps "ABC1" from matching "ABC123&0".
            return tail.Equals(instance, StringComparison.OrdinalIgnoreCase)
                || tail.StartsWith(instance + "&", StringComparison.OrdinalIgnoreCase);
        });
    }

    public void Dispose()
    {
        lock (_usbLock)
        {
            if (_disposed)
                return;
            _disposed = true;
            // Handlers are dropped before the watcher stops, and _disposed keeps later adds from
            // starting a new watch.
            _usbDeviceArrived = null;
            StopUsbWatcher();
        }
    }
}
