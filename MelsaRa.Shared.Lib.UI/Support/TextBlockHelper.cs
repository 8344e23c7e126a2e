using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace MelsaRa.Shared.Lib.UI.Support;

/// <summary>
/// Shows a text with light markup in a <see cref="TextBlock"/>: <c>&lt;b&gt;</c>, <c>&lt;i&gt;</c> and
/// <c>&lt;u&gt;</c> (closed by their end tags) and line breaks ("\n" or <c>&lt;br/&gt;</c>).
/// </summary>
public static partial class TextBlockHelper
{
    public static readonly DependencyProperty FormattedTextProperty =
        DependencyProperty.RegisterAttached("FormattedText", typeof(string), typeof(TextBlockHelper),
            new PropertyMetadata(null, (d, e) =>
            {
                if (d is TextBlock textBlock)
                {
                    Fill(textBlock, e.NewValue as string);
                }
            }));

    public static string? GetFormattedText(TextBlock textBlock) => (string?)textBlock.GetValue(FormattedTextProperty);

    public static void SetFormattedText(TextBlock textBlock, string? value) => textBlock.SetValue(FormattedTextProperty, value);

    /// <summary>One run of the markup: its text (null for a line break) and its emphasis.</summary>
    internal readonly record struct Part(string? Text, bool Bold, bool Italic, bool Underline);

    /// <summary>Splits the markup into runs; unknown tags stay as text.</summary>
    internal static List<Part> Parse(string? markup)
    {
        var parts = new List<Part>();
        bool bold = false, italic = false, underline = false;
        int position = 0;
        string text = (markup ?? string.Empty).Replace("\r\n", "\n");
        foreach (Match match in TagPattern().Matches(text))
        {
            AddText(text[position..match.Index]);
            position = match.Index + match.Length;
            bool open = match.Groups[1].Value.Length == 0;
            switch (match.Groups[2].Value.ToLowerInvariant())
            {
                case "b": bold = open; break;
                case "i": italic = open; break;
                case "u": underline = open; break;
                default: parts.Add(new Part(null, false, false, false)); break;
            }
        }

        AddText(text[position..]);
        return parts;

        void AddText(string segment)
        {
            string[] lines = segment.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                if (i > 0)
                {
                    parts.Add(new Part(null, false, false, false));
                }

                if (lines[i].Length > 0)
                {
                    parts.Add(new Part(lines[i], bold, italic, underline));
                }
            }
        }
    }

    private static void Fill(TextBlock textBlock, string? markup)
    {
        textBlock.Inlines.Clear();
        foreach (Part part in Parse(markup))
        {
            if (part.Text == null)
            {
                textBlock.Inlines.Add(new LineBreak());
                continue;
            }

            Inline run = new Run(part.Text);
            if (part.Bold)
            {
                run = new Bold(run);
            }

            if (part.Italic)
            {
                run = new Italic(run);
            }

            if (part.Underline)
            {
                run = new Underline(run);
            }

            textBlock.Inlines.Add(run);
        }
    }

    [GeneratedRegex(@"<(/?)(b|i|u|br\s*/?)>", RegexOptions.IgnoreCase)]
    private static partial Regex TagPattern();
}
