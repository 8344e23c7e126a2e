using System.ComponentModel;
using System.Diagnostics;

namespace MelsaRa.ValnoLio.Desktop.Launching;

/// <summary>
/// Restarts or shuts down the machine: through <c>wpeutil</c> under Windows PE, through
/// <c>shutdown</c> elsewhere.
/// </summary>
public static class Power
{
    /// <summary>True when the request was accepted.</summary>
    public static bool Run(PowerAction action)
    {
        ProcessStartInfo start = DesktopEnvironment.IsWinPE()
            ? new("wpeutil.exe", action == PowerAction.Restart ? "reboot" : "shutdown")
            : new("shutdown.exe", action == PowerAction.Restart ? "/r /t 0" : "/s /t 0");
        start.UseShellExecute = false;
        start.CreateNoWindow = true;

        try
        {
            using Process? process = Process.Start(start);
            if (process is null)
            {
                return false;
            }

            process.WaitForExit();
            return process.ExitCode == 0;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }
}
