namespace MelsaRa.DeskInfo.Lib.Engine;

/// <summary>
/// Represents a Windows page file.
/// </summary>
/// <param name="Path">The path of the page file.</param>
/// <param name="AllocatedBytes">The allocated size in bytes, or <c>null</c> if unknown.</param>
/// <param name="CurrentUsageBytes">The current usage in bytes, or <c>null</c> if unknown.</param>
public sealed record PageFileInfo(string Path, ulong? AllocatedBytes, ulong? CurrentUsageBytes);
