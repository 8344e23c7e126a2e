/*
 * Builds a single record of domain membership, cloud join, the most recent hotfix, reboot-pending
 * flags, Windows license status and battery capacities, read from WMI and the local-machine
 * registry. The constructor wraps BuildSnapshot in a Lazy, so the first GetSnapshotAsync call runs
 * every query on a thread-pool thread and later calls return the same cached record. Each source
 * is read inside its own try block that swallows failures. A failing source leaves its fields at
 * null or false while the other sources still fill in.
 */
using System;
using System.Globalization;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace MelsaRa.DeskInfo.Lib.Engine;

/// <summary>
/// Ruft windows- und domänenbezogene verwaltungsdaten aus wmi/wql und registry-quellen ab (domänenzugehörigkeit, azure ad join, letztes windows-update, ausstehender neustart, windows-aktivierungsstatus, akkuwerte).
/// </summary>
/// <remarks>
/// <para>
/// exchange online und sharepoint online werden nicht erfasst, da es ohne online-admin-zugangsdaten keine sinnvolle wmi/registry-quelle gibt.
/// </para>
/// <para>
/// azure ad join wird heuristisch erfasst, indem geprüft wird, ob in <c>HKLM\SYSTEM\CurrentControlSet\Control\CloudDomainJoin\JoinInfo</c> mindestens ein unterschlüssel existiert.
/// </para>
/// <para>
/// akkuwerte kommen aus <c>root\WMI\BatteryStaticData.DesignedCapacity</c> und <c>root\WMI\BatteryFullChargedCapacity.FullChargedCapacity</c> (beide in mWh geliefert); nicht jede plattform hat diesen provider — desktops ohne akku liefern <see langword="null"/>-werte. plausibilitätsprüfung: wenn fullcharged / designed > 200 prozent, werden beide werte verworfen und als <see langword="null"/> geliefert.
/// </para>
/// </remarks>
public sealed class SystemManagementProvider
{
    private readonly IEngineLogger _log;
    private readonly Lazy<SystemManagementSnapshot> _snapshot;

