namespace MelsaRa.ValnoLio.Desktop.Windows;

/// <summary>How a window's geometry has to be corrected.</summary>
public enum WindowFix
{
    /// <summary>
    /// The window's geometry is left unchanged.
    /// </summary>
    None,
    MoveOffScreen,
    FitAboveTaskbar,
}
