/*
 * Lists the two power actions; Restart is the enum's default zero value.
 */
namespace MelsaRa.ValnoLio.Desktop.Launching;

public enum PowerAction
{
    Restart,
    ShutDown,
}
