namespace MelsaRa.CheckAndRepair.WinApp.UI.Controls;

/// <summary>
/// The kind of a check item in the check list.
/// </summary>
public enum CheckItemKind
{
	/// <summary>
	/// Underlying values follow declaration order, starting at zero.
	/// </summary>
	ComponentStore,			// DISM
	SystemFiles,			// SFC
	Disk,					// chkdsk
	RecoveryEnvironment		// WinRE
}
