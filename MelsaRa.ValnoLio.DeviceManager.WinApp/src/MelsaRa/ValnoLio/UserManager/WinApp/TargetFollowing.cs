using System;

namespace MelsaRa.ValnoLio.UserManager.WinApp;

/// <summary>Whether an open user manager is asked to follow the device manager (decide-first).</summary>
/// <remarks>
/// The question "follow?" is only posed while no operation is under way. A change that arrives
/// meanwhile is held until the last operation ends; one that duplicates an offer already made
/// goes unanswered. Returning to the current target clears the remembered offer, so the same
/// target can be offered again later.
/// </remarks>
internal sealed class TargetFollowing
{
    private string _offered;
    private int _busy;
    private bool _waiting;

    public TargetFollowing(string current)
    {
        Current = current;
    }

    public string Current { get; set; }

    /// <summary>What to do when the device manager reports the Offline Target it now serves.</summary>
    public Decision OnChanged(string target)
    {
        // A null target or a return to the current one forgets the offer, so that target may be
        // offered again after it changes away.
        if (target == null || Same(target, Current))
        {
            _offered = null;
            return Decision.Nothing;
        }
        // Repeating an offer already made stays silent, even while operations are running.
        if (_offered != null && Same(target, _offered))
            return Decision.Nothing;
        // Only the fact that a change is waiting is kept, not which target; the caller must supply
        // the target again once End returns true.
        if (_busy > 0)
        {
            _waiting = true;
            return Decision.Wait;
        }
        _offered = target;
        return Decision.Ask;
    }

    public void Begin() => _busy++;

    /// <summary>Ends an operation; true if the last one has ended and a held change should be offered.</summary>
    public bool End()
    {
        // Unbalanced calls can drive the count below zero, and then later changes are offered
        // while work is still running.
        _busy--;
        if (_busy > 0 || !_waiting)
            return false;
        _waiting = false;
        return true;
    }

    /// <summary>
    /// Trailing backslashes and case are ignored, so "C:\Win\" and "c:\win" count as one target.
    /// </summary>
    private static bool Same(string a, string b) =>
        string.Equals(a.TrimEnd('\\'), b.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

    public enum Decision
    {
        /// <summary>Nothing to say (no target, or the one being followed).</summary>
        Nothing,
        /// <summary>Change held until the last operation ends.</summary>
        Wait,
        /// <summary>Ask on the dialog thread, now.</summary>
        Ask,
    }
}
