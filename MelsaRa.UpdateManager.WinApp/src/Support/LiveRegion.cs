using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Threading;

namespace MelsaRa.UpdateManager.WinApp.UI.Support;

/// <summary>
/// Live-region announcements for screen readers via a real automation
/// <see cref="AutomationEvents.LiveRegionChanged"/> event.
/// </summary>
internal static class LiveRegion
{
    /// <summary>
    /// Sets a text block and announces it once: the text is set only on change
    /// and the event is raised only at an actual change — a repeated set of
    /// an already visible sentence stays silent. If the text has changed again
    /// by the time the announcement fires, it is dropped.
    /// </summary>
    public static void SetText(TextBlock block, string text, TimeSpan? settle = null)
    {
        ArgumentNullException.ThrowIfNull(block);
        text ??= string.Empty;
        // Ordinal equality skips both the set and the announcement when nothing changed.
        if (string.Equals(block.Text, text, StringComparison.Ordinal))
        {
            return;
        }

        block.Text = text;
        // Clearing the text updates the block but announces nothing.
        if (text.Length > 0)
        {
            // The check compares with the text at this moment, so a later SetText makes this
            // pending announcement drop out.
            Announce(block, () => string.Equals(block.Text, text, StringComparison.Ordinal), settle);
        }
    }

    /// <summary>
    /// Raises <see cref="AutomationEvents.LiveRegionChanged"/> on the element's
    /// own automation peer, after the optional <paramref name="settle"/> delay,
    /// once it is still visible and <paramref name="stillCurrent"/> still holds.
    /// Nothing happens when no automation client listens.
    /// </summary>
    public static void Announce(UIElement element, Func<bool>? stillCurrent = null, TimeSpan? settle = null)
    {
        ArgumentNullException.ThrowIfNull(element);
        // Without a listener no dispatcher work or timer is created at all.
        if (!AutomationPeer.ListenerExists(AutomationEvents.LiveRegionChanged))
        {
            return;
        }

        // A null, zero or negative settle posts at background priority so the announcement follows
        // layout of the new text.
        if (settle is not { } delay || delay <= TimeSpan.Zero)
        {
            element.Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
            {
                if (!element.IsVisible || (stillCurrent is not null && !stillCurrent()))
                {
                    return;
                }

                // CreatePeerForElement covers an element whose peer was never requested; a null
                // peer is skipped.
                var peer = UIElementAutomationPeer.FromElement(element)
                           ?? UIElementAutomationPeer.CreatePeerForElement(element);
                peer?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
            });
            return;
        }

        // A one-shot timer per call: it stops itself on the first tick, so each announcement fires
        // at most once.
        var timer = new DispatcherTimer(DispatcherPriority.Background, element.Dispatcher) { Interval = delay };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            if (!element.IsVisible || (stillCurrent is not null && !stillCurrent()))
            {
                return; // a newer text is there; this announcement lost the race
            }

            var peer = UIElementAutomationPeer.FromElement(element)
                       ?? UIElementAutomationPeer.CreatePeerForElement(element);
            peer?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        };
        timer.Start();
    }
}
