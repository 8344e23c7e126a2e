using Microsoft.Win32;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.Shared.Lib.Base.FileEx;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Xml.Serialization;

namespace MelsaRa.DiskCommander.LibEngine.Engine
{
    /// <summary>
    /// The serializer stores only IsExcluded; the folder list is rebuilt from the registry by the
    /// constructor each time an instance is created, including on deserialization.
    /// </summary>
    [Serializable]
    public class CloudFolders
    {
        private const string HKLM_SyncRootManagerKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\SyncRootManager";
        private const string HKCU_OneDriveKey = @"Software\Microsoft\OneDrive\Accounts";

        public bool IsExcluded { get; set; }
        [XmlIgnore]
        public bool HasCloudFolders => CloudFolderList.Count > 0;

        [XmlIgnore]
        private readonly FolderCollection CloudFolderList = new FolderCollection();

        /// <summary>
        /// Checks if this instance is excluded and the object specified by path is a cloud object. If this instance
        /// isn't excluded it always returns false.
        /// </summary>
        /// <param name="path">Path to check.</param>
        /// <param name="isFolder">Set to true if the path should be treated as folder. False to treat it like a file.</param>
        /// <returns>True if this instance of CloudFolders is excluded and path is a cloud object.</returns>
        public bool IsCloudObjectExcluded(string path, bool isFolder)
        {
            // The exclusion flag is checked first, so the pattern list is never scanned while
            // exclusion is off.
            return IsExcluded && IsCloudObject(path, isFolder);
        }

        /// <summary>
        /// Checks if path is a cloud object.
        /// </summary>
        /// <param name="path">Path to check.</param>
        /// <param name="isFolder">Set to true if the path should be treated as folder. False to treat it like a file.</param>
        /// <returns>True if path lies within one of the cloud folders.</returns>
        public bool IsCloudObject(string path, bool isFolder)
        {
            if (isFolder)
            {
                // A folder gets a trailing separator so it matches the stored "root\*" patterns;
                // without it the root folder itself, e.g. "D:\Cloud", would not match
                // "D:\Cloud\*".
                var folderPath = FileOps.AddMissingDirectorySeparator(path);
                return folderPath != null && CloudFolderList.Exists(folderPath);
            }

            // Files are matched as given, so only paths below a cloud root match, never the root
            // itself.
            return CloudFolderList.Exists(path);
        }

        /// <summary>
        /// Create a new instance of CloudFolders.
        /// </summary>
        public CloudFolders()
        {
            InitCloudFolders();
        }

        /// <summary>
        /// Initializes the list of cloud folders.
        /// </summary>
        private void InitCloudFolders()
        {
            // Clearing first keeps the list free of duplicates if initialisation runs again on the
            // same instance.
            CloudFolderList.Clear();

            // OneDrive
            {
                var oneDriveFolders = GetOneDriveFolders();
                CloudFolderList.AddRange(oneDriveFolders);
            }

            // Sync roots
            {
                // OneDrive entries go first; sync roots are added only when no identical pattern
                // exists, ignoring case, so a OneDrive folder that is also a sync root appears
                // once.
                var syncRootFolders = GetSyncRoots();
                foreach (var path in syncRootFolders)
                {
                    if (!CloudFolderList.Contains(path, StringComparer.OrdinalIgnoreCase))
                    {
                        CloudFolderList.Add(path);
                    }
                }
            }
        }

