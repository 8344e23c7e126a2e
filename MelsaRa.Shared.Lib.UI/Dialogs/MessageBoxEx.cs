using System.Media;
using System.Windows;

namespace MelsaRa.Shared.Lib.UI.Dialogs;

/// <summary>
/// The applications' message box: a themed WPF window with up to four buttons of free text, an
/// optional check box and the icon of the message kind.
/// </summary>
/// <remarks>
/// The buttons of <see cref="MessageBoxButtonOverride"/> answer with fixed results: Button1 with
/// <see cref="MessageBoxResult.OK"/>, Button2 with <see cref="MessageBoxResult.Yes"/>, Button3 with
/// <see cref="MessageBoxResult.No"/> and Button4 with <see cref="MessageBoxResult.Cancel"/>;
/// <see cref="TranslateMessageBoxResult"/> turns a result back into its button. The plain
/// <see cref="MessageBoxButton"/> sets use the same four slots (OK, Yes, No, Cancel).
/// </remarks>
public static class MessageBoxEx
{
    /// <summary>The texts of the buttons to show (an empty text hides the button) and the check box.</summary>
    public class MessageBoxButtonOverride
    {
        /// <summary>The four button slots.</summary>
        public enum Button
        {
            Button1,
            Button2,
            Button3,
            Button4,
            Button_2 = Button2,
            Button_4 = Button4
        }

        /// <summary>Text of the first button; answers <see cref="MessageBoxResult.OK"/>.</summary>
        public string? Button1 { get; set; }

        /// <summary>Text of the second button; answers <see cref="MessageBoxResult.Yes"/>.</summary>
        public string? Button2 { get; set; }

        /// <summary>Text of the third button; answers <see cref="MessageBoxResult.No"/>.</summary>
        public string? Button3 { get; set; }

        /// <summary>Text of the fourth button; answers <see cref="MessageBoxResult.Cancel"/>.</summary>
        public string? Button4 { get; set; }

        /// <summary>The button that Enter presses.</summary>
        public Button? DefaultButton { get; set; }

        /// <summary>The button that Escape and closing the window press.</summary>
        public Button? CancelButton { get; set; }

        /// <summary>Text of the check box below the message; no check box when empty.</summary>
        public string? CheckBoxText { get; set; }

        /// <summary>The text of a slot.</summary>
        public string? TextOf(Button button) => button switch
        {
            Button.Button1 => Button1,
            Button.Button2 => Button2,
            Button.Button3 => Button3,
            _ => Button4
        };

        /// <summary>The slots that have a text, in their order.</summary>
        public IReadOnlyList<Button> VisibleButtons =>
            new[] { Button.Button1, Button.Button2, Button.Button3, Button.Button4 }
                .Where(b => !string.IsNullOrEmpty(TextOf(b))).ToList();
    }

