using MelsaRa.Shared.UpdateManager.Library.Targets;

namespace MelsaRa.Shared.UpdateManager.Library.Packages
{
  /// <summary>
  /// Result class of an installation applicability test per package and target. An
  /// unverifiable criterion does not reject and counts as
  /// <see cref="Unknown"/>.
  /// </summary>
  public enum Applicability
  {
    /// <summary>
    /// Installable with respect to the target, every criterion verifiably passed.
    /// </summary>
    Applicable,

    /// <summary>
    /// Already installed, no Install call.
    /// </summary>
    AlreadyInstalled,

    /// <summary>
    /// Package and target verifiably do not match.
    /// </summary>
    NotApplicable,

    /// <summary>
    /// A criterion could not be verified though nothing rejected.
    /// See <see cref="ApplicabilityUnknownPolicy"/>.
    /// </summary>
    Unknown,

    /// <summary>
    /// Package not readable as CAB or MSU.
    /// </summary>
    Invalid
  }
}
