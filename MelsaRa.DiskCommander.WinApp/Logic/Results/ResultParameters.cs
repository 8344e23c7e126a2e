namespace MelsaRa.DiskCommander.WinApp.Logic.Results;

/// <summary>
/// Typed source model for a center-column result page.
/// </summary>
public sealed record ResultParameters(string Key) {
  /// <summary>
  /// Shared empty instance with an empty key, to use instead of null.
  /// </summary>
  public static readonly ResultParameters None = new(string.Empty);

  public override string ToString() => Key;
}
