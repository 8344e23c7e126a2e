/*
 * Writes the visible content of a WPF DataGrid to a CSV file through CsvWriter. Columns are chosen
 * and ordered once, items are gathered from the grid's current view, and each cell value is read
 * by reflection from a property path. That path comes from SortMemberPath, or else from the
 * column's binding, and some sort keys are mapped to their value property. Resolved property
 * chains are cached per row type and path. GetCellDisplayText is a second formatter that groups
 * integers and renders byte-sized columns readably, while CSV output keeps plain ungrouped
 * numbers.
 */
using Logging = MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.DiskCommander.WinApp.Properties;
using MelsaRa.DiskCommander.WinApp.ViewModels;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace MelsaRa.DiskCommander.WinApp.Logic.Export;

/// <summary>
/// CSV-Export ab einem gefüllten, sortierten WPF-<see cref="DataGrid"/> — pro Zeile alle aktuell
/// sichtbaren Spalten (Reihenfolge aus <see cref="DataGridColumn.DisplayIndex"/>), Kopfzeile aus dem
/// sichtbaren Spaltenkopf, Zellwerte per SortMemberPath- bzw. Binding-Pfad aus der Zeile.
/// </summary>
public static class DataGridCsvExporter
{
    /// <summary>
    /// Ergebnis der Export-Operation.
    /// </summary>
    public readonly record struct ExportResult(int RowCount, int ColumnCount);

    /// <summary>
    /// Key is the runtime row type plus the dotted path. A null entry marks a path that does not
    /// resolve, so failed lookups are cached as well as successful ones. Entries are never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<(Type Type, string Path), PropertyInfo[]?> PropertyPathCache = new();

    /// <summary>
    /// Sortierschlüssel, deren Anzeige-/Exportwert aus einer anderen Eigenschaft stammt.
    /// </summary>
    private static readonly Dictionary<string, string> ValuePathOfSortKey = new(StringComparer.Ordinal)
    {
        ["NameForSorting"]       = "Name",
        ["VolumeNameForSorting"] = "Name",
        ["TypeForSorting"]       = "FileTypeName",
        ["MarkedForSorting"]     = "Marked"
    };

    /// <summary>Exportiert die aktuellen Zeilen und sichtbaren Spalten eines <see cref="DataGrid"/> in CSV.</summary>
    /// <param name="grid">Das sortierte, gefüllte DataGrid.</param>
    /// <param name="filePath">Zieldatei.</param>
    public static ExportResult Export(DataGrid grid, string filePath)
    {
        // A null grid fails here, before any file is created or overwritten.
        ArgumentNullException.ThrowIfNull(grid);

        // Hidden and collapsed columns are dropped. Sorting by DisplayIndex makes the CSV follow
        // the order the user sees, not the declaration order.
        List<DataGridColumn> visibleColumns = grid.Columns
            .Where(c => c.Visibility == Visibility.Visible)
            .OrderBy(c => c.DisplayIndex)
            .ToList();

        var rows = new List<object>();
        foreach(object row in grid.Items)
        {
            // grid.Items follows the current sort and filter. The placeholder row for adding new
            // items is not data and would otherwise come out as an empty line.
            if(row != null && !ReferenceEquals(row, CollectionView.NewItemPlaceholder))
            {
                rows.Add(row);
            }
        }

        // The culture is read once, so the separator and every value format stay the same across
        // the whole file.
        CultureInfo culture = CultureInfo.CurrentCulture;
        // CsvWriter overwrites the target file. The using block disposes it even when the return
        // or an exception leaves the block.
        using(var csv = new CsvWriter(filePath, culture))
        {
            csv.WriteRow(visibleColumns.Select(GetColumnHeaderText));

            foreach(object row in rows)
            {
                csv.WriteRow(visibleColumns.Select(c => GetCellText(row, c, culture)));
            }
            // RowCount counts data rows only, without the header line.
            return new ExportResult(rows.Count, visibleColumns.Count);
        }
    }