    /// <summary>Shows the message with a standard button set; returns the button pressed.</summary>
    public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon,
        bool showHeroIcon = true)
    {
        return ShowCore(messageBoxText, caption, ButtonsFor(button), icon, showHeroIcon, true).Result;
    }

    /// <summary>
    /// Shows the message with a standard button set and, when asked, a "Do not ask again" check box.
    /// With <paramref name="allowSave"/> the tick counts only together with an OK or Yes answer;
    /// without it the tick is returned whatever the answer.
    /// </summary>
    public static (MessageBoxResult Result, bool CheckBoxChecked) Show(string messageBoxText, string caption, MessageBoxButton button,
        MessageBoxImage icon, bool showDoNotAskAgain, bool allowSave)
    {
        MessageBoxButtonOverride buttons = ButtonsFor(button);
        if (showDoNotAskAgain)
        {
            buttons.CheckBoxText = Properties.Resources.MessageBox_DoNotAskAgain;
        }

        (MessageBoxResult result, bool isChecked) = ShowCore(messageBoxText, caption, buttons, icon, true, true);
        return (result, showDoNotAskAgain && KeepCheckBox(isChecked, (int)result, allowSave));
    }

    /// <summary>
    /// Shows the message with the buttons and check box of <paramref name="buttons"/>; returns the
    /// result of the button pressed (see <see cref="TranslateMessageBoxResult"/>) and whether the
    /// check box was ticked.
    /// </summary>
    public static (MessageBoxResult Result, bool CheckBoxChecked) Show(string messageBoxText, string caption,
        MessageBoxButtonOverride buttons, MessageBoxImage icon, bool showHeroIcon = true, bool playSound = true)
    {
        ArgumentNullException.ThrowIfNull(buttons);
        return ShowCore(messageBoxText, caption, buttons, icon, showHeroIcon, playSound);
    }

    /// <summary>The button slot that answers with this result; null for <see cref="MessageBoxResult.None"/>.</summary>
    public static MessageBoxButtonOverride.Button? TranslateMessageBoxResult(MessageBoxResult result)
    {
        return ButtonOfResult((int)result);
    }

    // The mapping is kept on the numeric values of MessageBoxResult (None 0, OK 1, Cancel 2,
    // Yes 6, No 7).
    internal const int ResultNone = 0, ResultOK = 1, ResultCancel = 2, ResultYes = 6, ResultNo = 7;

    internal static MessageBoxButtonOverride.Button? ButtonOfResult(int result) => result switch
    {
        ResultOK => MessageBoxButtonOverride.Button.Button1,
        ResultYes => MessageBoxButtonOverride.Button.Button2,
        ResultNo => MessageBoxButtonOverride.Button.Button3,
        ResultCancel => MessageBoxButtonOverride.Button.Button4,
        _ => null
    };

    internal static int ResultOfButton(MessageBoxButtonOverride.Button button) => button switch
    {
        MessageBoxButtonOverride.Button.Button1 => ResultOK,
        MessageBoxButtonOverride.Button.Button2 => ResultYes,
        MessageBoxButtonOverride.Button.Button3 => ResultNo,
        _ => ResultCancel
    };

    /// <summary>
    /// The result when the window is closed without a button: the cancel button's, else the only
    /// button's, else none.
    /// </summary>
    internal static int ClosedResult(MessageBoxButtonOverride buttons)
    {
        if (buttons.CancelButton is { } cancel)
        {
            return ResultOfButton(cancel);
        }

        IReadOnlyList<MessageBoxButtonOverride.Button> visible = buttons.VisibleButtons;
        return visible.Count == 1 ? ResultOfButton(visible[0]) : ResultNone;
    }

    /// <summary>The tick of the "Do not ask again" box counts only with OK or Yes when saving is allowed.</summary>
    internal static bool KeepCheckBox(bool isChecked, int result, bool allowSave)
    {
        return isChecked && (!allowSave || result is ResultOK or ResultYes);
    }

    /// <summary>The standard button set laid out on the four slots (OK, Yes, No, Cancel).</summary>
    internal static MessageBoxButtonOverride ButtonsFor(MessageBoxButton button)
    {
        return (int)button switch
        {
            // OKCancel
            1 => new MessageBoxButtonOverride
            {
                Button1 = Properties.Resources.Button_OK,
                Button4 = Properties.Resources.Button_Cancel,
                DefaultButton = MessageBoxButtonOverride.Button.Button1,
                CancelButton = MessageBoxButtonOverride.Button.Button4
            },
            // YesNoCancel
            3 => new MessageBoxButtonOverride
            {
                Button2 = Properties.Resources.Button_Yes,
                Button3 = Properties.Resources.Button_No,
                Button4 = Properties.Resources.Button_Cancel,
                DefaultButton = MessageBoxButtonOverride.Button.Button2,
                CancelButton = MessageBoxButtonOverride.Button.Button4
            },
            // YesNo: closing the window answers No.
            4 => new MessageBoxButtonOverride
            {
                Button2 = Properties.Resources.Button_Yes,
                Button3 = Properties.Resources.Button_No,
                DefaultButton = MessageBoxButtonOverride.Button.Button2,
                CancelButton = MessageBoxButtonOverride.Button.Button3
            },
            // OK
            _ => new MessageBoxButtonOverride
            {
                Button1 = Properties.Resources.Button_OK,
                DefaultButton = MessageBoxButtonOverride.Button.Button1,
                CancelButton = MessageBoxButtonOverride.Button.Button1
            }
        };
    }

    private static (MessageBoxResult Result, bool CheckBoxChecked) ShowCore(string text, string caption,
        MessageBoxButtonOverride buttons, MessageBoxImage icon, bool showHeroIcon, bool playSound)
    {
        System.Windows.Threading.Dispatcher? dispatcher = Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            return dispatcher.Invoke(() => ShowCore(text, caption, buttons, icon, showHeroIcon, playSound));
        }

        var window = new MessageBoxWindow(text, caption, buttons, icon, showHeroIcon);
        Window? owner = ActiveWindow();
        if (owner != null && !ReferenceEquals(owner, window))
        {
            window.Owner = owner;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            window.ShowInTaskbar = false;
        }

        if (playSound)
        {
            SoundOf(icon)?.Play();
        }

        window.ShowDialog();
        int result = window.Pressed is { } pressed ? ResultOfButton(pressed) : ClosedResult(buttons);
        return ((MessageBoxResult)result, window.IsChecked);
    }

    private static Window? ActiveWindow()
    {
        Application? application = Application.Current;
        if (application == null)
        {
            return null;
        }

        Window? active = application.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
        active ??= application.MainWindow;
        return active is { IsVisible: true } ? active : null;
    }

    private static SystemSound? SoundOf(MessageBoxImage icon) => (int)icon switch
    {
        16 => SystemSounds.Hand,
        32 => SystemSounds.Question,
        48 => SystemSounds.Exclamation,
        64 => SystemSounds.Asterisk,
        _ => null
    };
}
