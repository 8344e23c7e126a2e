using System;
using System.IO;

namespace MelsaRa.DiskCommander.WinApp.Helpers;

/// <summary>
/// Files of cloud folders (OneDrive and the like) whose content is kept online only: reading them
/// downloads them first.
/// </summary>
internal static class CloudPlaceholderHelper
{
    /// <summary>FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS: the content is fetched when read.</summary>
    internal const FileAttributes RecallOnDataAccess = (FileAttributes)0x400000;

    /// <summary>FILE_ATTRIBUTE_RECALL_ON_OPEN: the file is fetched when opened.</summary>
    internal const FileAttributes RecallOnOpen = (FileAttributes)0x40000;

    public static bool IsContentStoredRemotely(FileAttributes attributes) =>
        (attributes & (RecallOnDataAccess | RecallOnOpen)) != 0
        || (attributes & FileAttributes.Offline) != 0;

    /// <summary>The same test for a file on disk; false when it cannot be read.</summary>
    public static bool IsContentStoredRemotely(string path)
    {
        try
        {
            return IsContentStoredRemotely(File.GetAttributes(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }
}