    public SystemManagementProvider(EngineOptions options)
    {
        if (options == null)
        {
            throw new ArgumentNullException(nameof(options));
        }

        _log = options.Logger;
        // ExecutionAndPublication makes concurrent first callers wait for one BuildSnapshot run
        // instead of querying WMI several times.
        _snapshot = new Lazy<SystemManagementSnapshot>(BuildSnapshot, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    /// <summary>
    /// Liefert den verwaltungs-snapshot.
    /// </summary>
    public Task<SystemManagementSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default)
    {
        // The token only cancels the task if it is signalled before the task starts; once
        // BuildSnapshot is running, the WMI queries are not interrupted.
        return Task.Run(() => _snapshot.Value, cancellationToken);
    }

    private SystemManagementSnapshot BuildSnapshot()
    {
        // Win32_ComputerSystem.PartOfDomain + Domain + Workgroup
        bool? partOfDomain = null;
        string? domainName = null;
        string? workgroupName = null;
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT PartOfDomain, Domain, Workgroup FROM Win32_ComputerSystem");
            using var results = searcher.Get();
            // With no rows all three values stay null; with several rows the last one wins.
            foreach (ManagementObject item in results)
            {
                var raw = item["PartOfDomain"];
                // A PartOfDomain value that is present but not a bool yields false rather than
                // null.
                partOfDomain = raw is bool pod && pod;

                domainName = item["Domain"]?.ToString();
                workgroupName = item["Workgroup"]?.ToString();
                item.Dispose();
            }
        }
        catch
        {
            // ignored
        }

        // Azure AD join (heuristisch)
        bool isAzureAdJoined = false;
        try
        {
            // OpenSubKey returns null for a missing key. An existing JoinInfo key with zero
            // subkeys still counts as not joined.
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\CloudDomainJoin\JoinInfo");
            isAzureAdJoined = key != null && key.GetSubKeyNames().Length > 0;
        }
        catch
        {
            // ignored
        }

        // letztes windows-update: jüngste 'hotfixid/installedon'-kombination aus Win32_QuickFixEngineering
        string? hotfixId = null;
        DateTime? lastInstalledOn = null;
        try
        {
            // Starting at MinValue lets the first parsable entry win; the strict greater-than
            // below keeps the first hotfix seen when two share the latest date.
            var latest = DateTime.MinValue;
            using var searcher = new ManagementObjectSearcher("SELECT HotFixID, InstalledOn FROM Win32_QuickFixEngineering");
            using var results = searcher.Get();
            foreach (ManagementObject item in results)
            {
                var dateStr = item["InstalledOn"]?.ToString();
                var id = item["HotFixID"]?.ToString();
                item.Dispose();
                // Rows with an empty id or an unparsable date are skipped. Invariant culture reads
                // month first, so a day-first string whose day is above 12 fails to parse and is
                // ignored.
                if (!string.IsNullOrEmpty(dateStr) && !string.IsNullOrEmpty(id) && DateTime.TryParse(dateStr, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt) && dt > latest)
                {
                    latest = dt;
                    hotfixId = id;
                }
            }

            // The date is set only when a hotfix matched, so the snapshot never carries MinValue.
            if (hotfixId != null)
            {
                lastInstalledOn = latest;
            }
        }
        catch
        {
            // ignored
        }

        // reboot pending
        bool isRebootPending = false;
        try
        {
            // Either marker key alone is enough; the second lookup runs only if the first key is
            // absent.
            isRebootPending =
                KeyExists(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired")
                || KeyExists(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending");
        }
        catch
        {
            // ignored
        }

        // windows-lizenzstatus aus SoftwareLicensingProduct.LicenseStatus für die windows-anwendungs-guid
        WindowsLicenseStatus? licenseStatus = null;
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT LicenseStatus FROM SoftwareLicensingProduct WHERE ApplicationID = '55c92734-d682-4d71-983e-d6ec3f16059f' AND PartialProductKey IS NOT NULL");
            using var results = searcher.Get();
            // Without a Licensed row the loop keeps the status of the last row. A Licensed row
            // stops the loop, so it wins over any other row. No matching rows leaves null.
            foreach (ManagementObject item in results)
            {
                // Convert.ToUInt32 turns a null property into 0, and any number is cast to the
                // enum without a range check.
                licenseStatus = (WindowsLicenseStatus)Convert.ToUInt32(item["LicenseStatus"]);
                item.Dispose();
                if (licenseStatus == WindowsLicenseStatus.Licensed)
                {
                    break;
                }
            }
        }
        catch
        {
            // nicht erfassbar
        }

        // akkuwerte (desktops ohne akku liefern null)
        ulong batteryDesignedMwh = 0;
        ulong batteryFullChargedMwh = 0;
        try
        {
            // designedcapacity
            var staticByInstance = new System.Collections.Generic.Dictionary<string, ulong>(StringComparer.OrdinalIgnoreCase);
            using (var searcher = new ManagementObjectSearcher(@"root\WMI", "SELECT InstanceName, DesignedCapacity FROM BatteryStaticData"))
            using (var results = searcher.Get())
            {
                foreach (ManagementObject item in results)
                {
                    var instance = item["InstanceName"] as string;
                    if (!string.IsNullOrEmpty(instance))
                    {
                        // A null capacity converts to 0, which later excludes that battery from
                        // the totals.
                        staticByInstance[instance] = Convert.ToUInt64(item["DesignedCapacity"]);
                    }

                    item.Dispose();
                }
            }

            using (var searcher = new ManagementObjectSearcher(@"root\WMI", "SELECT InstanceName, FullChargedCapacity FROM BatteryFullChargedCapacity"))
            using (var results = searcher.Get())
            {
                foreach (ManagementObject item in results)
                {
                    var instance = item["InstanceName"] as string;
                    ulong full = Convert.ToUInt64(item["FullChargedCapacity"]);
                    ulong designed;
                    // Only batteries with a matching static row and both capacities above 0 are
                    // summed. For example, two packs of 50000/45000 and 40000/38000 give totals of
                    // 90000 designed and 83000 full.
                    if (!string.IsNullOrEmpty(instance) && staticByInstance.TryGetValue(instance, out designed) && designed > 0 && full > 0)
                    {
                        batteryDesignedMwh += designed;
                        batteryFullChargedMwh += full;
                    }

                    item.Dispose();
                }
            }

            // plausibilitat
            if (batteryDesignedMwh > 0 && batteryFullChargedMwh * 100 / batteryDesignedMwh > 200)
            {
                _log.Debug($"Battery health discarded as implausible: designed={batteryDesignedMwh} mWh, fullCharged={batteryFullChargedMwh} mWh");
                batteryDesignedMwh = 0;
                batteryFullChargedMwh = 0;
            }
        }
        catch
        {
            // no battery on this machine (desktop) — ignored
        }

        // Zero serves as the "nothing" marker: both capacities are reported together, or both are
        // null.
        return new SystemManagementSnapshot
        {
            PartOfDomain = partOfDomain,
            DomainName = domainName,
            WorkgroupName = workgroupName,
            IsAzureAdJoined = isAzureAdJoined,
            LastWindowsUpdateHotfixId = hotfixId,
            LastWindowsUpdateInstalledOn = lastInstalledOn,
            IsRebootPending = isRebootPending,
            LicenseStatus = licenseStatus==null?null:(WindowsLicenseStatus?)licenseStatus.Value,
            BatteryDesignedCapacityMilliwattHours = batteryDesignedMwh > 0 && batteryFullChargedMwh > 0 ? batteryDesignedMwh : null,
            BatteryFullChargedCapacityMilliwattHours = batteryDesignedMwh > 0 && batteryFullChargedMwh > 0 ? batteryFullChargedMwh : null,
        };
    }

    /// <summary>
    /// The key is opened only to test whether it exists and is disposed at once. Exceptions such as
    /// access denial propagate to the caller's try block, which then leaves the reboot flag false.
    /// </summary>
    private static bool KeyExists(string subKey)
    {
        using var key = Registry.LocalMachine.OpenSubKey(subKey);
        return key != null;
    }
}
