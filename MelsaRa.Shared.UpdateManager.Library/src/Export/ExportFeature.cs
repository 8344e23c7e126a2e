/*
 * Immutable export record pairing a feature name with its package state.
 */
using MelsaRa.Shared.UpdateManager.Library.Packages;

namespace MelsaRa.Shared.UpdateManager.Library.Export;

internal sealed record ExportFeature
{
    public string Name { get; init; } = string.Empty;
    public PackageState State { get; init; }
}
