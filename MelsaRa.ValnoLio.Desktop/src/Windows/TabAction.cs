/*
 * Lists three tab actions; BringToFront is the enum's default zero value.
 */
namespace MelsaRa.ValnoLio.Desktop.Windows;

public enum TabAction
{
    BringToFront,
    Restore,
    Minimize,
}