    /// <summary>
    /// Baut einen Dateinamen-Vorschlag aus dem Seitentitel und dem heutigen Datum.
    /// </summary>
    /// <param name="pageTitle">Sichtbarer Seitentitel</param>
    /// <param name="extension">Dateiendung ohne Punkt.</param>
    public static string BuildSuggestedFileName(string pageTitle, string extension = "csv")
    {
        // Characters invalid in file names become underscores. For example, the title "Report: C"
        // yields "Report_ C", followed by a space, the date and the extension.
        string baseName = string.IsNullOrWhiteSpace(pageTitle) ? Resources.CsvExport_DefaultFileName : pageTitle.Trim();
        foreach(char c in Path.GetInvalidFileNameChars())
        {
            baseName = baseName.Replace(c, '_');
        }
        // WARUM: yyyy-MM-dd ist ISO 8601, invariant und sortierbar.
        return $"{baseName} {DateTime.Now:yyyy-MM-dd}.{extension}";
    }

    #region Kopf-/Zellentext holen

    /// <summary>
    /// Aktuell sichtbarer Kopftext — String, <see cref="TextBlock"/>-Text oder erster Text im Kopf-Control;
    /// ersatzweise der SortMemberPath.
    /// </summary>
    static internal string GetColumnHeaderText(DataGridColumn column)
    {
        // Arm order matters: TextBlock is itself a DependencyObject, so it must be matched before
        // the general DependencyObject arm. A visual header with no text found falls back to
        // SortMemberPath.
        return column.Header switch {
            string s
                => s,
            TextBlock t
                => t.Text,
            DependencyObject visualHeader
                => FindFirstTextBlockText(visualHeader) is {} text && text.Length > 0
                    ? text
                    : column.SortMemberPath ?? string.Empty,
            null
                => column.SortMemberPath ?? string.Empty,
            _
                => column.Header?.ToString() ?? string.Empty
        };
    }

