namespace MelsaRa.DeskInfo.Lib.Engine;

/// <summary>
/// Steuert, wie der reine systembericht ausgegeben wird, ohne den ui-code an die git-sicherungs-export-optionen zu koppeln.
/// </summary>
public sealed record SystemReportExportOptions
{
    /// <summary>
    /// Consumers of these options decide the meaning of each value; null strings are allowed
    /// throughout.
    /// </summary>
    public bool MaskSensitive { get; init; }

    public string? Generator { get; init; }

    public string? Title { get; init; }

    public string? CreatedLabel { get; init; }

    public string? ComputerLabel { get; init; }
}