        /// <summary>
        /// Collects every SyncRootManager <c>UserSyncRoots</c> root path of the current user.
        /// Each cloud client is a subkey under
        /// <c>HKLM\...\SyncRootManager</c> with a <c>UserSyncRoots</c> key holding one value per user.
        /// </summary>
        /// <returns>Every readable user sync-root path, in registry order. Empty when SyncRootManager is
        /// absent or the hive is unreadable.</returns>
        public static IReadOnlyList<string> SyncRootPaths()
        {
            var cloudPaths = new List<string>();
            try
            {
                // The per-user value under UserSyncRoots is named by the current user's SID
                // string, so without a SID no value can be looked up.
                var userId = WindowsIdentity.GetCurrent().User?.Value;
                using (var syncRootManagerKey = Registry.LocalMachine.OpenSubKey(HKLM_SyncRootManagerKey, false))
                {
                    if (userId is null || syncRootManagerKey is null)
                    {
                        return cloudPaths;
                    }

                    // Each subkey is one cloud client; clients without a UserSyncRoots key or
                    // without a value for this user are skipped.
                    foreach (var subKeyName in syncRootManagerKey.GetSubKeyNames())
                    {
                        using var userSyncRootsKey = syncRootManagerKey.OpenSubKey($@"{subKeyName}\UserSyncRoots", false);
                        // Only non-empty string values count; other value kinds and empty strings
                        // are ignored.
                        if (userSyncRootsKey?.GetValue(userId) is string path && path.Length > 0)
                        {
                            cloudPaths.Add(path);
                        }
                    }
                }
            }
            catch
            {
                // Registry keys don't exist or aren't accessible — nothing to exclude.
            }

            return cloudPaths;
        }

        /// <summary>
        /// Get all providers folders that are sync'ed with cloud. Contains all providers.
        /// </summary>
        /// <returns>List of cloud folders.</returns>
        private static FolderCollection GetSyncRoots()
        {
            var list = new FolderCollection();

            var cloudPaths = SyncRootPaths();
            foreach (var path in cloudPaths)
            {
                // Each root becomes "root\*" so the wildcard matcher treats every object below it
                // as a match.
                list.Add(GetPathWithWildcard(path));
            }

            return list;
        }

        /// <summary>
        /// Get all OneDrive relevant folders that are sync'ed with OneDrive.
        /// </summary>
        /// <returns>List of cloud folders.</returns>
        private static FolderCollection GetOneDriveFolders()
        {
            var list = new FolderCollection();
            try
            {
                RegistryKey rk = Registry.CurrentUser.OpenSubKey(HKCU_OneDriveKey);
                if (rk is not null)
                {
                    var accounts = rk.GetSubKeyNames();
                    foreach (var account in accounts)
                    {
                        // The same variable is reused for each account key; only the key from this
                        // call is looked up below.
                        rk = Registry.CurrentUser.OpenSubKey(HKCU_OneDriveKey + "\\" + account);
                        if (rk is not null)
                        {
                            // UserFolder is the account's root folder; an account without it may
                            // still list tenant folders below.
                            var oneDriveRootFolderName = rk.GetValue("UserFolder");
                            if (oneDriveRootFolderName is not null)
                            {
                                var updatedPath = GetPathWithWildcard((string)oneDriveRootFolderName);
                                list.Add(updatedPath);
                            }

                            using (RegistryKey tenantsKey = rk.OpenSubKey("Tenants"))
                            {
                                // A missing Tenants key yields an empty name list, so the loop
                                // simply does not run.
                                foreach (string tenant in tenantsKey?.GetSubKeyNames() ?? [])
                                {
                                    using (RegistryKey tenantKey = tenantsKey.OpenSubKey(tenant))
                                    {
                                        // Under each tenant key the value names, not the values,
                                        // hold the folder paths.
                                        foreach (string tentantValue in tenantKey?.GetValueNames() ?? [])
                                        {
                                            // Make sure the string conatins a full path, we don't want to add just names.
                                            if (System.IO.Path.IsPathFullyQualified(tentantValue))
                                            {
                                                var updatedPath = GetPathWithWildcard(tentantValue);
                                                list.Add(updatedPath);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                // Registry keys don't exist or aren't accessible
            }

            return list;
        }

        private static string GetPathWithWildcard(string path)
        {
            // With "D:\Cloud" this gives "D:\Cloud\*".
            return System.IO.Path.Combine(path, "*");
        }

    }
}
