namespace MelsaRa.Shared.UpdateManager.Library.Export
{
  /// <summary>
  /// Serialization format of an export file.
  /// </summary>
  public enum ExportFormat
  {
    /// <summary>Comma separated values.</summary>
    Csv = 0,

    /// <summary>JSON.</summary>
    Json = 1
  }
}
