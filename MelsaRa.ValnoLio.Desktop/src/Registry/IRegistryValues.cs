namespace MelsaRa.ValnoLio.Desktop.Registry;

/// <summary>Values of the loaded SOFTWARE hive.</summary>
public interface IRegistryValues
{
    /// <summary>
    /// Both getters return null when the value is missing or of the other kind.
    /// </summary>
    string? GetString(string keyPath, string valueName);

    int? GetDword(string keyPath, string valueName);
}
