/*
 * Passes this assembly to CustomResourceManager.Install through a module initializer, so the call
 * happens when the module loads.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using MelsaRa.Shared.Lib.Base.Localization;

namespace MelsaRa.SafeErase.Resources;

internal static class CustomResourceManagerInstaller
{
    /// <summary>
    /// The runtime calls this once, before any other code in this module runs.
    /// </summary>
    [ModuleInitializer]
    internal static void Install() => CustomResourceManager.Install(typeof(CustomResourceManagerInstaller).Assembly);
}
