using System.ComponentModel;
using System.Windows.Automation;
using System.Windows.Controls;

namespace MelsaRa.Shared.Lib.UI.Controls;

/// <summary>Gives screen readers names for elements whose visible text is split up.</summary>
public static class AccessibilityHelper
{
    /// <summary>
    /// Names the expander "title: summary", kept current while the summary text changes, so a
    /// screen reader announces what the collapsed section holds.
    /// </summary>
    public static void NameExpanderHeader(Expander expander, string title, TextBlock summary)
    {
        void Apply() => AutomationProperties.SetName(expander, Compose(title, summary.Text));
        DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock))?.AddValueChanged(summary, (_, _) => Apply());
        Apply();
    }

    internal static string Compose(string? title, string? summary)
    {
        return string.IsNullOrWhiteSpace(summary) ? title ?? string.Empty : (title ?? string.Empty) + ": " + summary.Trim();
    }
}
