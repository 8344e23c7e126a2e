/*
 * Lists the machine's graphics adapters with names and memory sizes, computing them once and
 * caching the list. DXGI enumeration is tried first. Only when it yields no named adapter does the
 * code query WMI's Win32_VideoController. In that path it looks up each controller's memory in the
 * display adapter class registry keys and falls back to WMI's AdapterRAM for dedicated memory.
 * GetAdaptersAsync runs the work on the thread pool, and a lock makes concurrent first calls wait
 * for a single enumeration.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using System.Security;
using System.Linq;

namespace MelsaRa.DeskInfo.Lib.Engine
{
    /// <summary>
    /// Provides the GPU adapters of the machine.
    /// </summary>
    public sealed class GpuProvider
    {
        private readonly EngineOptions _options;
        private readonly IEngineLogger _log;
        /// <summary>
        /// Display adapter class key; each subkey under it is searched for the adapter's driver
        /// values.
        /// </summary>
        private const string GPU_REGISTRY_PATH = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}\"; // 4d36e968-e325-11ce-bfc1-08002be10318 is guid of display devices.
        /// <summary>
        /// Value names read from a matched subkey: this QWORD dedicated size is read first, the
        /// binary dedicated size is used when it gives nothing positive, and the shared size is
        /// read separately.
        /// </summary>
        private const string GPU_MEMORY_QWORD_KEY = @"HardwareInformation.qwMemorySize";
        private const string GPU_MEMORY_BINARY_KEY = @"HardwareInformation.MemorySize";
        private const string GPU_SHARED_MEMORY_KEY = @"HardwareInformation.SharedSystemMemory";

        public GpuProvider(EngineOptions options)
        {
            // Null options throw at once; the logger is taken from options here and used for WMI
            // failures.
            _options = options ?? throw new ArgumentNullException(nameof(options));
            _log = _options.Logger;
        }

        public Task<IReadOnlyList<GpuAdapterInfo>> GetAdaptersAsync(CancellationToken cancellationToken = default)
        {
            // The token can cancel the task only before it starts; enumeration itself never checks
            // it.
            return Task.Run<IReadOnlyList<GpuAdapterInfo>>(() =>
            {
                return this.GetAllGPUs();
            }, cancellationToken);
        }

        /// <summary>
        /// Null until the first enumeration; afterwards the same list instance goes to every
        /// caller, even when empty, so the machine is not re-enumerated for this provider's
        /// lifetime.
        /// </summary>
        private List<GpuAdapterInfo> _allGPUs;
        private readonly object _syncRoot = new object();

        private List<GpuAdapterInfo> GetAllGPUs()
        {
            // The lock makes a concurrent caller wait for the running enumeration instead of
            // starting its own.
            lock (_syncRoot)
            {
                // Before create instance and assign it to variable, use cache if exists but return the same instance to hold consistency.
                if (_allGPUs == null) this.UpdateAllGPUs();
                return _allGPUs ?? new List<GpuAdapterInfo>();
            }
        }

        private void UpdateAllGPUs()
        {
            // Create the instance.
            var list = new List<GpuAdapterInfo>();

            // Prefer DXGI enumeration, which reports the real 64-bit DedicatedVideoMemory
            // (Win32_VideoController.AdapterRAM wraps at 4096 MB for GPUs with more VRAM).
            try
            {
                var adapters = DxgiGpuInfo.GetAdapters();
                int index = 0;
                foreach (var adapter in adapters)
	            {
		            // Adapters with a blank description are dropped without consuming an index, so
		            // indexes stay contiguous from 0.
		            if (!string.IsNullOrWhiteSpace(adapter.Description))
		            {
			            list.Add(new GpuAdapterInfo(index, adapter.Description, adapter.DedicatedVideoMemory, adapter.SharedSystemMemory));
			            index++;
		            }
	            }
            }
            catch
            {
                // An exception discards any DXGI results gathered so far, so the WMI path starts
                // from an empty list.
                list.Clear();
            }
            // Any named DXGI adapter ends the work here; WMI and the registry are then not
            // consulted.
            if (list.Count > 0)
            {
                _allGPUs = list;
                return;
            }

            try
            {
                // Only controllers with a PNPDeviceID are returned; Description and PNPDeviceID
                // feed the registry lookup, and AdapterRAM is the last fallback.
                using (var searcher = new ManagementObjectSearcher("SELECT Description, PNPDeviceID, AdapterRAM FROM Win32_VideoController WHERE PNPDeviceID IS NOT NULL"))
                {
                    using (var queryResults = searcher.Get())
                    {
                        int nCnt = 0;
                        foreach (ManagementObject moGPU in queryResults)
	                    {
		                    var name = moGPU["Description"]?.ToString() ?? string.Empty;
		                    // Nameless controllers are disposed and skipped without taking an
		                    // index.
		                    if (string.IsNullOrWhiteSpace(name))
		                    {
			                    moGPU.Dispose();
			                    continue;
		                    }
		                    
		                    var pnpDeviceId = moGPU["PNPDeviceID"]?.ToString() ?? string.Empty;
		                    
		                    // Initialize memory values
		                    ulong dedicatedVram = 0;
		                    ulong sharedVram = 0;
		                    
		                    // Try to read memory from registry first (more accurate for modern systems)
		                    var memoryInfo = GetGPUMemoryFromRegistry(name, pnpDeviceId);
		                    // Registry values are used only when the dedicated size is positive,
		                    // so a hit with zero dedicated but nonzero shared memory is discarded;
		                    // on the AdapterRAM fallback, shared memory stays 0.
		                    if (memoryInfo.Dedicated > 0)
		                    {
			                    dedicatedVram = memoryInfo.Dedicated;
			                    sharedVram = memoryInfo.Shared;
		                    }
		                    else if (moGPU["AdapterRAM"] != null)
		                    {
			                    // Fallback to WMI AdapterRAM (may not work correctly on all systems)
			                    dedicatedVram = Convert.ToUInt64(moGPU["AdapterRAM"]);
		                    }
		                    
		                    list.Add(new GpuAdapterInfo(nCnt, name, dedicatedVram, sharedVram));
		                    nCnt++;
		                    // Disposed after its values are copied, on the add path as on the skip
		                    // path above.
		                    moGPU.Dispose();
	                    }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure partway through keeps the controllers already added, and that partial
                // or empty list is still cached below.
                _log.Warn("GpuProvider: GPU enumeration via WMI failed", ex);
            }
            
            _allGPUs = list;
        }
        
        /// <summary>
        /// Reads the GPU memory sizes from the display adapter class keys in the registry.
        /// </summary>
        private static (ulong Dedicated, ulong Shared) GetGPUMemoryFromRegistry(string gpuName, string pnpDeviceId)
        {
            // Returns the sizes of the first matching subkey even when they are zero, and (0, 0)
            // when nothing matches or the class key is absent. Only security and access exceptions
            // are absorbed at this level; other exceptions from opening the class key or listing
            // its subkeys reach the caller.
            try
            {
                // Open the display devices registry key
                using (var basePath = Registry.LocalMachine.OpenSubKey(GPU_REGISTRY_PATH.TrimEnd('\\')))
                {
                    if (basePath == null)
                        return (0, 0);
                    
                    // Get all subkeys (each representing a GPU)
                    foreach (var subKeyName in basePath.GetSubKeyNames())
                    {
                        try
                        {
                            // Each subkey has its own try, so an unreadable subkey is skipped and
                            // the search continues with the next.
                            using (var subKey = basePath.OpenSubKey(subKeyName))
                            {
                                if (subKey == null)
                                    continue;
                                
                                // Get adapter identification
                                var driverDesc = subKey.GetValue("DriverDesc")?.ToString();
                                var matchingDeviceId = subKey.GetValue("MatchingDeviceId")?.ToString();
                                
                                // Check if this is the GPU we're looking for
                                bool isMatch = false;
                                // The driver description is compared first, ignoring case; the
                                // device-id test runs only when it fails. Example: PNPDeviceID
                                // PCI\VEN_AAAA&DEV_BBBB&SUBSYS_CCCC\X contains MatchingDeviceId
                                // pci\ven_aaaa&dev_bbbb when case is ignored, so it matches.
                                if (!string.IsNullOrEmpty(driverDesc) && 
                                    driverDesc.Equals(gpuName, StringComparison.OrdinalIgnoreCase))
                                {
                                    isMatch = true;
                                }
                                else if (!string.IsNullOrEmpty(pnpDeviceId) && 
                                         !string.IsNullOrEmpty(matchingDeviceId))
                                {
                                    // PNPDeviceID format: PCI\VEN_XXXX&DEV_XXXX&SUBSYS_XXXX...
                                    // MatchingDeviceId format: PCI\VEN_XXXX&DEV_XXXX&SUBSYS_XXXX...
                                    isMatch = pnpDeviceId.IndexOf(matchingDeviceId, StringComparison.OrdinalIgnoreCase) >= 0;
                                }
                                
                                if (isMatch)
                                {
                                    // Try HardwareInformation.qwMemorySize first (QWORD - 8 bytes, preferred)
                                    ulong dedicated = 0;
                                    ulong shared = 0;
                                    
                                    // RegistryKey.GetValue returns a QWORD boxed as long, which
                                    // ConvertRegistryValueToLong accepts when positive.
                                    var memoryValue = subKey.GetValue(GPU_MEMORY_QWORD_KEY);
                                    if (memoryValue != null)
                                    {
                                        var longValue = ConvertRegistryValueToLong(memoryValue);
                                        if (longValue > 0)
                                            dedicated = (ulong)longValue;
                                    }
                                    
                                    // Fallback to HardwareInformation.MemorySize (BINARY - 4 or 8 bytes, legacy)
                                    if (dedicated == 0)
                                    {
                                        memoryValue = subKey.GetValue(GPU_MEMORY_BINARY_KEY);
                                        if (memoryValue is byte[] bytes && bytes.Length > 0)
                                        {
                                            // Only exactly 4 bytes or at least 8 bytes are
                                            // decoded; lengths 1 to 3 and 5 to 7 leave dedicated
                                            // at 0, and an 8-byte value that is not positive
                                            // counts as absent.
                                            if (bytes.Length == 4)
                                            {
                                                // 32-bit value (little-endian)
                                                dedicated = (ulong)BitConverter.ToUInt32(bytes, 0);
                                            }
                                            else if (bytes.Length >= 8)
                                            {
                                                // 64-bit value (little-endian)
                                                long longValue = BitConverter.ToInt64(bytes, 0);
                                                if (longValue > 0)
                                                    dedicated = (ulong)longValue;
                                            }
                                        }
                                    }
                                    
                                    // Try shared memory
                                    var sharedValue = subKey.GetValue(GPU_SHARED_MEMORY_KEY);
                                    // The second value name is tried only when the first is
                                    // missing entirely, not when it holds zero.
                                    if (sharedValue == null)
                                        sharedValue = subKey.GetValue("HardwareInformation.qwSharedSystemMemory");
                                    
                                    if (sharedValue != null)
                                    {
                                        var longValue = ConvertRegistryValueToLong(sharedValue);
                                        if (longValue > 0)
                                            shared = (ulong)longValue;
                                    }
                                    
                                    // The search stops at the first match, so a later subkey for
                                    // the same adapter is never read.
                                    return (dedicated, shared);
                                }
                            }
                        }
                        catch
                        {
                            // Skip invalid registry keys
                        }
                    }
                }
            }
            catch (SecurityException)
            {
                // Access denied - not critical, just return 0
            }
            catch (UnauthorizedAccessException)
            {
                // Access denied - not critical, just return 0
            }
            
            return (0, 0);
        }
        
        /// <summary>
        /// Converts registry value to long, handling different possible types.
        /// </summary>
        private static long ConvertRegistryValueToLong(object value)
        {
            // Each case returns only positive values; zero, negative and unrecognized types all
            // give 0, and boxed int and long cover registry DWORD and QWORD values.
            if (value is long longValue && longValue > 0)
                return longValue;
            
            if (value is int intValue && intValue > 0)
                return intValue;
            
            if (value is uint uintValue && uintValue > 0)
                return uintValue;
            
            // A ulong above long.MaxValue cannot be represented and yields 0.
            if (value is ulong ulongValue && ulongValue > 0 && ulongValue <= long.MaxValue)
                return (long)ulongValue;
            
            // Example: the 4-byte little-endian value 00 00 00 80 reads as uint 2,147,483,648,
            // which a signed int read would have made negative; arrays of 5 to 7 bytes use only
            // their first four.
            if (value is byte[] bytes && bytes.Length > 0)
            {
                // Handle byte array representations (both 4-byte and 8-byte formats)
                if (bytes.Length >= 8)
                {
                    // A non-positive 8-byte value returns 0 without falling back to the first four
                    // bytes.
                    long result = BitConverter.ToInt64(bytes, 0);
                    if (result > 0)
                        return result;
                }
                else if (bytes.Length >= 4)
                {
                    uint result = BitConverter.ToUInt32(bytes, 0);
                    if (result > 0)
                        return result;
                }
            }
            
            return 0;
        }
    }
}
