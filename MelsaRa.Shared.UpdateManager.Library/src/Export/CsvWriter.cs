namespace MelsaRa.Shared.UpdateManager.Library.Export;

/// <summary>
/// Escapes text for export as CSV. CSV values may start with formula triggers; those are prefixed so
/// spreadsheets treat report text as data. A leading tab is already a formula trigger, so no trigger is
/// left first.
/// </summary>
public static class CsvWriter
{
    /// <summary>
    /// Returns an empty string for both null and "", so the two cannot be told apart in the output.
    /// </summary>
    public static string Escape(string? value, bool protectFormulas = true)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        if (protectFormulas)
        {
            if (IsFormulaStart(value[0]))
            {
                // For example "=1+1" becomes "'=1+1". A leading tab or CR is prefixed the same
                // way, so the value no longer starts with a trigger.
                value = "'" + value;
            }

            // After a field separator a spreadsheet evaluates the next value too, so protect that
            // position for semicolon locales as well.
            if (value.Contains(';', StringComparison.Ordinal))
            {
                var protectedValue = new System.Text.StringBuilder(value.Length + 4);
                for (var i = 0; i < value.Length; i++)
                {
                    protectedValue.Append(value[i]);
                    if (value[i] == ';' && i + 1 < value.Length && IsFormulaStart(value[i + 1]))
                    {
                        // For example "a;=b" becomes "a;'=b". The check looks at the original
                        // character after each semicolon.
                        protectedValue.Append('\'');
                    }
                }

                value = protectedValue.ToString();
            }
        }

        // Leading and trailing whitespace is quoted so readers do not trim it. Embedded quotes are
        // doubled inside the quotes, following RFC 4180.
        var mustQuote = value.AsSpan().IndexOfAny(",\"\r\n") >= 0 || char.IsWhiteSpace(value[0]) || char.IsWhiteSpace(value[^1]);
        return mustQuote
            ? "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\""
            : value;
    }

    public static string Write(
        IReadOnlyList<string> header,
        IEnumerable<IReadOnlyList<string>> rows,
        bool protectFormulas = true)
    {
        ArgumentNullException.ThrowIfNull(header);
        ArgumentNullException.ThrowIfNull(rows);

        var builder = new System.Text.StringBuilder();
        AppendLine(builder, header, protectFormulas);
        foreach (var row in rows)
        {
            // A null row is written as an empty line, so row count is kept.
            AppendLine(builder, row ?? [], protectFormulas);
        }

        return builder.ToString();
    }

    private static bool IsFormulaStart(char value) => value is '=' or '+' or '-' or '@' or '\t' or '\r';

    private static void AppendLine(System.Text.StringBuilder builder, IReadOnlyList<string> fields, bool protectFormulas)
    {
        for (var i = 0; i < fields.Count; i++)
        {
            if (i > 0)
            {
                builder.Append(',');
            }

            builder.Append(Escape(fields[i], protectFormulas));
        }

        // CRLF ends every record, including the last one, as RFC 4180 specifies.
        builder.Append("\r\n");
    }
}
