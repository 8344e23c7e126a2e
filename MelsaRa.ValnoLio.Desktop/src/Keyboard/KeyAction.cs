/*
 * Lists the actions a key can map to; None is the default zero value.
 */
namespace MelsaRa.ValnoLio.Desktop.Keyboard;

public enum KeyAction
{
    None,
    ToggleStartMenu,
    OpenFileManager,
}
