namespace MelsaRa.DeskInfo.Lib.Engine;

/// <summary>
/// One section of a report node: its id (unique in the report), how costly it is to read, and
/// the reader that fills it.
/// </summary>
public sealed class SystemReportSectionInfo
{
    internal SystemReportSectionInfo(string id, SystemReportCost cost, SystemReportReader reader)
    {
        Id = id ?? throw new ArgumentNullException(nameof(id));
        Cost = cost;
        Reader = reader ?? throw new ArgumentNullException(nameof(reader));
    }

    public string Id { get; }

    public SystemReportCost Cost { get; }

    internal SystemReportReader Reader { get; }

    public override string ToString() => Id;
}
