using System.Windows.Input;
using System.Windows.Media;
using MelsaRa.Shared.Lib.UI.MVVM;

namespace MelsaRa.Shared.Lib.UI.Controls;

/// <summary>The symbol a status card shows beside its headline.</summary>
public enum StatusCardSymbol
{
    None,
    Info,
    Success,
    Warning,
    Error,
    Cancelled
}

/// <summary>
/// What a <see cref="StatusCardControl"/> shows: an illustration, a symbol and headline, an
/// optional progress bar, texts, rows and facts, a primary action with alternatives and a menu
/// of more actions.
/// </summary>
public class StatusCardViewModel : ObservableObject
{
    private ImageSource? _illustration;
    private StatusCardSymbol _symbol;
    private bool _showProgress;
    private bool _isProgressIndeterminate;
    private double _progressValue;
    private string? _progressText;
    private string? _headline;
    private string? _symbolToolTip;
    private string? _leadText;
    private string? _bodyText;
    private string? _bodyActionText;
    private ICommand? _bodyCommand;
    private IReadOnlyList<StatusCardRowViewModel> _rows = [];
    private IReadOnlyList<StatusCardFactViewModel> _facts = [];
    private string? _primaryActionText;
    private ICommand? _primaryCommand;
    private bool _isPrimaryActionQuiet;
    private IReadOnlyList<StatusCardActionViewModel> _alternatives = [];
    private IReadOnlyList<StatusCardMenuItemViewModel> _moreActions = [];
    private string? _metaText;
    private object? _extraActionContent;

    public ImageSource? Illustration { get => _illustration; set => SetProperty(ref _illustration, value); }

    public StatusCardSymbol Symbol { get => _symbol; set => SetProperty(ref _symbol, value); }

    public bool ShowProgress { get => _showProgress; set => SetProperty(ref _showProgress, value); }

    public bool IsProgressIndeterminate { get => _isProgressIndeterminate; set => SetProperty(ref _isProgressIndeterminate, value); }

    /// <summary>Progress in percent (0 to 100).</summary>
    public double ProgressValue { get => _progressValue; set => SetProperty(ref _progressValue, value); }

    public string? ProgressText { get => _progressText; set => SetProperty(ref _progressText, value); }

    public string? Headline { get => _headline; set => SetProperty(ref _headline, value); }

    public string? SymbolToolTip { get => _symbolToolTip; set => SetProperty(ref _symbolToolTip, value); }

    public string? LeadText { get => _leadText; set => SetProperty(ref _leadText, value); }

    public string? BodyText
    {
        get => _bodyText;
        set
        {
            if (SetProperty(ref _bodyText, value))
            {
                RaisePropertyChanged(nameof(HasBodyText));
            }
        }
    }

    public bool HasBodyText => !string.IsNullOrEmpty(_bodyText);

    /// <summary>A link after the body text; shown with <see cref="BodyCommand"/>.</summary>
    public string? BodyActionText { get => _bodyActionText; set => SetProperty(ref _bodyActionText, value); }

    public ICommand? BodyCommand { get => _bodyCommand; set => SetProperty(ref _bodyCommand, value); }

    public IReadOnlyList<StatusCardRowViewModel> Rows { get => _rows; set => SetProperty(ref _rows, value ?? []); }

    public IReadOnlyList<StatusCardFactViewModel> Facts { get => _facts; set => SetProperty(ref _facts, value ?? []); }

    public string? PrimaryActionText { get => _primaryActionText; set => SetProperty(ref _primaryActionText, value); }

    public ICommand? PrimaryCommand { get => _primaryCommand; set => SetProperty(ref _primaryCommand, value); }

    /// <summary>Shows the primary action as a plain button rather than an accented one.</summary>
    public bool IsPrimaryActionQuiet { get => _isPrimaryActionQuiet; set => SetProperty(ref _isPrimaryActionQuiet, value); }

    public IReadOnlyList<StatusCardActionViewModel> Alternatives { get => _alternatives; set => SetProperty(ref _alternatives, value ?? []); }

    public IReadOnlyList<StatusCardMenuItemViewModel> MoreActions { get => _moreActions; set => SetProperty(ref _moreActions, value ?? []); }

    /// <summary>A small note under the actions.</summary>
    public string? MetaText { get => _metaText; set => SetProperty(ref _metaText, value); }

    /// <summary>An element shown beside the actions, e.g. a switch.</summary>
    public object? ExtraActionContent { get => _extraActionContent; set => SetProperty(ref _extraActionContent, value); }
}

/// <summary>A row of a status card: label, state pill, detail and an optional click action.</summary>
public class StatusCardRowViewModel : ObservableObject
{
    private string? _label;
    private string? _pillText;
    private PillTone _tone;
    private string? _detailText;
    private ICommand? _command;

    public string? Label { get => _label; set => SetProperty(ref _label, value); }

    public string? PillText { get => _pillText; set => SetProperty(ref _pillText, value); }

    public PillTone Tone { get => _tone; set => SetProperty(ref _tone, value); }

    public string? DetailText { get => _detailText; set => SetProperty(ref _detailText, value); }

    public ICommand? Command { get => _command; set => SetProperty(ref _command, value); }
}

/// <summary>A labelled value of a status card, such as the progress or the elapsed time.</summary>
public class StatusCardFactViewModel : ObservableObject
{
    private string? _label;
    private string? _value;

    public string? Label { get => _label; set => SetProperty(ref _label, value); }

    public string? Value { get => _value; set => SetProperty(ref _value, value); }
}

/// <summary>A secondary button of a status card.</summary>
public class StatusCardActionViewModel : ObservableObject
{
    private string? _text;
    private ICommand? _command;

    public string? Text { get => _text; set => SetProperty(ref _text, value); }

    public ICommand? Command { get => _command; set => SetProperty(ref _command, value); }
}

/// <summary>An entry of a status card's "more" menu.</summary>
public class StatusCardMenuItemViewModel : StatusCardActionViewModel
{
}

/// <summary>A tile that starts an action: icon, title and description.</summary>
public class ActionCardViewModel : ObservableObject
{
    private ImageSource? _icon;
    private string? _title;
    private string? _description;
    private ICommand? _command;
    private bool _isEnabled = true;
    private object? _toolTip;
    private bool _isTrialRestricted;

    public ImageSource? Icon { get => _icon; set => SetProperty(ref _icon, value); }

    public string? Title { get => _title; set => SetProperty(ref _title, value); }

    public string? Description { get => _description; set => SetProperty(ref _description, value); }

    public ICommand? Command { get => _command; set => SetProperty(ref _command, value); }

    public bool IsEnabled { get => _isEnabled; set => SetProperty(ref _isEnabled, value); }

    public object? ToolTip { get => _toolTip; set => SetProperty(ref _toolTip, value); }

    /// <summary>The action is limited in the trial version; the tile shows a badge.</summary>
    public bool IsTrialRestricted { get => _isTrialRestricted; set => SetProperty(ref _isTrialRestricted, value); }
}
