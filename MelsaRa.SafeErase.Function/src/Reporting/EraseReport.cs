using System.Globalization;
using System.Xml.Linq;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Reporting.Xml;
using EngineProgress = MelsaRa.SafeErase.Function.Orchestration.Controller.EngineProgressEventArgs.EngineProgress;

namespace MelsaRa.SafeErase.Function.Reporting
{
	/// <summary>What one run did, item by item; saved as an XML report.</summary>
	public sealed class EraseReport
	{
		private readonly object _lock = new object();
		private readonly List<EngineProgress> _entries = new List<EngineProgress>();

		public EraseReport(string method, bool isAnalyse, IEnumerable<string> tasks)
		{
			Method = method;
			IsAnalyse = isAnalyse;
			Tasks = tasks.ToList();
		}

		public DateTime Start { get; } = DateTime.Now;

		public DateTime? End { get; set; }

		public string Method { get; }

		public bool IsAnalyse { get; }

		public IReadOnlyList<string> Tasks { get; }

		public XmlReportStatus Status { get; set; } = XmlReportStatus.Aborted;

		public int ErrorCount { get; private set; }

		public int WarningCount { get; private set; }

		/// <summary>The messages with a protocol text or a failure, in order (copies).</summary>
		public IReadOnlyList<EngineProgress> Entries
		{
			get
			{
				lock (_lock)
				{
					return _entries.ToArray();
				}
			}
		}

		/// <summary>Keeps a message when it has something for the protocol.</summary>
		public void Add(EngineProgress progress)
		{
			if (progress.Result && String.IsNullOrEmpty(progress.DataGridLogMessage))
			{
				return;
			}

			lock (_lock)
			{
				_entries.Add(progress.Clone());
				if (!progress.Result)
				{
					ErrorCount++;
				}
				else if (progress.IsWarning)
				{
					WarningCount++;
				}
			}
		}

		/// <summary>
		/// Saves the report as XML: to <paramref name="path"/> when it names an .xml file, into it
		/// when it names a folder, else into <see cref="SharedGlobals.ReportFolder"/>. Returns the file.
		/// </summary>
		public string Save(string? path)
		{
			string file = !String.IsNullOrEmpty(path) && Path.GetExtension(path).Equals(".xml", StringComparison.OrdinalIgnoreCase)
				? path
				: Path.Combine(String.IsNullOrEmpty(path) ? SharedGlobals.ReportFolder : path,
					$"SafeErase_{Start.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture)}.xml");
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);

			var root = new XElement(XmlReportLite.RootName,
				new XAttribute("Created", Start.ToString("o", CultureInfo.InvariantCulture)),
				new XAttribute("Ended", (End ?? DateTime.Now).ToString("o", CultureInfo.InvariantCulture)),
				new XAttribute("Analyse", IsAnalyse),
				new XAttribute("Status", Status),
				new XAttribute("Method", Method),
				new XAttribute("Errors", ErrorCount),
				new XAttribute("Warnings", WarningCount),
				new XElement("Tasks", Tasks.Select(task => new XElement("Task", task))),
				new XElement("Entries", Entries.Select(entry => new XElement("Entry",
					new XAttribute("Result", entry.Result),
					new XAttribute("Warning", entry.IsWarning),
					new XAttribute("Task", entry.CurrentTaskName ?? string.Empty),
					new XAttribute("Object", entry.CurrentObject ?? string.Empty),
					new XAttribute("Outcome", entry.Outcome?.ToString() ?? string.Empty),
					new XAttribute("ErrorCode", entry.ErrorCode),
					entry.DataGridLogMessage ?? string.Empty))));
			new XDocument(root).Save(file);
			return file;
		}

		/// <summary>The protocol as plain text, one line per entry.</summary>
		public IEnumerable<string> ToLines() =>
			Entries.Select(entry => $"{(entry.Result ? entry.IsWarning ? "WARN " : "OK   " : "ERROR")} {entry.CurrentTaskName}: {entry.DataGridLogMessage}"
				+ (entry.ErrorCode != 0 ? $" (0x{entry.ErrorCode:X})" : string.Empty));
	}

	/// <summary>What a disk erase did to one disk or partition: one entry of the erasure record.</summary>
	public sealed record ErasureRecordEntry(string Target, string DiskName, string SerialNumber, string Bus, long Size, string Method, int Passes,
		DateTime Start, DateTime End, bool Success, uint ErrorCode, string? AssetTag, string? Disposition, bool Formatted)
	{
		/// <summary>Writes the entries of a run as the erasure record (XML) and returns the file.</summary>
		public static string Save(IEnumerable<ErasureRecordEntry> entries, string folder, DateTime runStart)
		{
			Directory.CreateDirectory(folder);
			string file = Path.Combine(folder, $"ErasureRecord_{runStart.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture)}.xml");
			new XDocument(new XElement("ErasureRecord",
				new XAttribute("Computer", Environment.MachineName),
				entries.Select(entry => new XElement("Disk",
					new XAttribute("Target", entry.Target),
					new XAttribute("Name", entry.DiskName),
					new XAttribute("SerialNumber", entry.SerialNumber),
					new XAttribute("Bus", entry.Bus),
					new XAttribute("Size", entry.Size),
					new XAttribute("Method", entry.Method),
					new XAttribute("Passes", entry.Passes),
					new XAttribute("Start", entry.Start.ToString("o", CultureInfo.InvariantCulture)),
					new XAttribute("End", entry.End.ToString("o", CultureInfo.InvariantCulture)),
					new XAttribute("Success", entry.Success),
					new XAttribute("ErrorCode", entry.ErrorCode),
					new XAttribute("AssetTag", entry.AssetTag ?? string.Empty),
					new XAttribute("Disposition", entry.Disposition ?? string.Empty),
					new XAttribute("Formatted", entry.Formatted))))).Save(file);
			return file;
		}
	}
}
