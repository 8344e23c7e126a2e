using MelsaRa.Shared.UpdateManager.Library;
using MelsaRa.Shared.UpdateManager.Library.Packages;

namespace MelsaRa.Shared.UpdateManager.Library.Packages
{
  /// <summary>
  /// What to do when the applicability of a package could not be verified
  /// (<see cref="Applicability.Unknown"/>). Default is <see cref="Ask"/>.
  /// </summary>
  public enum ApplicabilityUnknownPolicy
  {
    /// <summary>
    /// Default: the tool or frontend asks for each occurrence.
    /// </summary>
    Ask = 0,

    /// <summary>
    /// The package is installed anyway; DISM decides.
    /// </summary>
    Install = 1,

    /// <summary>
    /// The package becomes a result item with <see cref="MelsaRa.Shared.UpdateManager.Library.Results.ItemOutcome.Skipped"/>.
    /// </summary>
    Skip = 2,

    /// <summary>
    /// The name of <see cref="Ask"/> that the package batches use.
    /// </summary>
    Prompt = Ask
  }
}
