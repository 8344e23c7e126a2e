using Logging = MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.DiskCommander.WinApp.Logic.Duplicates;
using MelsaRa.DiskCommander.WinApp.Properties;
using MelsaRa.DiskCommander.WinApp.ViewModels;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MelsaRa.DiskCommander.WinApp.Logic.Export;

/// <summary>
/// CSV-Export der Duplikat-Seite aus den Live-Gruppen — eine Zeile je Datei mit Gruppennummer,
/// Dateiangaben und Behalten-/Entfernen-Status. Mit Auswahl: nur die Gruppen, die eine ausgewählte Datei enthalten.
/// </summary>
public static class DuplicatesCsvExporter
{
    /// <summary>
    /// Exportiert die Dubletten-Auswahl in CSV.
    /// </summary>
    /// <param name="groups">Ergebnis-Gruppen in Anzeigerangfolge</param>
    /// <param name="filePath">Zieldatei</param>
    /// <param name="only">Nur Gruppen mit einer dieser Dateien ausgeben; <see langword="null"/> für alle Gruppen.</param>
    /// <returns>Anzahl Datenzeilen (ohne Kopfzeile) und Spalten</returns>
    public static DataGridCsvExporter.ExportResult Export(
        IReadOnlyList<DuplicateGroupVM> groups,
        string filePath,
        ISet<FileObject>?               only = null)
    {
        string[] header =
        [
            Resources.CsvExport_Duplicates_Group,
            Resources.CsvExport_Duplicates_Place,
            Resources.NameHeader,
            Resources.OriginalPathHeader,
            Resources.SizeHeader,
            Resources.ModifiedHeader,
            Resources.FiletypeHeader,
            Resources.CsvExport_Duplicates_Keep,
            Resources.CsvExport_Duplicates_MarkedForRemoval,
            Resources.CsvExport_Duplicates_NotSuggestedBecause,
            Resources.Dup_Report_KeepReason,
        ];

        using(var csv = new CsvWriter(filePath, CultureInfo.CurrentCulture))
        {
            csv.WriteRow(header);

            int rows = 0;
            for(int g = 0; g < groups.Count; g++)
            {
                DuplicateGroupVM group = groups[g];
                // With a selection, a group is written in full if any of its files is selected,
                // not only the selected files.
                if(only != null && !group.Files.Any(file => only.Contains(file.FileObject)))
                {
                    continue;
                }
                foreach(DuplicateFileVM file in group.Files)
                {
                    FileObject fo = file.FileObject;
                    csv.WriteValueRow(
                    [
                        g + 1,
                        file.PlaceName,
                        fo.Name,
                        fo.OriginalPath,
                        fo.Size,
                        fo.ModifiedDate,
                        fo.FileTypeName,
                        file.IsKept,
                        file.IsMarkedForRemoval,
                        OwnedLocations.Label(file.OwnedLocation),
                        file.KeepReason,
                    ]);
                    rows++;
                }
            }

            // Column count comes from the header array, so header and value row must be kept in
            // the same order and length.
            return new DataGridCsvExporter.ExportResult(rows, header.Length);
        }
    }
}
