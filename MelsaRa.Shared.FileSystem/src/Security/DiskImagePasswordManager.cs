using System.Collections.Generic;
using System.Security;

namespace MelsaRa.Shared.FileSystem.Security
{
    /// <summary>
    /// Volume-level password store for disk image members.
    /// </summary>
    public class DiskImagePasswordManager : IDisposable
    {
        // Volume/image-level password store.
        private static readonly object _lock = new object();
        /// <summary>
        /// A single shared instance serves the whole process, so passwords stored by one caller are
        /// visible to every other caller that asks by file name.
        /// </summary>
        private static DiskImagePasswordManager _instance;

        public static DiskImagePasswordManager Instance
        {
            get
            {
                // The lock makes sure that concurrent first calls all receive the same instance.
                lock (_lock)
                {
                    if (_instance == null)
                    {
                        _instance = new DiskImagePasswordManager();
                    }
                    return _instance;
                }
            }
        }

        private readonly Dictionary<string, SecureString> _passwords;
        private bool _disposed = false;

        private DiskImagePasswordManager()
        {
            // File names are compared ignoring case, so "Disk.omg" and "disk.omg" refer to one
            // stored password.
            _passwords = new Dictionary<string, SecureString>(StringComparer.OrdinalIgnoreCase);
        }

        #region Password Storage

        /// <summary>
        /// Stores a password for the specified image filename.
        /// </summary>
        public void StorePassword(string fileName, SecureString password)
        {
            if (string.IsNullOrEmpty(fileName))
                throw new ArgumentNullException(nameof(fileName));
            if (password == null)
                throw new ArgumentNullException(nameof(password));

            // The static lock is shared with Instance, so every password operation is serialized
            // across all threads.
            lock (_lock)
            {
                // Dispose old password if exists
                if (_passwords.TryGetValue(fileName, out var oldPassword))
                {
                    // A replaced password is disposed before the new copy is stored, so only one
                    // protected buffer is held per file name.
                    oldPassword?.Dispose();
                    _passwords.Remove(fileName);
                }

                // Store copy of new password
                _passwords[fileName] = password.Copy();
            }
        }

        /// <summary>
        /// Retrieves the password for the specified image filename.
        /// </summary>
        public SecureString GetPassword(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                return null;

            lock (_lock)
            {
                // Each call hands back a fresh copy that the caller owns and must dispose; the
                // stored value stays untouched.
                return _passwords.TryGetValue(fileName, out var password) ? password.Copy() : null;
            }
        }

        /// <summary>
        /// Checks if a password is stored for the specified image filename.
        /// </summary>
        public bool HasPassword(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                return false;

            lock (_lock)
            {
                return _passwords.ContainsKey(fileName);
            }
        }

        /// <summary>
        /// Removes the stored password for the specified image filename.
        /// </summary>
        public void RemovePassword(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                return;

            lock (_lock)
            {
                if (_passwords.TryGetValue(fileName, out var password))
                {
                    password?.Dispose();
                    _passwords.Remove(fileName);
                }
            }
        }

        /// <summary>
        /// Clears all stored passwords.
        /// </summary>
        public void ClearAll()
        {
            lock (_lock)
            {
                foreach (var password in _passwords.Values)
                {
                    password?.Dispose();
                }
                _passwords.Clear();
            }
        }

        #endregion

        #region IDisposable Implementation

        public void Dispose()
        {
            if (!_disposed)
            {
                ClearAll();
                // ClearAll runs only once, but the instance can still be used afterwards because
                // nothing checks _disposed.
                _disposed = true;
            }
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
