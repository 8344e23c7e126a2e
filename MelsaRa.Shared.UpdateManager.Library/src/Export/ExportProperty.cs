/*
 * Immutable export record for a named property whose value and path may be null.
 */
using MelsaRa.Shared.UpdateManager.Library.Packages;

namespace MelsaRa.Shared.UpdateManager.Library.Export;

internal sealed record ExportProperty
{
    public string Name { get; init; } = string.Empty;
    public string? Value { get; init; }
    public string? Path { get; init; }
}
