using System.Diagnostics.CodeAnalysis;

namespace MelsaRa.DiskCommander.WinApp.UI.Controls;

/// <summary>
/// The eight main menus.
/// </summary>
[SuppressMessage("Naming", "CA1720:Identifier contains type name", Justification = "S1P menu ViewModel parity")]
internal enum MainMenuKind { File, Edit, View, Space, Result, Marked, Tools, Help }
