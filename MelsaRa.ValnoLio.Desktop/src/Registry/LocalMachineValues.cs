using Microsoft.Win32;

namespace MelsaRa.ValnoLio.Desktop.Registry;

/// <summary>
/// The values of the machine's own registry (HKEY_LOCAL_MACHINE, 64-bit view); key paths start
/// below HKLM, e.g. <c>SOFTWARE\ALRITRA\...</c>.
/// </summary>
public sealed class LocalMachineValues : IRegistryValues
{
    public string? GetString(string keyPath, string valueName) =>
        Read(keyPath, valueName, out RegistryValueKind kind) is string text
            && kind is RegistryValueKind.String or RegistryValueKind.ExpandString
                ? text
                : null;

    public int? GetDword(string keyPath, string valueName) =>
        Read(keyPath, valueName, out RegistryValueKind kind) is int number && kind == RegistryValueKind.DWord ? number : null;

    private static object? Read(string keyPath, string valueName, out RegistryValueKind kind)
    {
        kind = RegistryValueKind.Unknown;

        try
        {
            // The 64-bit view, so a 32-bit process is not redirected to WOW6432Node.
            using RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using RegistryKey? key = hklm.OpenSubKey(keyPath.Trim('\\'));

            if (key?.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames) is not { } value)
            {
                return null;
            }

            kind = key.GetValueKind(valueName);
            return value;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            // A key that cannot be read counts as a missing value.
            return null;
        }
    }
}