    /// <summary>Erster <see cref="TextBlock"/>-Text im logischen und visuellen Baum.</summary>
    static private string? FindFirstTextBlockText(DependencyObject parent)
    {
        // The search is depth-first over the logical tree, recursing into each child before moving
        // to the next sibling. Blank or whitespace-only text does not count as a match.
        foreach(object? child in LogicalTreeHelper.GetChildren(parent))
        {
            if(child is TextBlock text && !string.IsNullOrWhiteSpace(text.Text))
            {
                return text.Text;
            }
            if(child is DependencyObject dependencyChild && FindFirstTextBlockText(dependencyChild) is {} nested)
            {
                return nested;
            }
        }

        // The visual tree is searched only when the logical tree yielded nothing. VisualTreeHelper
        // accepts only Visual or Visual3D objects, hence the type check.
        if(parent is Visual or Visual3D)
        {
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for(int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if(child is TextBlock text && !string.IsNullOrWhiteSpace(text.Text))
                {
                    return text.Text;
                }
                if(FindFirstTextBlockText(child) is {} nested)
                {
                    return nested;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Zellenwert der Zeile als CSV-Text.
    /// </summary>
    static internal string GetCellText(object row, DataGridColumn column, CultureInfo culture)
    {
        // Unlike GetCellDisplayText, numbers are written without grouping, so spreadsheets read
        // them as numbers.
        return FormatValue(GetCellValue(row, column), culture);
    }

    /// <summary>
    /// Anzeigeversion desselben Zellenwerts: Byte-Größen lesbar formatiert, andere Ganzzahlen gruppiert.
    /// </summary>
    static internal string GetCellDisplayText(object row, DataGridColumn column, CultureInfo culture)
    {
        object? value = GetCellValue(row, column);
        string path = column.SortMemberPath ?? string.Empty;
        // This is a case-insensitive substring test on the sort path. For example, "SizeOnDisk" or
        // "WastedBytes" counts as byte-sized.
        bool isByteSized = path.Contains(nameof(FileObject.Size), StringComparison.OrdinalIgnoreCase)
            || path.Contains("Bytes",       StringComparison.OrdinalIgnoreCase)
            || path.Contains("Wasted",      StringComparison.OrdinalIgnoreCase);
        // Only long and int values are treated specially. In de-DE, a non-byte value of 1234567
        // becomes "1.234.567"; every other type formats as in the CSV.
        return value switch {
            long l
                => isByteSized
                    ? DuplicatesWizardVM.FormatBytesText(l)
                    : l.ToString("N0",  culture),
            int i
                => isByteSized
                    ? DuplicatesWizardVM.FormatBytesText(i)
                    : i.ToString("N0",  culture),
            _
                => FormatValue(value, culture)
        };
    }

    static private object? GetCellValue(object row, DataGridColumn column)
    {
        // SortMemberPath wins. The binding path is used only when it is empty and the column is a
        // bound column with a Binding.
        string? path = column.SortMemberPath;
        if(string.IsNullOrEmpty(path) && column is DataGridBoundColumn bound && bound.Binding is Binding binding && binding.Path != null)
        {
            path = binding.Path.Path;
        }
        if(string.IsNullOrEmpty(path))
        {
            // With no path at all, for example a template column, the cell is empty.
            return string.Empty;
        }
        // Sortierschlüssel auf den eigentlichen Wert-Pfad übersetzen, sofern die Zeile ihn besitzt.
        if(ValuePathOfSortKey.TryGetValue(path, out string? valuePath) && CanResolve(row.GetType(), valuePath))
        {
            // If the row type lacks the mapped property, the original sort-key path is kept, so
            // "NameForSorting" is read directly when there is no "Name".
            path = valuePath;
        }
        return ResolvePath(row, path);
    }

    static private bool CanResolve(Type type, string path) => GetPropertyPath(type, path) != null;

    static private object? ResolvePath(object root, string path)
    {
        // Lookup uses the row's runtime type, so different row types in one grid each get their
        // own chain.
        PropertyInfo[]? properties = GetPropertyPath(root.GetType(), path);
        if(properties == null)
        {
            return null;
        }

        object? current = root;
        foreach(PropertyInfo p in properties)
        {
            // A null value partway along the path yields null, which formats as an empty cell.
            if(current == null || p == null)
            {
                return null;
            }
            try
            {
                current = p.GetValue(current);
            }
            catch
            {
                // A throwing getter empties only this cell; the export continues.
                return null;
            }
        }
        return current;
    }

    /// <remarks>
    /// Ergebnis je <c>(Type, Path)</c> zwischengespeichert; <see langword="null"/>, wenn der Pfad
    /// auf dem Typ nicht auflösbar ist.
    /// </remarks>
    private static PropertyInfo[]? GetPropertyPath(Type type, string path)
    {
        // A null result is cached too, so an unresolvable path is not resolved again for the same
        // type.
        return PropertyPathCache.GetOrAdd((type, path), static key =>
        {
            string[] segments = key.Path.Split('.');
            var ret = new PropertyInfo[segments.Length];
            Type? current = key.Type;
            for(int i = 0; i < segments.Length; i++)
            {
                if(current == null)
                {
                    return null;
                }
                PropertyInfo? prop = current.GetProperty(segments[i], BindingFlags.Public | BindingFlags.Instance | BindingFlags.FlattenHierarchy);
                if(prop == null)
                {
                    return null;
                }
                ret[i] = prop;
                // The next segment is looked up on the declared property type, so a property that
                // exists only on a derived runtime type does not resolve.
                current = prop.PropertyType;
            }
            return ret;
        });
    }

    /// <summary>
    /// Formatiert einen Wert wie <see cref="CsvWriter.FormatValue"/>.
    /// </summary>
    static private string FormatValue(object? value, CultureInfo culture)
    {
        // Delegates to CsvWriter so the grid export and the duplicates export format values the
        // same way.
        return CsvWriter.FormatValue(value, culture);
    }
    #endregion
}
