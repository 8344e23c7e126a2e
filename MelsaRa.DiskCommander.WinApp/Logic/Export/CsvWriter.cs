using Logging = MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.DiskCommander.WinApp.Properties;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.DiskCommander.WinApp.Logic.Export;

/// <summary>
/// Minimaler, abhängigkeitsfreier CSV-Writer nach RFC 4180 (Feldtrennung in Anführungszeichen,
/// verdoppelte Anführungszeichen innerhalb von Feldern).
/// </summary>
/// <remarks>
/// Trennzeichen: das Locale-Listentrennzeichen (de-DE → ";", damit Excel die Datei ohne Importdialog
/// direkt in Spalten aufteilt), BOM-versehenes UTF-8 (Umlaute in Ausgabe-Pfaden!).
/// </remarks>
public sealed class CsvWriter : IDisposable
{
    private readonly StreamWriter Writer;
    private readonly string Separator;
    private readonly CultureInfo Culture;

    /// <summary>
    /// Legt die Zieldatei an (überschreibt sie) und bestimmt das Trennzeichen aus der Kultur.
    /// </summary>
    public CsvWriter(string filePath, CultureInfo? culture = null)
    {
        Culture = culture ?? CultureInfo.CurrentCulture;
        Separator = GetSeparator(Culture);
        // Overwrites any existing file; the BOM lets spreadsheet software detect UTF-8 for
        // non-ASCII text.
        Writer = new StreamWriter(filePath, append: false, encoding: new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
    }

    /// <summary>
    /// Locale-Listentrennzeichen; bei leerem Wert oder einem Anführungszeichen wird "," verwendet.
    /// </summary>
    public static string GetSeparator(CultureInfo culture)
    {
        string separator = culture.TextInfo.ListSeparator;
        // A quote as separator would clash with field quoting, so it falls back to ",".
        return string.IsNullOrEmpty(separator) || separator == "\"" ? "," : separator;
    }

    #region Zeilenschreiben

    /// <summary>
    /// Schreibt eine Zeile mit Stringfeldern (auch die Kopfzeile), RFC-4180-Quotierung wo nötig.
    /// </summary>
    public void WriteRow(IEnumerable<string?> fields)
    {
        var quoted = new List<string>();
        foreach (string? field in fields)
        {
            // Quoting uses the active separator, so a field containing ";" is quoted under de-DE
            // but not under en-US.
            quoted.Add(Quote(field, Separator));
        }
        // WriteLine uses the platform newline (CRLF on Windows), matching RFC 4180.
        Writer.WriteLine(string.Join(Separator, quoted));
    }

    /// <summary>
    /// Schreibt eine Datenzeile, indem jeder Wert über <see cref="FormatValue"/> in sein
    /// kulturrichtiges Anzeigeformat überführt wird.
    /// </summary>
    public void WriteValueRow(IEnumerable<object?> values)
    {
        var fields = new List<string>();
        foreach (object? value in values)
        {
            fields.Add(FormatValue(value, Culture));
        }
        WriteRow(fields);
    }
    #endregion

    #region Formatierung
    /// <summary>
    /// Zerlegt einen Objektwert in sein kulturrichtiges Anzeigeformat: Zahlen ohne Gruppierung,
    /// <c>DateTime</c> im Kurzformat, <c>bool</c> als Ja/Nein.
    /// </summary>
    public static string FormatValue(object? value, CultureInfo culture)
    {
        // Arm order matters: bool, DateTime and the numeric types must precede IFormattable, or
        // they would take its generic format.
        return value switch
        {
            null => string.Empty,
            string s
                => s,
            bool b
                => b
                    ? Resources.CsvExport_Yes
                    : Resources.CsvExport_No,
            DateTime d
                => d == default
                    ? string.Empty
                    : d.ToString("g", culture),
            long l
                => l.ToString("0",       culture),
            int i
                => i.ToString("0",       culture),
            double d
                => d.ToString("0.##",    culture),
            decimal d
                => d.ToString("0.##",    culture),
            IFormattable format
                => format.ToString(null, culture),
            _
                => value.ToString()
                   ?? string.Empty
        };
    }

    /// <summary>Quotiert ein Feld bei Bedarf (Trennzeichen, Anführungszeichen, Zeilenumbruch).</summary>
    public static string Quote(string? field, string separator)
    {
        if (string.IsNullOrEmpty(field))
        {
            // Null and empty both become an empty unquoted field, so they are indistinguishable in
            // the output.
            return string.Empty;
        }
        if (field.Contains(separator, StringComparison.Ordinal) ||
            field.Contains('"')
            || field.Contains('\n')
            || field.Contains('\r'))
        {
            // Embedded quotes are doubled and the field wrapped, e.g. a"b → "a""b".
            return "\"" + field.Replace("\"", "\"\"") + "\"";
        }
        return field;
    }
    #endregion

    public void Dispose()
    {
        // Disposing flushes the writer; without it buffered rows are lost.
        Writer.Dispose();
    }
}
