using System.Windows;
using System.Windows.Controls;
using MelsaRa.Shared.Lib.UI.Dialogs;
using R = MelsaRa.Shared.Lib.UI.Properties.Resources;

namespace MelsaRa.Shared.Lib.UI.Controls;

/// <summary>
/// A simple message window: with <c>askQuestion</c> it offers Yes and No (ShowDialog returns true
/// for Yes), otherwise OK. <c>isWarning</c> shows the warning symbol instead of the question or
/// information symbol.
/// </summary>
public class CustomMessageWindow : Window
{
    public CustomMessageWindow(string message, bool isWarning, bool askQuestion)
    {
        // The title is empty when there is no entry assembly.
        Title = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name ?? string.Empty;
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        // With sizing to content, this width limit makes long messages wrap instead of widening
        // the window.
        MaxWidth = 560;
        SetResourceReference(BackgroundProperty, SystemColors.WindowBrushKey);
        Support.WindowEx.CenterWindow(this);

        var body = new DockPanel { Margin = new Thickness(20) };
        // Warning wins over question, so a warning question shows the warning symbol with Yes and
        // No.
        MessageBoxImage kind = isWarning ? MessageBoxImage.Warning : askQuestion ? MessageBoxImage.Question : MessageBoxImage.Information;
        // When no icon is found, no image is added and the text takes the whole width.
        if (MessageBoxWindow.IconOf(kind) is { } icon)
        {
            var image = new Image { Source = icon, Width = 32, Height = 32, Margin = new Thickness(0, 0, 16, 0), VerticalAlignment = VerticalAlignment.Top };
            DockPanel.SetDock(image, Dock.Left);
            body.Children.Add(image);
        }

        body.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, MinWidth = 260, VerticalAlignment = VerticalAlignment.Center });

        // Setting DialogResult closes the window. No gives false, as does closing it without a
        // button.
        Border buttons = askQuestion
            ? DialogParts.ButtonRow(
                DialogParts.Button(R.Button_Yes, (_, _) => DialogResult = true, true),
                DialogParts.Button(R.Button_No, (_, _) => DialogResult = false, false, true))
            : DialogParts.ButtonRow(DialogParts.Button(R.Button_OK, (_, _) => DialogResult = true, true, true));
        Content = DialogParts.Frame(body, buttons);
    }
}
