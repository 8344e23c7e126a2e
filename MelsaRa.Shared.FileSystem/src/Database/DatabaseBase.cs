/*
 * Wraps a single SQLite connection to one database file, opened in the constructor, together with
 * at most one pending transaction and typed column readers that fall back to defaults. Subclasses
 * share the connection and the table names. Dispose closes the connection once; the finalizer path
 * leaves it untouched.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Text;

namespace MelsaRa.Shared.FileSystem.Database
{
    public class DatabaseBase : IDisposable
    {
        protected const string TABLE_VOLUME = "volume";
        protected const string TABLE_FOLDER = "folder";
        protected const string TABLE_FILE = "file";
        private string FullPath { get; set; }
        protected bool Disposed = false;

        /// <summary>
        /// Set by Init; subclasses check it for null before every command.
        /// </summary>
        protected SqliteConnection Connection = null;
        /// <summary>
        /// Only one transaction reference is held: BeginTransaction overwrites it and Commit clears
        /// it.
        /// </summary>
        private SqliteTransaction SQLiteTransaction = null;

        public DatabaseBase(string fullPath)
        {
            FullPath = fullPath;
            Init();
        }

        ~DatabaseBase()
        {
            Dispose(false);
        }

        #region IDisposable Support

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (Disposed) return;
            // Only an explicit Dispose closes the connection, because managed objects must not be
            // touched from a finalizer.
            if (disposing)
            {
                if (Connection != null)
                {
                    Connection.Close();
                }
            }
            Disposed = true;
        }

        #endregion

        #region Connection

        /// <summary>
        /// A new builder is created on each read, and only the data source is set, so every other
        /// SQLite connection option keeps its default.
        /// </summary>
        protected SqliteConnectionStringBuilder ConnectionString
        {
            get
            {
                var connectionString = new SqliteConnectionStringBuilder()
                {
                    DataSource = FullPath
                };
                return connectionString;
            }
        }

        public void Init()
        {
            Connection = new SqliteConnection(ConnectionString.ToString());
            Connection.Open();
        }

        #endregion

        #region Transaction

        public void BeginTransaction()
        {
            // With no connection the field stays null, and a later Commit then returns false.
            SQLiteTransaction = Connection?.BeginTransaction();
        }

        /// <summary>
        /// Returns true only when a transaction was pending and has been committed; callers use the
        /// result to decide whether to start a new one.
        /// </summary>
        public bool Commit()
        {
            if (SQLiteTransaction != null)
            {
                SQLiteTransaction.Commit();
                SQLiteTransaction = null;
                return true;
            }
            else
                return false;
        }

        #endregion

        #region Reader Helper

        /// <summary>
        /// A missing column, a NULL value or a type mismatch all give string.Empty instead of an
        /// exception.
        /// </summary>
        protected string SafeGetString(SqliteDataReader reader, string colName)
        {
            try
            {
                int ord = reader.GetOrdinal(colName);
                if (!reader.IsDBNull(ord))
                {
                    return reader.GetString(ord);
                }
            }
            catch
            {
            }
            return string.Empty;
        }

        /// <summary>
        /// Gives 0 for a missing column, a NULL value or a failed conversion, so absent sizes and
        /// attributes read as zero.
        /// </summary>
        protected long SafeGetLong(SqliteDataReader reader, string colName)
        {
            try
            {
                int ord = reader.GetOrdinal(colName);
                if (!reader.IsDBNull(ord))
                {
                    return reader.GetInt64(ord);
                }
            }
            catch
            {
            }
            return 0L;
        }

        /// <summary>
        /// Gives DateTime.MinValue when the column is absent, NULL or cannot be read as a date.
        /// </summary>
        protected DateTime SafeGetDateTime(SqliteDataReader reader, string colName)
        {
            try
            {
                int ord = reader.GetOrdinal(colName);
                if (!reader.IsDBNull(ord))
                {
                    return reader.GetDateTime(ord);
                }
            }
            catch
            {
            }
            return DateTime.MinValue;
        }

        #endregion
    }
}
