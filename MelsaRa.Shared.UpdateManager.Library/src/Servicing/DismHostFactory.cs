using MelsaRa.Shared.WinRE.Dism;

namespace MelsaRa.Shared.UpdateManager.Library.Servicing;

/// <summary>The live <see cref="IDismHostFactory"/>: a <see cref="DismHost"/> over dismapi.dll.</summary>
internal sealed class DismHostFactory : IDismHostFactory
{
    public IDismHost Create(DismLogLevel logLevel, string logFilePath, string scratchDirectory)
        => new DismHost(logLevel, logFilePath, scratchDirectory);
}
