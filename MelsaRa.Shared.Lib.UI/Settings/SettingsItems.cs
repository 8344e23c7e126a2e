using System.Windows;

namespace MelsaRa.Shared.Lib.UI.Settings;

/// <summary>The settings dialog as seen by a row's action: it redraws the rows after a change.</summary>
public interface ISettingsDialogHost
{
    /// <summary>Reads every row's state again (values, texts, enabled and visible).</summary>
    void Refresh();
}

/// <summary>A row of a settings page: a title, a description and a control.</summary>
public abstract class SettingsItem
{
    /// <summary>A name to find the row by; optional.</summary>
    public string? Key { get; set; }

    public string? Title { get; set; }

    public string? Description { get; set; }

    /// <summary>The row is enabled while this returns true (always when null).</summary>
    public Func<bool>? EnabledWhen { get; set; }

    /// <summary>The row is shown while this returns true (always when null).</summary>
    public Func<bool>? VisibleWhen { get; set; }

    internal bool IsEnabled => EnabledWhen?.Invoke() ?? true;

    internal bool IsVisible => VisibleWhen?.Invoke() ?? true;
}

/// <summary>A switch for a yes/no setting.</summary>
public class SettingsToggle : SettingsItem
{
    public Func<bool>? Getter { get; set; }

    public Action<bool>? Setter { get; set; }
}

/// <summary>One value of a <see cref="SettingsChoice"/>.</summary>
public class SettingsChoiceOption
{
    public SettingsChoiceOption(object? value, string text)
    {
        Value = value;
        Text = text;
    }

    public object? Value { get; }

    public string Text { get; set; }

    /// <summary>The option can be chosen while this returns true (always when null).</summary>
    public Func<bool>? EnabledWhen { get; set; }

    internal bool IsEnabled => EnabledWhen?.Invoke() ?? true;

    public override string ToString() => Text;
}

/// <summary>A drop-down list of values for a setting.</summary>
public class SettingsChoice : SettingsItem
{
    public List<SettingsChoiceOption> Options { get; } = [];

    public Func<object?>? Getter { get; set; }

    public Action<object?>? Setter { get; set; }

    /// <summary>The value shown when the getter returns none of the options.</summary>
    public object? FallbackValue { get; set; }

    /// <summary>The minimum width of the drop-down.</summary>
    public double ControlMinWidth { get; set; } = 120;

    /// <summary>Adds an option and returns it.</summary>
    public SettingsChoiceOption Add(object? value, string text)
    {
        var option = new SettingsChoiceOption(value, text);
        Options.Add(option);
        return option;
    }

    /// <summary>The option with the value; null when there is none.</summary>
    public SettingsChoiceOption? FindOption(object? value) => Options.FirstOrDefault(o => Equals(o.Value, value));

    /// <summary>The option for the current value, else for <see cref="FallbackValue"/>.</summary>
    internal SettingsChoiceOption? CurrentOption => FindOption(Getter?.Invoke()) ?? FindOption(FallbackValue);
}

/// <summary>A button that runs an action, with a text describing the current state.</summary>
public class SettingsAction : SettingsItem
{
    /// <summary>The state text shown under the title; asked again on each refresh.</summary>
    public Func<string?>? Describe { get; set; }

    public string? ButtonText { get; set; }

    /// <summary>Runs when the button is pressed; the host redraws the rows.</summary>
    public Action<ISettingsDialogHost>? Invoke { get; set; }
}

/// <summary>Free content on a page, such as a list control; it may take the page's remaining height.</summary>
public class SettingsContentBlock
{
    public SettingsContentBlock(FrameworkElement content, bool fillsHeight)
    {
        Content = content ?? throw new ArgumentNullException(nameof(content));
        FillsHeight = fillsHeight;
    }

    public FrameworkElement Content { get; }

    public bool FillsHeight { get; }
}

/// <summary>A page of the settings dialog: a header in the page list and its paragraphs, row groups and content blocks.</summary>
public class SettingsPage
{
    public SettingsPage(string key, string header, string? glyph = null)
    {
        Key = key;
        Header = header;
        Glyph = glyph;
    }

    public string Key { get; }

    public string Header { get; set; }

    /// <summary>An icon character (Segoe MDL2 Assets) shown beside the header.</summary>
    public string? Glyph { get; set; }

    /// <summary>The parts of the page in their order: strings (paragraphs), item groups and content blocks.</summary>
    public List<object> Blocks { get; } = [];

    public void AddParagraph(string text) => Blocks.Add(text);

    /// <summary>Adds rows that belong together.</summary>
    public void AddGroup(params SettingsItem[] items) => Blocks.Add(items.ToList());

    public void Add(SettingsContentBlock block) => Blocks.Add(block);
}
