/*
 * Wraps a WindowsInstallation for the offline target list and builds its display text once, at
 * construction.
 */
using MelsaRa.Shared.CheckAndRepair.Library;

using MelsaRa.CheckAndRepair.WinApp.Properties;

namespace MelsaRa.CheckAndRepair.WinApp.UI.Controls;

/// <summary>
/// One entry of the offline target drive list.
/// </summary>
public sealed class OfflineTargetItem
{
	public OfflineTargetItem(WindowsInstallation installation)
	{
		Installation	= installation ?? throw new ArgumentNullException(nameof(installation));
		Text			= Describe(installation);
	}


	public WindowsInstallation Installation { get; }

	public string Text { get; }


	internal static string Describe(WindowsInstallation installation)
	{
		// Drive is preferred; otherwise Root loses its trailing backslashes, e.g. "D:\" becomes
		// "D:".
		string drive	= installation.Drive ?? installation.Root.TrimEnd('\\');
		string label	= installation.VolumeLabel is null ? string.Empty : $"  [{installation.VolumeLabel}]";
		// Without a Version, ProductName is ignored; with Version 10.0 and no ProductName this
		// gives "Windows (10.0)".
		string version	= installation.Version is null
			? Resources.OfflineTarget_UnknownVersion
			: $"{installation.ProductName ?? "Windows"} ({installation.Version})";

		// E.g. "D:  [Data]  –  Windows (10.0)".
		return $"{drive}{label}  –  {version}";
	}
}
