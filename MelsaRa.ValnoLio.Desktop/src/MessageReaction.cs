/*
 * Lists how a message may be reacted to; None is the default zero value.
 */
namespace MelsaRa.ValnoLio.Desktop;

public enum MessageReaction
{
    None,
    RefreshClock,
}
