using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MelsaRa.SafeErase.Function.Orchestration;

namespace MelsaRa.SafeErase.WinApp.UI;

/// <summary>
/// A question with up to three buttons (left, middle, right). The answer is not the dialog
/// result: the pressed button's result text goes to <see cref="MessageChannel.PressedButtonResult"/>,
/// and closing the window otherwise answers with <see cref="MessageChannel.QuestionParameter.DefaultDialogResult"/>.
/// </summary>
public class ThreeButtonMessageBox : Window
{
    public ThreeButtonMessageBox(MessageChannel.QuestionParameter parameter)
    {
        ArgumentNullException.ThrowIfNull(parameter);
        DialogLayout.Setup(this, parameter.Caption);
        // Set before the buttons exist, so any close without a button press leaves the default
        // answer; a button press overwrites it.
        MessageChannel.PressedButtonResult = parameter.DefaultDialogResult;

        var body = new DockPanel { Margin = new Thickness(20), MaxWidth = 560 };
        // Icons other than the four listed get no icon column at all.
        if (Glyph(parameter.MessageIcon) is { } glyph)
        {
            var icon = new TextBlock
            {
                Text = glyph,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 28,
                Margin = new Thickness(0, 0, 16, 0),
                VerticalAlignment = VerticalAlignment.Top,
            };
            DockPanel.SetDock(icon, Dock.Left);
            body.Children.Add(icon);
        }

        body.Children.Add(new TextBlock { Text = parameter.MessageText, TextWrapping = TextWrapping.Wrap, MinWidth = 280, VerticalAlignment = VerticalAlignment.Center });

        var buttons = new List<UIElement>();
        foreach ((string text, string result) in new[]
        {
            (parameter.ButtonLeftText, parameter.ButtonLeftResult),
            (parameter.ButtonMiddleText, parameter.ButtonMiddleResult),
            (parameter.ButtonRightText, parameter.ButtonRightResult),
        })
        {
            // A button with empty text is left out; with all three empty the frame gets no buttons
            // and only closing the window answers.
            if (string.IsNullOrEmpty(text))
            {
                continue;
            }

            // Every button whose result equals the default answer is marked, so two buttons
            // sharing that result are both marked.
            bool isDefault = result == parameter.DefaultDialogResult;
            buttons.Add(DialogLayout.Button(text, (_, _) =>
            {
                // The deconstructed result is a fresh variable on each pass, so each button sends
                // its own result.
                MessageChannel.PressedButtonResult = result;
                // Setting DialogResult closes a window shown with ShowDialog.
                DialogResult = true;
            }, isDefault, isDefault));
        }

        Content = DialogLayout.Frame(body, [.. buttons]);
    }

    private static string? Glyph(MessageChannel.EIcon icon) => icon switch
    {
        MessageChannel.EIcon.Information => "\uE946",
        MessageChannel.EIcon.Question => "\uE897",
        MessageChannel.EIcon.Warning => "\uE7BA",
        MessageChannel.EIcon.Error => "\uEA39",
        _ => null,
    };
}
