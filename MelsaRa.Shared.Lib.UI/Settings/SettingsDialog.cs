using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using MelsaRa.Shared.Lib.Base.Help;
using MelsaRa.Shared.Lib.UI.Support;
using R = MelsaRa.Shared.Lib.UI.Properties.Resources;

namespace MelsaRa.Shared.Lib.UI.Settings;

/// <summary>
/// The settings dialog: the pages of a <see cref="SettingsModel"/> in a list on the left, the
/// chosen page on the right. The rows write their settings as they change; OK raises
/// <see cref="SettingsModel.Committing"/>, Cancel leaves restoring to the caller.
/// </summary>
public sealed class SettingsDialog : BaseHelpWindow, ISettingsDialogHost
{
    private readonly SettingsModel _model;
    private readonly ContentControl _pageHost = new();
    private readonly List<Action> _refreshers = [];
    private readonly ListBox _pageList;
    /// <summary>
    /// Refreshers assign control values, which raise Checked and SelectionChanged. The handlers
    /// check this flag so that a refresh never writes those values back through a setter.
    /// </summary>
    private bool _refreshing;

    private SettingsDialog(SettingsModel model)
    {
        _model = model;
        HelpID = model.HelpID;
        Title = model.Title ?? R.Settings_Title;
        Width = 820;
        Height = model.Height;
        MinHeight = model.MinHeight;
        MinWidth = 640;
        ShowInTaskbar = false;
        SetResourceReference(BackgroundProperty, SystemColors.WindowBrushKey);
        WindowEx.CenterWindow(this);

        _pageList = new ListBox { MinWidth = 190, BorderThickness = new Thickness(0), Margin = new Thickness(0, 8, 0, 8) };
        foreach (SettingsPage page in model.Pages)
        {
            var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 4, 6, 4) };
            if (!string.IsNullOrEmpty(page.Glyph))
            {
                header.Children.Add(new TextBlock { Text = page.Glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), Margin = new Thickness(0, 2, 10, 0) });
            }

            header.Children.Add(new TextBlock { Text = page.Header });
            _pageList.Items.Add(new ListBoxItem { Content = header, Tag = page });
        }

        _pageList.SelectionChanged += (_, _) => ShowPage((_pageList.SelectedItem as ListBoxItem)?.Tag as SettingsPage);
        // FindIndex gives -1 when InitialPageKey is null or matches no key (compared
        // case-insensitively), and Math.Max turns that into the first page.
        int initial = Math.Max(0, model.Pages.FindIndex(p => string.Equals(p.Key, model.InitialPageKey, StringComparison.OrdinalIgnoreCase)));

        var buttons = new List<UIElement>();
        if (model.HelpID != 0)
        {
            buttons.Add(Dialogs.DialogParts.Button(R.Settings_Help, (_, _) => BaseHelp.ShowOnlineHelp(HelpID)));
        }

        buttons.Add(Dialogs.DialogParts.Button(R.Button_OK, (_, _) => Confirm(), true));
        buttons.Add(Dialogs.DialogParts.Button(R.Button_Cancel, (_, _) => DialogResult = false, false, true));
        Border footer = Dialogs.DialogParts.ButtonRow(buttons.ToArray());

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(_pageList);
        Grid.SetColumn(_pageHost, 1);
        _pageHost.Margin = new Thickness(20, 12, 20, 0);
        grid.Children.Add(_pageHost);

        Content = Dialogs.DialogParts.Frame(grid, footer);

        // Setting SelectedIndex raises SelectionChanged, which builds the page. This runs after
        // Content is set so the page lands in the finished window. With no pages nothing is
        // selected and the right side stays empty.
        if (_pageList.Items.Count > 0)
        {
            _pageList.SelectedIndex = initial;
        }
    }

    /// <summary>Shows the dialog for the model; returns true when the user confirmed it.</summary>
    public static bool Show(SettingsModel model, Window? owner)
    {
        ArgumentNullException.ThrowIfNull(model);
        var dialog = new SettingsDialog(model);
        // WPF refuses an owner window that has never been shown. Without a visible owner the
        // dialog keeps the screen centring from CenterWindow.
        if (owner is { IsVisible: true })
        {
            dialog.Owner = owner;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        return dialog.ShowDialog() == true;
    }

    /// <summary>Reads every row of the page on screen again.</summary>
    public void Refresh()
    {
        // A refresh sets control values whose change handlers call Refresh again, so a nested call
        // returns at once.
        if (_refreshing)
        {
            return;
        }

        _refreshing = true;
        try
        {
            foreach (Action refresh in _refreshers)
            {
                refresh();
            }
        }
        finally
        {
            _refreshing = false;
        }
    }

    private void Confirm()
    {
        // Committing handlers run while the dialog is still open; assigning DialogResult then
        // closes it.
        _model.RaiseCommitting();
        DialogResult = true;
    }

    private void ShowPage(SettingsPage? page)
    {
        // Only the rows of the page on screen may be refreshed. The rows built below add their
        // refreshers again, and the Refresh at the end loads their values.
        _refreshers.Clear();
        if (page == null)
        {
            _pageHost.Content = null;
            return;
        }

        var dock = new DockPanel { LastChildFill = true };
        var heading = new TextBlock { Text = page.Header, FontSize = 20, Margin = new Thickness(0, 0, 0, 12) };
        DockPanel.SetDock(heading, Dock.Top);
        dock.Children.Add(heading);

        var stack = new StackPanel();
        FrameworkElement? filler = null;
        foreach (object block in page.Blocks)
        {
            switch (block)
            {
                case string paragraph:
                    stack.Children.Add(Dialogs.DialogParts.Text(paragraph, muted: true));
                    break;
                case List<SettingsItem> group:
                    stack.Children.Add(Group(group));
                    break;
                // Only the first block that fills the height takes the remaining space. Later ones
                // fall through to the next case and are stacked like any other block.
                case SettingsContentBlock { FillsHeight: true } content when filler == null:
                    // Detached from an earlier showing of the page before it is placed again.
                    Detach(content.Content);
                    filler = content.Content;
                    break;
                case SettingsContentBlock content:
                    Detach(content.Content);
                    content.Content.Margin = new Thickness(0, 8, 0, 8);
                    stack.Children.Add(content.Content);
                    break;
            }
        }

        // The stack docks at the top and the filler, as last child, takes the rest. A ScrollViewer
        // measures its content with unbounded height, so a filler inside one could not fill.
        if (filler != null)
        {
            DockPanel.SetDock(stack, Dock.Top);
            dock.Children.Add(stack);
            dock.Children.Add(filler);
            _pageHost.Content = dock;
        }
        else
        {
            dock.Children.Add(new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            _pageHost.Content = dock;
        }

        Refresh();
    }

    private static void Detach(FrameworkElement element)
    {
        // A WPF element has only one logical parent, so it leaves its previous container before
        // being added again. Parents of any other kind are left as they are.
        switch (element.Parent)
        {
            case Panel panel:
                panel.Children.Remove(element);
                break;
            case ContentControl control:
                control.Content = null;
                break;
            case Decorator decorator:
                decorator.Child = null;
                break;
        }
    }

    private UIElement Group(IEnumerable<SettingsItem> items)
    {
        var group = new StackPanel { Margin = new Thickness(0, 4, 0, 12) };
        foreach (SettingsItem item in items)
        {
            group.Children.Add(Row(item));
        }

        return group;
    }

    private UIElement Row(SettingsItem item)
    {
        var row = new DockPanel { Margin = new Thickness(0, 6, 0, 6) };
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var title = new TextBlock { Text = item.Title ?? string.Empty, TextWrapping = TextWrapping.Wrap };
        title.SetResourceReference(StyleProperty, "SettingsLabel");
        var description = new TextBlock { Text = item.Description ?? string.Empty, TextWrapping = TextWrapping.Wrap };
        description.SetResourceReference(StyleProperty, "SettingsExplanation");
        text.Children.Add(title);
        text.Children.Add(description);

        // Item types other than these get no control, only title and description.
        FrameworkElement? control = item switch
        {
            SettingsToggle toggle => ToggleControl(toggle),
            SettingsChoice choice => ChoiceControl(choice),
            SettingsAction action => ActionControl(action, description),
            _ => null
        };
        if (control != null)
        {
            control.Margin = new Thickness(16, 0, 0, 0);
            control.VerticalAlignment = VerticalAlignment.Center;
            // The control is docked right and added before the text, so the text, as the last
            // child of the DockPanel, fills the remaining width.
            DockPanel.SetDock(control, Dock.Right);
            row.Children.Add(control);
        }

        row.Children.Add(text);
        _refreshers.Add(() =>
        {
            row.Visibility = item.IsVisible ? Visibility.Visible : Visibility.Collapsed;
            row.IsEnabled = item.IsEnabled;
        });
        return row;
    }

    private FrameworkElement ToggleControl(SettingsToggle toggle)
    {
        var box = new CheckBox();
        box.SetResourceReference(StyleProperty, "SettingsCheckBoxTextStyle");
        // A null getter shows the box unchecked.
        _refreshers.Add(() => box.IsChecked = toggle.Getter?.Invoke() ?? false);
        RoutedEventHandler changed = (_, _) =>
        {
            // Ignores the IsChecked changes made by a refresh itself.
            if (_refreshing)
            {
                return;
            }

            toggle.Setter?.Invoke(box.IsChecked == true);
            // Refreshes all rows after the setter so rows whose EnabledWhen or VisibleWhen depends
            // on this value update.
            Refresh();
        };
        box.Checked += changed;
        box.Unchecked += changed;
        return box;
    }

    private FrameworkElement ChoiceControl(SettingsChoice choice)
    {
        var combo = new ComboBox { MinWidth = choice.ControlMinWidth };
        var items = choice.Options.Select(o => new ComboBoxItem { Content = o.Text, Tag = o }).ToList();
        combo.ItemsSource = items;
        _refreshers.Add(() =>
        {
            foreach (ComboBoxItem item in items)
            {
                item.IsEnabled = ((SettingsChoiceOption)item.Tag).IsEnabled;
            }

            SettingsChoiceOption? current = choice.CurrentOption;
            // Matched by reference to the option object. When no option matches, nothing is
            // selected, and the handler below returns because SelectedItem is not a ComboBoxItem.
            combo.SelectedItem = items.FirstOrDefault(i => ReferenceEquals(i.Tag, current));
        });
        combo.SelectionChanged += (_, _) =>
        {
            if (_refreshing || combo.SelectedItem is not ComboBoxItem { Tag: SettingsChoiceOption option })
            {
                return;
            }

            choice.Setter?.Invoke(option.Value);
            Refresh();
        };
        return combo;
    }

    private FrameworkElement? ActionControl(SettingsAction action, TextBlock description)
    {
        string fixedText = action.Description ?? string.Empty;
        _refreshers.Add(() =>
        {
            string? state = action.Describe?.Invoke();
            // For example, a fixed text "Checks daily" and a state "Last check: …" become two
            // lines; when either is empty, the other stands alone.
            description.Text = string.IsNullOrEmpty(state) ? fixedText : string.IsNullOrEmpty(fixedText) ? state : fixedText + Environment.NewLine + state;
        });
        // Without button text or an action the row shows only its texts. The refresher above is
        // still registered, so the description keeps updating.
        if (string.IsNullOrEmpty(action.ButtonText) || action.Invoke == null)
        {
            return null;
        }

        var button = new Button { Content = action.ButtonText, Padding = new Thickness(12, 4, 12, 4), MinWidth = 88 };
        button.SetResourceReference(StyleProperty, "ButtonStyle");
        button.Click += (_, _) =>
        {
            action.Invoke(this);
            Refresh();
        };
        return button;
    }
}
