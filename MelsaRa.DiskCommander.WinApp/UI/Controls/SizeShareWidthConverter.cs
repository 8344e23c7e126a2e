using System.ComponentModel;
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Windows;
using System.Windows.Data;
using System.Diagnostics.CodeAnalysis;

namespace MelsaRa.DiskCommander.WinApp.UI.Controls;

[ValueConversion(typeof(object), typeof(double))]
[SuppressMessage("Design", "CA1062:Validate arguments of public methods", Justification = "WPF IMultiValueConverter.Convert contract matches the expected signature; values, targetType, parameter, culture are framework-managed")]
public class SizeShareWidthConverter : IMultiValueConverter
{
    /// <summary>
    /// Lower bound for a positive share, so a tiny share does not collapse to a near-zero width.
    /// </summary>
    private const double MinimumFillWidth = 2;

    public object Convert(object[]? values, Type targetType, object? parameter, CultureInfo culture)
    {
        if (values == null || values.Length < 2)
        {
            return 0.0;
        }

        double size = ToDouble(values[0]);
        double largest = ToDouble(values[1]);
        if (size <= 0 || largest <= 0)
        {
            return 0.0;
        }

        // values[0] is read as a percentage, not as a raw size, and anything above 100 counts as
        // 100.
        double sharePercent = Math.Min(size, 100.0);
        double width = largest * sharePercent / 100.0;
        // The result stays within [2, largest]. For example, 25 with largest 200 gives 50, and 0.5
        // gives 1, which is raised to 2. A largest of 1.5 wins over the minimum, giving 1.5.
        return Math.Min(largest, Math.Max(MinimumFillWidth, width));
    }

    [SuppressMessage("Design", "CA1062:Validate arguments of public methods", Justification = "WPF IMultiValueConverter.ConvertBack contract matches the expected signature")]
    public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
    {
        System.Diagnostics.Trace.TraceError($"SizeShareWidthConverter: does not support TwoWay or OneWayToSource bindings.");
        return null!;
    }
    internal static double ToDouble(object? value) 
    {
        // WPF supplies DependencyProperty.UnsetValue for an unresolved binding, so it is treated
        // like null.
        if (value == null || value == DependencyProperty.UnsetValue) 
        {
            return 0.0; 
        }

        try 
        {
            // Invariant culture fixes the decimal separator for string inputs, and any conversion
            // failure falls back to 0.
            return System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"SizeShareWidthConverter.ToDouble failed: {ex.Message}");
            return 0.0;
        }
    }
}

[SuppressMessage("Design", "CA1063:Implement IDisposable Correctly", Justification = "ShareReferenceSet does not implement IDisposable; PropertyChanged is a standard INotifyPropertyChanged event")]
public sealed class ShareReferenceSet : INotifyPropertyChanged
{
    private static readonly ConcurrentDictionary<(Type Type, string Path), PropertyInfo?> PropertyCache = new();
    /// <summary>
    /// Update swaps in a whole new dictionary, and the indexer reads any missing path as 0.
    /// </summary>
    private Dictionary<string, double> _values = new(StringComparer.Ordinal);

    public double this[string path] 
        => _values.TryGetValue(path, out var value) 
            ? value 
            : 0.0;

    [SuppressMessage("Design", "CA1062:Validate arguments of public methods", Justification = "Internal method; values are framework-controlled")]
    internal void Update(Dictionary<string, double> values)
    {
        // An equal count plus every incoming key holding an equal value means the contents match,
        // so no event is raised.
        if (_values.Count == values.Count && values.All(pair => _values.TryGetValue(pair.Key, out double oldValue) && oldValue == pair.Value))
        {
            return;
        }

        // The caller's dictionary is stored as it is, not copied.
        _values = values;
        // WPF treats "Item[]" as a change to every indexer binding on this object.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
    }

    [SuppressMessage("Design", "CA1062:Validate arguments of public methods", Justification = "Internal method; item and path are framework-controlled")]
    internal static double ReadValue(object item, string path) => 
        ReadValue(item, PropertyOf(item.GetType(), path));

    internal static PropertyInfo? PropertyOf(Type type, string path) => 
        PropertyCache.GetOrAdd((type, path), key => key.Type.GetProperty(key.Path));

    internal static double ReadValue(object item, PropertyInfo? property)
    {
        if (property is null)
        {
            return 0.0;
        }

        try
        {
            return SizeShareWidthConverter.ToDouble(property.GetValue(item));
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"ShareReferenceSet.ReadValue failed for {property?.Name}: {ex.Message}");
            return 0.0;
        }
    }

    [field: SuppressMessage("Design", "CA1062:Validate arguments of public methods", Justification = "INotifyPropertyChanged event is the standard pattern")]
    public event PropertyChangedEventHandler? PropertyChanged;
}
