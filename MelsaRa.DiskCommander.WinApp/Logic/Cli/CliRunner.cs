using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.WinApp.Logic.Export;
using MelsaRa.DiskCommander.WinApp.Properties;
using MelsaRa.Shared.Lib.UI.Converter;

namespace MelsaRa.DiskCommander.WinApp.Logic.Cli
{
    /// <summary>
    /// The silent command line run (/SILENT): scans /SCAN:, prints a summary and writes the list chosen
    /// with /REPORT: as CSV to /EXPORT:. The result is the process exit code.
    /// </summary>
    public static class CliRunner
    {
        /// <summary>Rows of a report when /TOP: is not given.</summary>
        internal const int DefaultTopCount = 100;

        /// <summary>
        /// Ctrl+C handling below uses Console in both overloads. Only the output and error writers
        /// are passed in.
        /// </summary>
        public static CliExitCode Run(AppStartUI.Parameters param, bool argumentsValid)
            => Run(param, argumentsValid, Console.Out, Console.Error);

        internal static CliExitCode Run(AppStartUI.Parameters param, bool argumentsValid, TextWriter output, TextWriter error)
        {
            // Checked in this order: arguments, scan path, folder existence. Each failure returns
            // before any scanning.
            if (!argumentsValid)
            {
                error.WriteLine(Resources.Cli_Error_InvalidArguments);
                error.WriteLine(Resources.Cli_Usage);
                return CliExitCode.InvalidArguments;
            }
            if (string.IsNullOrEmpty(param.ScanPath))
            {
                error.WriteLine(Resources.Cli_Error_NoScanPath);
                error.WriteLine(Resources.Cli_Usage);
                return CliExitCode.InvalidArguments;
            }
            // Variables such as %USERPROFILE% are expanded first. The expanded path is the one
            // tested, scanned and shown in messages.
            string path = Environment.ExpandEnvironmentVariables(param.ScanPath);
            if (!Directory.Exists(path))
            {
                error.WriteLine(string.Format(Resources.Cli_Error_PathNotFound, path));
                return CliExitCode.PathNotFound;
            }

            // A zero or negative /TOP: falls back to 100.
            int top = param.TopCount > 0 ? param.TopCount : DefaultTopCount;
            using var cancel = new CancellationTokenSource();
            // Setting e.Cancel keeps the process alive after Ctrl+C, so the scan unwinds and the
            // run returns Cancelled instead of being terminated.
            ConsoleCancelEventHandler onCancel = (_, e) => { e.Cancel = true; cancel.Cancel(); };
            Console.CancelKeyPress += onCancel;
            CliScanResult result;
            try
            {
                output.WriteLine(string.Format(Resources.Cli_Scanning, path));
                result = CliScanner.Scan(path, top, cancel.Token);
            }
            catch (OperationCanceledException)
            {
                error.WriteLine(Resources.Cli_Cancelled);
                return CliExitCode.Cancelled;
            }
            catch (Exception ex)
            {
                error.WriteLine(string.Format(Resources.Cli_Error_ScanFailed, ex.Message));
                return CliExitCode.ScanFailed;
            }
            finally
            {
                // Unhooked before the summary and export, so a Ctrl+C during export ends the
                // process the default way.
                Console.CancelKeyPress -= onCancel;
            }

            // The summary is printed even when the export fails afterwards.
            WriteSummary(result, output);

            if (!string.IsNullOrEmpty(param.ExportPath))
            {
                // Only the four filtered exception kinds become ExportFailed. Any other exception
                // propagates out of Run.
                try
                {
                    Export(result, param.ReportKind, param.ExportPath);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
                {
                    error.WriteLine(string.Format(Resources.Cli_Error_ExportFailed, param.ExportPath, ex.Message));
                    return CliExitCode.ExportFailed;
                }
                output.WriteLine(string.Format(Resources.Cli_Exported, param.ExportPath));
            }
            return CliExitCode.Success;
        }

        private static void WriteSummary(CliScanResult result, TextWriter output)
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            // Only the fallback engine is announced. An MFT scan adds no line.
            if (!result.UsedMftFastScan)
                output.WriteLine(Resources.Cli_Engine_Classic);
            output.WriteLine(string.Format(culture, Resources.Cli_Summary_Files, result.FileCount, result.DirectoryCount));
            output.WriteLine(string.Format(culture, Resources.Cli_Summary_Size,
                Converter.ConvertBytes(result.TotalSize, 2, true), Converter.ConvertBytes(result.TotalSizeOnDisk, 2, true)));
            if (result.InaccessibleDirectories > 0)
                output.WriteLine(string.Format(culture, Resources.Cli_Summary_Inaccessible, result.InaccessibleDirectories));
            output.WriteLine(string.Format(culture, Resources.Cli_Summary_Elapsed, result.Elapsed.TotalSeconds));
        }

        /// <summary>Writes the chosen list as CSV: a header row, then one row per entry, largest first.</summary>
        internal static void Export(CliScanResult result, CliReportKind kind, string exportPath)
        {
            using var writer = new CsvWriter(exportPath);
            // Any kind other than Folders and Types writes the largest files.
            switch (kind)
            {
                case CliReportKind.Folders:
                    writer.WriteRow(new[] { "Path", "Size", "SizeOnDisk" });
                    foreach (CliEntry folder in result.LargestFolders)
                        writer.WriteValueRow(new object?[] { folder.Path, folder.Size, folder.SizeOnDisk });
                    break;
                case CliReportKind.Types:
                    writer.WriteRow(new[] { "Extension", "Count", "Size", "SizeOnDisk" });
                    foreach (CliTypeEntry type in result.FileTypes)
                        writer.WriteValueRow(new object?[] { type.Extension, type.Count, type.Size, type.SizeOnDisk });
                    break;
                default:
                    writer.WriteRow(new[] { "Path", "Size", "SizeOnDisk", "LastWriteTime" });
                    foreach (CliEntry file in result.LargestFiles)
                        writer.WriteValueRow(new object?[] { file.Path, file.Size, file.SizeOnDisk, file.LastWriteTime });
                    break;
            }
        }
    }
}
