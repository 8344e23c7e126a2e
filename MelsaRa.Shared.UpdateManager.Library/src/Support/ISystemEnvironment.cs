using MelsaRa.Shared.UpdateManager.Library.Support;
using MelsaRa.Shared.UpdateManager.Library.Targets;

using System;
using System.Collections.Generic;

namespace MelsaRa.Shared.UpdateManager.Library.Support
{
  /// <summary>
  /// Live system facts.
  /// </summary>
  internal interface ISystemEnvironment
  {
    /// <summary>
    /// Administrator token active.
    /// </summary>
    bool IsElevated { get; }

    /// <summary>
    /// Live system runs in WinPE/WinRE.
    /// </summary>
    bool IsWindowsPE { get; }

    /// <summary>
    /// Directory path of the running system.
    /// </summary>
    string RunningSystemRoot { get; }

    /// <summary>
    /// Fixed volumes of the system.
    /// </summary>
    IReadOnlyList<FixedVolume> GetFixedVolumes();

    /// <summary>
    /// The VolumeId of the volume, or null.
    /// </summary>
    string? GetVolumeId(string rootPath);

    /// <summary>
    /// Live file check.
    /// </summary>
    bool FileExists(string path);

    /// <summary>
    /// Live directory check.
    /// </summary>
    bool DirectoryExists(string path);

    /// <summary>
    /// FileVersion resource of the file, or null.
    /// </summary>
    Version? GetFileVersion(string path);

    /// <summary>
    /// Version of the running system, or null if nothing readable is available.
    /// </summary>
    OsVersionInfo? GetLiveOsVersion();

    /// <summary>
    /// Whether a process with this id is still alive and started at or before
    /// <c>startedNoLaterThanUtc</c>.
    /// </summary>
    bool IsProcessAlive(int processId, DateTimeOffset startedNoLaterThanUtc);

    /// <summary>
    /// Acting operator for the history field.
    /// </summary>
    string CurrentOperator { get; }

    /// <summary>
    /// Directory of the legacy history.
    /// </summary>
    string LegacyHistoryDirectory { get; }

    /// <summary>
    /// Existence of an HKLM subkey.
    /// </summary>
    bool RegistryKeyExists(string hklmSubKey);

    /// <summary>
    /// A string value below HKLM; null when the key or value is missing.
    /// </summary>
    string? ReadRegistryString(string hklmSubKey, string valueName);

    /// <summary>
    /// A REG_DWORD value below HKLM; null when the key or value is missing.
    /// </summary>
    int? ReadRegistryDword(string hklmSubKey, string valueName);

    /// <summary>
    /// Whether a service's start type is "disabled".
    /// </summary>
    bool IsServiceDisabled(string serviceName);
  }
}
