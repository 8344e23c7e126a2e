/*
 * Hands this assembly to the shared CustomResourceManager.Install as the module loads, before its
 * other code runs.
 */
namespace MelsaRa.Shared.Lib.DiskControls
{
	internal static class CustomResourceManagerInstaller
	{
		[System.Runtime.CompilerServices.ModuleInitializer]
		internal static void Install() => MelsaRa.Shared.Lib.Base.Localization.CustomResourceManager.Install(typeof(CustomResourceManagerInstaller).Assembly);
	}
}
