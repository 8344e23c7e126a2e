using System.Windows;
using System.Windows.Controls;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Utilities;
using MelsaRa.SafeErase.WinApp.UI.Operation;

namespace MelsaRa.SafeErase.WinApp.UI.Controls;

/// <summary>
/// Picks the overwrite method. Each entry names the method and, once <see cref="DataSize"/> is
/// known, how long it would take for that much data.
/// </summary>
public class EraseMethodPicker : UserControl
{
    /// <summary>The methods offered, fewest passes first; the SSD method is chosen by the SSD setting, not here.</summary>
    public static readonly EraseMethod[] Methods = [EraseMethod.Zeros, EraseMethod.Random, EraseMethod.Nsa3, EraseMethod.Bsi, EraseMethod.Nsa7, EraseMethod.Gutmann];

    private readonly ComboBox _list = new() { MinWidth = 260, HorizontalAlignment = HorizontalAlignment.Left };
    private long _dataSize;

    public EraseMethodPicker()
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = "Method", Margin = new Thickness(0, 0, 0, 4) });
        panel.Children.Add(_list);
        Content = panel;
        Fill(EraseMethodInfo.Default);
    }

    public EraseMethod SelectedMethod
    {
        get => (_list.SelectedItem as Entry)?.Method ?? EraseMethodInfo.Default;
        set => Fill(value);
    }

    public string SelectedMethodName => new Constants.TMethod(SelectedMethod).Name;

    /// <summary>The bytes to be overwritten, for the duration of each entry; 0 shows none.</summary>
    public long DataSize
    {
        get => _dataSize;
        set
        {
            if (_dataSize != value)
            {
                _dataSize = value;
                Fill(SelectedMethod);
            }
        }
    }

    private void Fill(EraseMethod selected)
    {
        List<Entry> entries = [.. Methods.Select(method => new Entry(method, _dataSize))];
        if (!Methods.Contains(selected))
        {
            entries.Add(new Entry(selected, _dataSize));
        }

        _list.ItemsSource = entries;
        _list.SelectedItem = entries.First(entry => entry.Method == selected);
    }

    private sealed record Entry(EraseMethod Method, long DataSize)
    {
        public override string ToString()
        {
            string name = new Constants.TMethod(Method).Name;
            string duration = EraseJobInfo.EstimateDuration(Method, DataSize);
            return duration.Length > 0 ? $"{name} · {duration}" : name;
        }
    }
}
