using Microsoft.Win32;

namespace MelsaRa.Shared.Lib.Base.Support;

/// <summary>
/// Tells whether the process runs in a Windows recovery or pre-installation environment
/// (WinRE/WinPE, for example started from a boot medium).
/// </summary>
public static class RecoveryEnvironment
{
    private const string MiniNTKey = @"SYSTEM\CurrentControlSet\Control\MiniNT";

    private static readonly Lazy<bool> _isRecoveryEnvironment = new(Detect);

    /// <summary>True in WinPE/WinRE; read once per process.</summary>
    public static bool AmIRecoveryEnvironment => _isRecoveryEnvironment.Value;

    private static bool Detect()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }
        try
        {
            // Windows PE creates the MiniNT key at boot; a regular Windows never has it.
            using var key = Registry.LocalMachine.OpenSubKey(MiniNTKey);
            return key != null;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }
}
