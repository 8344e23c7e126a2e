/*
 * Holds one report's node tree alongside its sections, which are keyed by section id. GetSection
 * finds a section through the Id of its info object.
 */
namespace MelsaRa.DeskInfo.Lib.Engine;

/// <summary>
/// A loaded system report: the tree plus every section's data. Immutable.
/// </summary>
public sealed class SystemReport
{
    /// <summary>
    /// The keys are matched against SystemReportSectionInfo.Id.
    /// </summary>
    private readonly IReadOnlyDictionary<string, SystemReportSection> _sections;

    internal SystemReport(DateTime createdUtc, string machineName,
        IReadOnlyList<SystemReportNode> nodes,
        IReadOnlyDictionary<string, SystemReportSection> sections)
    {
        CreatedUtc = createdUtc;
        MachineName = machineName;
        Nodes = nodes;
        _sections = sections;
    }

    public DateTime CreatedUtc { get; }

    public string MachineName { get; }

    public IReadOnlyList<SystemReportNode> Nodes { get; }

    public IEnumerable<SystemReportSection> Sections => _sections.Values;

    /// <summary>
    /// Returns null when no section was stored under info.Id.
    /// </summary>
    public SystemReportSection? GetSection(SystemReportSectionInfo info) =>
        _sections.TryGetValue(info.Id, out var section) ? section : null;
}
