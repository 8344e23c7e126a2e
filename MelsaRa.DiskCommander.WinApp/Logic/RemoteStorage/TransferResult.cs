namespace MelsaRa.DiskCommander.WinApp.Logic.RemoteStorage;

/// <summary>What a transfer between storages did: items copied, skipped and failed, and whether it was cancelled.</summary>
internal sealed record TransferResult(int Copied, int Skipped, int Failed, bool Cancelled);
