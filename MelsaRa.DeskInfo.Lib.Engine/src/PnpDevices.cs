using System;
using System.Collections.Generic;
using System.Threading;

namespace MelsaRa.DeskInfo.Lib.Engine;

/// <summary>
/// One row of <c>Win32_PnPEntity</c>: the device's identity plus the ConfigManagerErrorCode of the device-manager problem list and the
/// Service (driver) name the driver file is resolved from. Read once per report (see <see cref="PnpDevices.Get"/>).
/// </summary>
internal sealed record PnpDevice(
    string DeviceId,
    string? Name,
    string? Status,
    string? Service,
    long? ErrorCode,
    string? PnpClass,
    string? Manufacturer);

/// <summary>
/// Inventory of present plug-and-play devices from WMI, shared across one report so each table
/// reuses one query.
/// </summary>
internal static class PnpDevices
{
    private const string SharedKey = "Wmi.PnpDevices";

    /// <summary>
    /// All present PnP entities keyed by <c>DeviceId</c> (case-insensitive), read once per report through
    /// <see cref="SystemReportContext.GetShared{T}"/>. A failed read yields an empty dictionary, so an absent device simply misses the lookup.
    /// </summary>
    public static IReadOnlyDictionary<string, PnpDevice> Get(SystemReportContext context, CancellationToken cancellationToken)
        => context.GetShared(SharedKey, token => Read(context, token), cancellationToken) ?? new Dictionary<string, PnpDevice>();

    private static IReadOnlyDictionary<string, PnpDevice> Read(SystemReportContext context, CancellationToken cancellationToken)
    {
        Dictionary<string, PnpDevice> devices = new(StringComparer.OrdinalIgnoreCase);
        WmiQuery.ForEach(@"root\CIMV2", "SELECT DeviceID, Name, Status, Service, ConfigManagerErrorCode, PNPClass, Manufacturer FROM Win32_PnPEntity",
            obj => {
                // Rows without a DeviceID are skipped. A repeated ID, matched case-insensitively,
                // overwrites the earlier row, so the last one wins.
                if (WmiQuery.GetString(obj, "DeviceID") is { } id) {
                    devices[id] = new PnpDevice(
                        id,
                        WmiQuery.GetString(obj, "Name"),
                        WmiQuery.GetString(obj, "Status"),
                        WmiQuery.GetString(obj, "Service"),
                        WmiQuery.GetInt64(obj, "ConfigManagerErrorCode"),
                        WmiQuery.GetString(obj, "PNPClass"),
                        WmiQuery.GetString(obj, "Manufacturer"));
                }
            }, context.Log, cancellationToken);
        return devices;
    }

    /// <summary>
    /// Parses a WMI object path into its class name and the key value after the first '='. A quoted key has its escaped quotes and
    /// backslashes restored; keys written as numbers are not quoted in the path.
    /// </summary>
    public static bool TryParsePath(string path, out string className, out string keyValue)
    {
        className = String.Empty;
        keyValue = String.Empty;
        if (String.IsNullOrEmpty(path)) { return false; }
        // The first ':' ends the namespace part, e.g.
        // "\\\\PC\\root\\cimv2:Win32_PnPEntity.DeviceID=\"X\"" keeps only
        // "Win32_PnPEntity.DeviceID=\"X\"".
        int scope = path.IndexOf(':');
        string reference = scope >= 0 ? path[(scope + 1)..] : path; // Drop the namespace prefix.
        int dot = reference.IndexOf('.');
        int eq = reference.IndexOf('=');
        // Requires a non-empty class name before the dot and an '=' after it; a path with no key,
        // such as a singleton "Cls=@", is rejected.
        if (dot <= 0 || eq <= dot) { return false; }
        className = reference[..dot];
        // Only the first key is split off: everything after the first '=' is the value, so
        // compound keys stay joined in keyValue.
        string key = reference[(eq + 1)..];
        if (key.Length >= 2 && key[0] == '"' && key[^1] == '"') {
            // Unescapes quotes before backslashes, e.g. "A\\\\B" becomes A\B. A value that ends in
            // an escaped backslash followed by \" may unescape differently.
            key = key[1..^1].Replace("\\\"", "\"").Replace("\\\\", "\\");
        }
        keyValue = key;
        return true;
    }
}
