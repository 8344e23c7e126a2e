namespace MelsaRa.Shared.UpdateManager.Library.Support;

/// <summary>A fixed volume of the computer: its root (for example <c>D:\</c>) and its volume id, when known.</summary>
internal sealed record FixedVolume(string RootPath, string? VolumeId);
