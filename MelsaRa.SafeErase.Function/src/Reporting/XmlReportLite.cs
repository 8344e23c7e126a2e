using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using MelsaRa.SafeErase.Function.Configuration;

namespace MelsaRa.SafeErase.Function.Reporting.Xml
{
	/// <summary>How a run ended, as its report records it.</summary>
	public enum XmlReportStatus
	{
		Success,
		WithWarning,
		Failed,
		Aborted,
	}

	/// <summary>The head of a saved report: when, what and how it ended, without its entries.</summary>
	public sealed class XmlReportLite
	{
		internal const string RootName = "SafeEraseReport";

		public string FileName { get; private init; } = string.Empty;

		public DateTime CreationDate { get; private init; }

		/// <summary>True for a run that only listed what it would erase.</summary>
		public bool IsAnalyse { get; private init; }

		public XmlReportStatus ReportStatus { get; private init; }

		public string Method { get; private init; } = string.Empty;

		/// <summary>The names of the run's tasks.</summary>
		public List<string> XmlReportTasks { get; private init; } = new List<string>();

		/// <summary>Reads the head of a report; null when the file is no SafeErase report.</summary>
		public static XmlReportLite? Load(string fileName)
		{
			try
			{
				using var reader = XmlReader.Create(fileName, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit });
				XElement root = XElement.Load(reader);
				if (root.Name != RootName)
				{
					return null;
				}

				return new XmlReportLite
				{
					FileName = fileName,
					CreationDate = DateTime.Parse((string?)root.Attribute("Created") ?? string.Empty, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
					IsAnalyse = (bool?)root.Attribute("Analyse") ?? false,
					ReportStatus = Enum.TryParse((string?)root.Attribute("Status"), out XmlReportStatus status) ? status : XmlReportStatus.Aborted,
					Method = (string?)root.Attribute("Method") ?? string.Empty,
					XmlReportTasks = root.Element("Tasks")?.Elements("Task").Select(task => task.Value).ToList() ?? new List<string>(),
				};
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or XmlException or FormatException)
			{
				return null;
			}
		}

		/// <summary>Every readable report in <see cref="SharedGlobals.ReportFolder"/>.</summary>
		public static IEnumerable<XmlReportLite> GetAllReports()
		{
			string folder = SharedGlobals.ReportFolder;
			if (!Directory.Exists(folder))
			{
				return [];
			}

			return Directory.EnumerateFiles(folder, "*.xml").Select(Load).OfType<XmlReportLite>().ToList();
		}
	}
}
