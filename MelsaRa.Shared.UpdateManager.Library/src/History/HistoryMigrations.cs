using System.Text.Json;

namespace MelsaRa.Shared.UpdateManager.Library.History;

/// <summary>
/// The schema evolution of the persisted history file: which schema each
/// version established and how an older file is brought up to the current
/// one. Version 1 is the original format — entries as a bare JSON array;
/// every newer file declares its version in an object envelope. New schemas
/// are added here, so old files keep loading.
/// </summary>
internal static class HistoryMigrations
{
    /// <summary>The newest schema version this build reads and writes.</summary>
    internal const int CurrentSchemaVersion = 1;

    /// <summary>The oldest schema version this build still understands.</summary>
    internal const int MinimumSchemaVersion = 1;

    /// <summary>The JSON envelope property carrying the schema version.</summary>
    internal const string SchemaVersionProperty = "schemaVersion";

    /// <summary>
    /// The schema version a parsed history file declares: the envelope's
    /// property, or <see langword="null"/> for the version-1 legacy format
    /// (a bare array has none). <paramref name="document"/> must be non-null.
    /// </summary>
    internal static int? GetSchemaVersion(JsonDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        // Only an object root can carry the envelope property; a bare array or any other root kind
        // falls through to null. A number outside the int range, or one with a fraction, also
        // yields null instead of throwing.
        if (document.RootElement.ValueKind == JsonValueKind.Object
            && document.RootElement.TryGetProperty(
                SchemaVersionProperty, out JsonElement value)
            && value.ValueKind == JsonValueKind.Number
            && value.TryGetInt32(out int schemaVersion))
        {
            return schemaVersion;
        }

        // Null covers the legacy bare-array format and any envelope without a usable integer
        // version alike.
        return null;
    }

    /// <summary>Whether history files of the given schema version are read.</summary>
    internal static bool CanRead(int schemaVersion)
        => schemaVersion >= MinimumSchemaVersion
            && schemaVersion <= CurrentSchemaVersion;

    /// <summary>
    /// Whether the schema version belongs to a NEWER build than this one.
    /// </summary>
    internal static bool IsNewer(int schemaVersion)
        => schemaVersion > CurrentSchemaVersion;

    /// <summary>
    /// Returns <paramref name="document"/> transformed to the newest schema by
    /// every migration from its own version upwards, in order — a no-op for a
    /// file that already declares the current schema. A missing or no longer
    /// supported version ends in <see cref="ArgumentException"/>.
    /// <paramref name="document"/> must be non-null.
    /// </summary>
    internal static JsonDocument Upgrade(JsonDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        int? version = GetSchemaVersion(document);
        // A null version is rejected here even though the legacy array is version 1, so a
        // bare-array file ends in the exception below.
        if (version is null || !CanRead(version.Value))
        {
            throw new ArgumentException(
                "The history file has no schema version that can be read.",
                nameof(document));
        }

        // No migration steps exist while the minimum and current versions are both 1, so every
        // readable document is returned as the same instance.
        return document;
    }
}
