using Logging = MelsaRa.Shared.Lib.Base.Logging;
using Microsoft.Win32;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.WinApp.Properties;
using System;

namespace MelsaRa.DiskCommander.WinApp.Logic.Integration;

/// <summary>
/// Registrierung eines Explorer-Kontextmenuebefehls zum Analysieren
/// fuer Verzeichnisse, Laufwerke und Verzeichnishintergruende.
/// </summary>
/// <remarks>
/// Die Eintraege liegen unter HKCU\Software\Classes und rufen die Anwendung mit
/// „/SCAN:&lt;Pfad&gt;“ auf (<c>%1</c> fuer Verzeichnisse und Laufwerke, <c>%V</c> fuer den Hintergrund).
/// </remarks>
public static class ExplorerIntegration
{
    /// <summary>
    /// Verb key name shared by all three shell parents; Unregister deletes exactly this subtree, so
    /// renaming it leaves old entries behind.
    /// </summary>
    private const string VerbName = "QuareToAnalyze";

    /// <summary>
    /// Order matters: IsRegistered checks only index 0 (Directory), so the directory entry stands
    /// in for all three.
    /// </summary>
    private static readonly string[] ShellParents =
    [
        @"Software\Classes\Directory\shell\",
        @"Software\Classes\Drive\shell\",
        @"Software\Classes\Directory\Background\shell\"
    ];

    /// <summary>
    /// Wahr, wenn der Verzeichnis-Eintrag beim aktuellen Benutzer vorliegt
    /// und auf die aktuelle App-Position zeigt.
    /// </summary>
    public static bool IsRegistered
    {
        get
        {
            try
            {
                // The directory form uses %1; comparing against it detects a moved executable, so
                // EnsureRegistered rewrites the entries after the app is relocated.
                string? expected = BuildCommand(false);
                if (expected == null)
                    return false;

                using RegistryKey? probe = Registry.CurrentUser.OpenSubKey(ShellParents[0] + VerbName + @"\command");
                // A missing key or a non-string default value yields null, which never equals the
                // expected command, so it reads as unregistered.
                return string.Equals(probe?.GetValue(null) as string, expected, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                // Probe failures are logged at debug level only and treated as "not registered",
                // so EnsureRegistered will then try Register.
                Logging.Internals.Log?.Debug("ExplorerIntegration.IsRegistered failed: {0}", ex.Message);
                return false;
            }
        }
    }

    /// <summary>
    /// Haelt die Registry konsistent zur aktuellen App-Position.
    /// </summary>
    public static void EnsureRegistered()
    {
        try
        {
            // Portable, fortress and ValnoLio modes never write to the registry on their own; an
            // explicit Register call still works except for ValnoLio.
            if (SharedConfig.IsRunningPortable || SharedConfig.IsFortressMode || SharedConfig.IsValnoLio)
            {
                return;
            }

            // Skips rewriting when the directory entry already points at this executable, so
            // startup does no registry writes in the common case.
            if (IsRegistered)
                return;

            Register();
        }
        catch (Exception ex)
        {
            // Startup registration must not fail the app; errors are only logged.
            Logging.Internals.Log?.Error("ExplorerIntegration.EnsureRegistered", ex);
        }
    }

    /// <summary>
    /// Explizite Benutzeraktion: Integration jetzt anlegen.
    /// </summary>
    /// <returns>Ergebnis der Registrierung.</returns>
    public static bool Register()
    {
        // This checks Edition.IsValnoLio, not SharedConfig.IsValnoLio as EnsureRegistered does.
        if (Edition.IsValnoLio)
        {
            return false;
        }

        try
        {
            string? processPath = Environment.ProcessPath;
            if (processPath == null)
                return false;

            foreach (string parent in ShellParents)
            {
                // Background menus get %V (the folder shown) because %1 carries no item there.
                bool isBackgroundShell = parent.Contains(@"Background\", StringComparison.OrdinalIgnoreCase);

                using RegistryKey verbKey = Registry.CurrentUser.CreateSubKey(parent + VerbName, true)
                    ?? throw new InvalidOperationException("registry key could not be created");
                verbKey.SetValue("MUIVerb", Resources.ExplorerIntegration_MenuText);
                // ",0" selects the first icon resource in the executable.
                verbKey.SetValue("Icon", processPath + ",0");

                using RegistryKey commandKey = verbKey.CreateSubKey("command", true)
                    ?? throw new InvalidOperationException("command key could not be created");
                // Writes the default value of the command key, which is what IsRegistered compares
                // against.
                commandKey.SetValue(null, BuildCommand(isBackgroundShell) ?? throw new InvalidOperationException("command line could not be built"));
            }

            Logging.Internals.Log?.Info("Explorer context menu registered for '{0}'", processPath);
            return true;
        }
        catch (Exception ex)
        {
            Logging.Internals.Log?.Error("ExplorerIntegration.Register", ex);
            return false;
        }
    }

    /// <summary>
    /// Explizite Benutzeraktion: Integration entfernen.
    /// </summary>
    /// <returns>Ergebnis der Abmeldung.</returns>
    public static bool Unregister()
    {
        // Each parent is removed independently, so one failing key does not stop the others; the
        // result is false if any failed.
        bool success = true;
        foreach (string parent in ShellParents)
        {
            try
            {
                using RegistryKey? root = Registry.CurrentUser.OpenSubKey(parent, true);
                // Missing parents or verbs are skipped silently, so repeated calls succeed.
                if (root?.OpenSubKey(VerbName) != null)
                    root.DeleteSubKeyTree(VerbName);
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Error("ExplorerIntegration.Unregister", ex);
                success = false;
            }
        }
        return success;
    }

    private static string? BuildCommand(bool useBackgroundPlaceholder)
    {
        string? exe = Environment.ProcessPath;
        if (exe == null) return null;
        // Both the exe path and the whole /SCAN argument are quoted, so paths with spaces stay
        // single arguments, e.g. "C:\X\app.exe" "/SCAN:%1".
        return $"\"{exe}\" \"/SCAN:{(useBackgroundPlaceholder ? "%V" : "%1")}\"";
    }
}
