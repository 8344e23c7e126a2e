/*
 * Declares one creation method that returns a DISM host set up with a given log level, log file
 * path and scratch directory.
 */
using MelsaRa.Shared.UpdateManager.Library.Servicing;
using MelsaRa.Shared.UpdateManager.Library;
using MelsaRa.Shared.UpdateManager.Library.Targets;
using MelsaRa.Shared.UpdateManager.Library.Support;
using MelsaRa.Shared.UpdateManager.Library.Packages;

using MelsaRa.Shared.WinRE.Dism;


namespace MelsaRa.Shared.UpdateManager.Library.Servicing
{
  internal interface IDismHostFactory
  {
    IDismHost Create(DismLogLevel logLevel, string logFilePath, string scratchDirectory);
  }
}
