namespace MelsaRa.ValnoLio.Desktop.Windows;

/// <summary>
/// A top-level window that belongs on the taskbar: its handle and its title.
/// </summary>
public sealed record TaskWindow(nint Handle, string Title);
