using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.Shared.Lib.Base;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Products;
using MelsaRa.Shared.Lib.Products.Catalog;
using MelsaRa.Shared.Lib.Products.Interaction;
using MelsaRa.Shared.Lib.Products.Properties;
using MelsaRa.Shared.Lib.UI.Dialogs;

namespace MelsaRa.DiskCommander.WinApp.Logic.Tools;

/// <summary>
///     The companion-tool integration of the whole product: which of the shared tools DiskCommander offers, and
///     the one <see cref="ToolManager"/> there is — installing and launching every tool, whether from the
///     command bar, the Cleanup button or the shell extension.
///
///     Under an edition that must not reach the network no tool is offered (<see cref="IsAvailable"/>), so every
///     offer is gated here.
/// </summary>
public static class ToolHost
{
    /// <summary>
    ///     The identity under which this application registers with the tool manager.
    /// </summary>
    public const string HostId = "QuareTo";

    /// <summary>
    ///     Gates <see cref="RunStartupPassOnce"/> to once per process.
    /// </summary>
    private static int _startupPassStarted;

    private static readonly Lazy<ToolManager> _manager = new Lazy<ToolManager>(static () =>
        new ToolManager(
            new ToolHostContext
            {
                HostId = HostId,
                HostDisplayName = "O&O DiskCommander",
                HostVersion = MelsaRa.Shared.Lib.Base.Config.Product.VersionWithoutRevision ?? new Version(),
                HostUserSettingsFile = HostUserSettingsFile,
                StagingPath = SharedConfig.DownloadPath,
                GetProductDirectory = null,
                DownloadBaseUri = null,
                UpdatesSuppressed = static () => SharedConfig.IsFortressMode
                                                 || SharedConfig.IsValnoLio
                                                 || Edition.IsValnoLio,
                Interaction = new ToolMessageBoxInteraction(static () => "O&O DiskCommander")
            },
            OfferedTools.Select(static tool => tool.Tool)));

    /// <summary>
    ///     The tools DiskCommander offers, in their configured order.
    /// </summary>
    public static readonly IReadOnlyList<ProductCatalogEntry> OfferedTools =
    [
        ProductCatalog.SystemCleaner,
        ProductCatalog.VisualDisk,
        ProductCatalog.CheckAndRepair,
        ProductCatalog.DriveLED
    ];

    /// <summary>
    ///     The one tool manager of this instance, created on its first use.
    /// </summary>
    public static ToolManager Manager => _manager.Value;

    /// <summary>
    ///     The settings file handed to the tools: the configuration file, written relative to %LocalAppData% when
    ///     it lies inside that profile folder.
    /// </summary>
    public static string HostUserSettingsFile
    {
        get
        {
            var configFile = SharedConfig.ConfigFullPathFilename;

            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (!string.IsNullOrEmpty(localAppData))
            {
                var profile = localAppData.TrimEnd(Path.DirectorySeparatorChar);
                // The trailing separator is appended before comparing so that a sibling folder
                // whose name merely begins with the profile path is not rewritten.
                if (configFile.StartsWith(profile + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    return "%LocalAppData%" + configFile[profile.Length..];
            }

            return configFile;
        }
    }

    /// <summary>
    ///     Whether the offer is real for this edition right now: never under an edition that must not reach the
    ///     network, otherwise while the tool is installed or can still be acquired.
    /// </summary>
    public static bool IsAvailable(ProductCatalogEntry tool)
    {
        // The edition check comes first, so under that edition the manager is never consulted.
        return !Edition.IsValnoLio && (IsInstalled(tool) || Manager.CanAcquire(tool.Id));
    }

    /// <summary>
    ///     Whether the tool is installed.
    /// </summary>
    public static bool IsInstalled(ProductCatalogEntry tool)
    {
        return Manager.IsInstalled(tool.Id);
    }

    /// <summary>
    ///     Starts the tool through the tool manager — fire and forget; an unexpected failure comes back as a
    ///     message box, never a crash.
    /// </summary>
    public static void Start(ProductCatalogEntry tool)
    {
        // The hook is read once into a local, so clearing it concurrently cannot cause a null
        // call.
        var hook = StartHook;
        if (hook != null)
        {
            hook(tool);
            return;
        }

        // The task is discarded deliberately; StartGuardedAsync catches every exception itself, so
        // nothing goes unobserved.
        _ = StartGuardedAsync(tool);
    }

    /// <summary>
    ///     Test hook — replaces the real launch when set; a test that sets it must clear it again afterwards.
    /// </summary>
    internal static Action<ProductCatalogEntry>? StartHook { get; set; }

    private static async Task StartGuardedAsync(ProductCatalogEntry tool)
    {
        try
        {
            await Manager.StartAsync(tool.Id);
        }
        catch (Exception e)
        {
            Internals.Log?.Error(e, "Starting the tool {0} failed unexpectedly", tool.Id);
            MessageBoxEx.Show(
                string.Format(Resources.ToolError_LaunchFailed, tool.ProductName),
                "O&O DiskCommander", MessageBoxButton.OK, MessageBoxImage.Error, false);
        }
    }

    /// <summary>
    ///     Whether the cleanup command and the Cleanup button are offered at all (<see cref="IsAvailable"/>).
    /// </summary>
    public static bool CanCleanUp => IsAvailable(ProductCatalog.SystemCleaner);

    /// <summary>
    ///     The cleanup command and the Cleanup button: starts SystemCleaner.
    /// </summary>
    public static void CleanUp()
    {
        Start(ProductCatalog.SystemCleaner);
    }

    /// <summary>
    ///     The startup check of the tool manager, once per process. It never blocks, and it does not run at all
    ///     under an edition that must not reach the network.
    /// </summary>
    public static void RunStartupPassOnce()
    {
        if (Edition.IsValnoLio)
            return;

        // Only the first caller sees 0 and proceeds; the flag is set even when the pass then fails
        // to start, so it is never retried.
        if (Interlocked.Exchange(ref _startupPassStarted, 1) != 0)
            return;

        try
        {
            // Not awaited: only a failure thrown synchronously while starting the pass reaches the
            // catch below.
            Manager.RunStartupPassAsync();
        }
        catch (Exception e)
        {
            Internals.Log?.Debug("Tools: the startup pass could not start: {0}", e.Message);
        }
    }
}
