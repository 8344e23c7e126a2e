namespace MelsaRa.DeskInfo.Lib.Engine;

/// <summary>
/// A node of the report tree ("Components", "Components.Display"): its sections and child nodes.
/// Built once by <see cref="SystemReportCatalog"/> with the fluent methods below.
/// </summary>
public sealed class SystemReportNode
{
    private readonly List<SystemReportNode> _children = [];
    private readonly List<SystemReportSectionInfo> _sections = [];

    internal SystemReportNode(string id)
    {
        Id = id ?? throw new ArgumentNullException(nameof(id));
    }

    public string Id { get; }

    /// <summary>The depth in the tree: 0 for a top-level node.</summary>
    public int Level => Parent is null ? 0 : Parent.Level + 1;

    public SystemReportNode? Parent { get; private set; }

    public IReadOnlyList<SystemReportNode> Children => _children;

    public IReadOnlyList<SystemReportSectionInfo> Sections => _sections;

    /// <summary>Adds <paramref name="child"/> under this node and returns this node.</summary>
    internal SystemReportNode AddChild(SystemReportNode child)
    {
        ArgumentNullException.ThrowIfNull(child);
        if (child.Parent is not null)
            throw new InvalidOperationException($"Node {child.Id} already has a parent.");
        child.Parent = this;
        _children.Add(child);
        return this;
    }

    /// <summary>Adds a section read by <paramref name="reader"/> and returns this node.</summary>
    internal SystemReportNode AddSection(string id, SystemReportCost cost, SystemReportReader reader)
    {
        _sections.Add(new SystemReportSectionInfo(id, cost, reader));
        return this;
    }

    /// <summary>The node's own content: a single section carrying the node's id.</summary>
    internal SystemReportNode WithContent(SystemReportCost cost, SystemReportReader reader)
        => AddSection(Id, cost, reader);

    /// <summary>This node, then its descendants depth first, in document order.</summary>
    public IEnumerable<SystemReportNode> DescendantsAndSelf()
    {
        yield return this;
        foreach (SystemReportNode child in _children)
        {
            foreach (SystemReportNode node in child.DescendantsAndSelf())
                yield return node;
        }
    }

    public override string ToString() => Id;
}
