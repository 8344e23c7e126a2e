namespace MelsaRa.Shared.UpdateManager.Library.Targets
{
  /// <summary>
  /// How an OS version was determined.
  /// </summary>
  public enum OsVersionSource
  {
    /// <summary>
    /// Running system.
    /// </summary>
    LiveSystem,

    /// <summary>
    /// ImageInfo of the selected image.
    /// </summary>
    ImageInfo,

    /// <summary>
    /// FileVersion of the kernel image <c>ntoskrnl.exe</c>.
    /// </summary>
    KernelFileVersion,

    /// <summary>
    /// Cumulative update package.
    /// </summary>
    CumulativeUpdatePackage,

    /// <summary>
    /// No source delivered a usable value.
    /// </summary>
    Unknown
  }
}
