using System.Windows;
using System.Windows.Controls;
using R = MelsaRa.Shared.Lib.UI.Properties.Resources;

namespace MelsaRa.Shared.Lib.UI.Controls;

/// <summary>The state of a wizard footer's buttons for one step.</summary>
public class WizardStepButtons
{
    public bool PreviousVisible { get; set; }

    /// <summary>The previous button reads "Cancel" (it leaves the wizard) instead of "Back".</summary>
    public bool PreviousCancel { get; set; }

    public bool NextVisible { get; set; }

    public bool NextEnabled { get; set; } = true;

    /// <summary>Content shown left of the buttons, such as a hint.</summary>
    public object? WizardActions { get; set; }
}

/// <summary>The footer of a wizard step: a hint area, and the previous and next buttons.</summary>
public class WizardNavigation : DockPanel
{
    public static readonly DependencyProperty NextTextProperty =
        DependencyProperty.Register(nameof(NextText), typeof(string), typeof(WizardNavigation),
            new PropertyMetadata(null, (d, e) => ((WizardNavigation)d)._next.Content = e.NewValue as string ?? R.Wizard_Next));

    public static readonly DependencyProperty IsNextDangerProperty =
        DependencyProperty.Register(nameof(IsNextDanger), typeof(bool), typeof(WizardNavigation),
            new PropertyMetadata(false, (d, _) => ((WizardNavigation)d).ApplyNextStyle()));

    private readonly Button _previous;
    private readonly Button _next;
    private readonly ContentPresenter _actions = new() { VerticalAlignment = VerticalAlignment.Center };

    public WizardNavigation()
    {
        LastChildFill = true;
        Margin = new Thickness(0, 12, 0, 0);
        _previous = new Button { Content = R.Wizard_Back, MinWidth = 96, Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(8, 0, 0, 0) };
        _previous.Click += (_, _) => MovePreviousCallback?.Invoke();
        _next = new Button { Content = R.Wizard_Next, MinWidth = 120, Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(8, 0, 0, 0) };
        _next.Click += (_, _) => MoveNextCallback?.Invoke();
        SetDock(_next, Dock.Right);
        SetDock(_previous, Dock.Right);
        Children.Add(_next);
        Children.Add(_previous);
        Children.Add(_actions);
        _previous.SetResourceReference(StyleProperty, "ButtonStyle");
        ApplyNextStyle();
    }

    /// <summary>Runs when the previous (or cancel) button is pressed.</summary>
    public Action? MovePreviousCallback { get; set; }

    /// <summary>Runs when the next button is pressed.</summary>
    public Action? MoveNextCallback { get; set; }

    public string? NextText
    {
        get => (string?)GetValue(NextTextProperty);
        set => SetValue(NextTextProperty, value);
    }

    /// <summary>The next step cannot be undone (it deletes data): the button shows in the warning colour.</summary>
    public bool IsNextDanger
    {
        get => (bool)GetValue(IsNextDangerProperty);
        set => SetValue(IsNextDangerProperty, value);
    }

    /// <summary>Applies the buttons' state for the current step.</summary>
    public void UpdateWizardButtons(WizardStepButtons buttons)
    {
        ArgumentNullException.ThrowIfNull(buttons);
        _previous.Visibility = buttons.PreviousVisible ? Visibility.Visible : Visibility.Collapsed;
        _previous.Content = buttons.PreviousCancel ? R.Button_Cancel : R.Wizard_Back;
        _previous.IsCancel = buttons.PreviousCancel;
        _next.Visibility = buttons.NextVisible ? Visibility.Visible : Visibility.Collapsed;
        _next.IsEnabled = buttons.NextEnabled;
        _actions.Content = buttons.WizardActions;
    }

    private void ApplyNextStyle()
    {
        _next.SetResourceReference(StyleProperty, IsNextDanger ? "DangerButtonStyle" : "AccentButtonStyle");
    }
}
