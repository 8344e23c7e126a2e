using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace MelsaRa.SafeErase.WinApp.UI.Controls;

/// <summary>
/// A notice above a page whose erase function is locked: the trial version, or missing
/// administrator rights. It is hidden while <see cref="Lock"/> is <see cref="FeatureLock.None"/>.
/// </summary>
public class FeatureLockedPanel : Border
{
    public static readonly DependencyProperty LockProperty =
        DependencyProperty.Register(nameof(Lock), typeof(FeatureLock), typeof(FeatureLockedPanel),
            new PropertyMetadata(FeatureLock.None, (d, _) => ((FeatureLockedPanel)d).ShowLock()));

    private readonly Run _text = new();
    private readonly Hyperlink _settingsLink = new(new Run("Settings"));

    public FeatureLockedPanel()
    {
        Padding = new Thickness(12, 8, 12, 8);
        Margin = new Thickness(0, 0, 0, 8);
        BorderThickness = new Thickness(1);
        SetResourceReference(BackgroundProperty, "StatusWarningBackgroundBrush");
        SetResourceReference(BorderBrushProperty, "StatusWarningBorderBrush");
        _settingsLink.Click += (_, _) => OpenSettingsCallback?.Invoke();
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
        text.Inlines.Add(_text);
        text.Inlines.Add(new Run(" "));
        text.Inlines.Add(_settingsLink);
        Child = text;
        ShowLock();
    }

    /// <summary>The lock shown; the page reads it to enable its start button.</summary>
    public FeatureLock Lock
    {
        get => (FeatureLock)GetValue(LockProperty);
        set => SetValue(LockProperty, value);
    }

    /// <summary>Opens the settings of the locked function; the link is shown only when it is set.</summary>
    public Action? OpenSettingsCallback { get; set; }

    /// <summary>The lock of the free-space erase or the drive erase (see <see cref="EraseLocks"/>).</summary>
    public static FeatureLock GetEraseLock(bool freeSpace) => EraseLocks.GetEraseLock(freeSpace);

    private void ShowLock()
    {
        Visibility = Lock == FeatureLock.None ? Visibility.Collapsed : Visibility.Visible;
        _text.Text = EraseLocks.Describe(Lock);
        _settingsLink.IsEnabled = OpenSettingsCallback is not null;
    }
}
