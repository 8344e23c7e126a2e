using System;
using System.Collections.Generic;

namespace MelsaRa.ValnoLio.Offline
{
    /// <summary>
    /// The registry surface the hive writers use, independent of how the hive is opened.
    /// </summary>
    public interface IHiveFileEditor : IDisposable
    {
        /// <summary>Raw data and type of a value, null when the value or its key is absent.</summary>
        (uint Type, byte[] Data)? GetValue(string keyPath, string name);

        /// <summary>
        /// A key that is absent throws in LoadedHive rather than being created.
        /// </summary>
        void SetValue(string keyPath, string name, uint type, byte[] data);

        /// <summary>
        /// In LoadedHive, deleting a missing value throws, unlike DeleteKey.
        /// </summary>
        void DeleteValue(string keyPath, string name);

        /// <summary>
        /// Writes the changes back to the hive file. Mandatory for every writer.
        /// </summary>
        void Commit();

        /// <summary>True when the key exists.</summary>
        bool KeyExists(string keyPath) => throw new NotSupportedException(GetType().Name + " does not implement KeyExists.");

        /// <summary>Creates a key and any missing parents.</summary>
        void CreateKey(string keyPath) => throw new NotSupportedException(GetType().Name + " does not implement CreateKey.");

        /// <summary>Deletes a key; a missing key is no error.</summary>
        void DeleteKey(string keyPath) => throw new NotSupportedException(GetType().Name + " does not implement DeleteKey.");

        /// <summary>Removes a key with every value AND subkey beneath it.</summary>
        void DeleteKeyTree(string keyPath) => throw new NotSupportedException(GetType().Name + " does not implement DeleteKeyTree.");

        /// <summary>Subkey names; missing key = empty.</summary>
        IReadOnlyList<string> SubKeyNames(string keyPath) => throw new NotSupportedException(GetType().Name + " does not implement SubKeyNames.");
    }
}
