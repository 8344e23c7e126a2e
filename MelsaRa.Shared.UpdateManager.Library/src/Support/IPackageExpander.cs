using MelsaRa.Shared.UpdateManager.Library.Support;

using System.Collections.Generic;
using System.Threading;

namespace MelsaRa.Shared.UpdateManager.Library.Support
{
  /// <summary>
  /// Reads the file list of an update file and extracts single files from it.
  /// </summary>
  internal interface IPackageExpander
  {
    /// <summary>
    /// Enumerates the files of a cabinet file.
    /// </summary>
    IReadOnlyList<string> List(string msuPath, CancellationToken cancellationToken);

    /// <summary>
    /// Extracts exactly one file of a cabinet file into a directory; returns
    /// the full path of the extracted file.
    /// </summary>
    string ExtractFile(string msuPath, string fileName, string destinationDirectory, CancellationToken cancellationToken);
  }
}
