using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.Shared.Lib.UI.Controls;

/// <summary>Hosts a page inside a tab; its <see cref="Title"/> is the tab's header.</summary>
public class TabItemContentControl : ContentControl
{
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(TabItemContentControl),
            new PropertyMetadata(string.Empty, (d, e) =>
            {
                if (((TabItemContentControl)d).Parent is TabItem tab)
                {
                    tab.Header = e.NewValue;
                }
            }));

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }
}

/// <summary>A page of a wizard or navigation frame.</summary>
public interface INavigationPage
{
    /// <summary>The help topic of the page.</summary>
    int HelpTopicId { get; }

    /// <summary>Called when the page is shown, with what the navigation passed.</summary>
    void OnNavigatedTo(object? parameter);

    /// <summary>Whether the page may be left now (it may ask the user).</summary>
    bool CanNavigateAway();
}
