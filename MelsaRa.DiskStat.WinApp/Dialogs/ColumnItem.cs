/*
 * Holds one selectable column: a key, a display label, default and always-visible flags, and an
 * IsActive state that notifies bindings. Items sort by their display name.
 */
using MelsaRa.Shared.Lib.UI.MVVM;

namespace MelsaRa.DiskStat.WinApp.Dialogs;

/// <summary>
/// Represents a column item for selection with extended metadata
/// </summary>
public class ColumnItem : ObservableObject, System.IComparable<ColumnItem>
{
    private bool _isActive;

    public string Key { get; set; }
    public string DisplayName { get; set; }

    public bool IsDefault { get; set; }
    public bool IsAlwaysVisible { get; set; }

    public bool IsActive
    {
        get => _isActive;
        set
        {
            // Change notification fires only on a real change, so setting the same value again
            // does not refresh bindings.
            if (_isActive != value)
            {
                _isActive = value;
                RaisePropertyChanged(nameof(IsActive));
            }
        }
    }

    public ColumnItem(string key, string displayName, bool isActive, bool isDefault = true, bool isAlwaysVisible = false)
    {
        Key = key;
        DisplayName = displayName;
        IsActive = isActive;
        IsDefault = isDefault;
        IsAlwaysVisible = isAlwaysVisible;
    }

    public int CompareTo(ColumnItem? other)
    {
        if (other == null)
        {
            // Any item sorts after null.
            return 1;
        }

        // The comparison is ordinal and case-sensitive, so "Zeta" sorts before "alpha", since
        // uppercase letters have lower code points.
        return string.Compare(DisplayName, other.DisplayName, System.StringComparison.Ordinal);
    }
}
