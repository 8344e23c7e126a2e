/*
 * Owns one SQLite connection to the database file at the given path, opened in the constructor and
 * closed by Dispose. It also holds at most one open transaction and offers reader helpers that
 * turn missing columns, NULLs and read errors into default values. Subclasses use the Connection
 * field and the table-name constants directly, and pair BeginTransaction with Commit around a
 * batch of commands.
 */
using Microsoft.Data.Sqlite;
using MelsaRa.Shared.Lib.Base.FileEx;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.DiskStat.FileSystem.Database
{
    public class DatabaseBase : IDisposable
    {
        private string FullPath { get; set; }

        protected bool Disposed;

        private SqliteTransaction? SQLiteTransaction = null;

        protected const string TABLE_VOLUME = "volume";
        protected const string TABLE_FOLDER = "folder";
        protected const string TABLE_FILE = "file";

        protected SqliteConnection? Connection;

        public DatabaseBase(string fullPath)
        {
            FullPath = fullPath;

            Init();
        }

        ~DatabaseBase()
        {
            Dispose(false);
        }

        #region IDisposable implementation
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only an explicit Dispose closes the connection; the finalizer path just marks the object
        /// as disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (Disposed)
            {
                return;
            }

            if (disposing)
            {
                // dispose managed objects
                if (Connection != null)
                {
                    Connection.Close();
                }
            }

            Disposed = true;
        }
        #endregion

        /// <summary>
        /// A new builder is made on each access, with only the data source set.
        /// </summary>
        protected SqliteConnectionStringBuilder ConnectionString
        {
            get
            {
                var builder = new SqliteConnectionStringBuilder
                {
                    DataSource = FullPath
                };

                return builder;
            }
        }

        public void Init()
        {
            // Create the connection.
            Connection = new SqliteConnection(ConnectionString.ToString());

            Connection.Open();
        }

        /// <summary>
        /// Overwrites any transaction reference already held; with no connection the field becomes
        /// null.
        /// </summary>
        public void BeginTransaction()
        {
            SQLiteTransaction = Connection?.BeginTransaction();
        }

        /// <summary>
        /// Returns false when no transaction is open, which lets callers tell whether they should
        /// start a new one.
        /// </summary>
        public bool Commit()
        {
            if (SQLiteTransaction != null)
            {
                SQLiteTransaction.Commit();
                SQLiteTransaction = null;
                return true;
            }

            return false;
        }

        /// <summary>
        /// GetOrdinal throws for a column the result lacks; that, any other exception, or a NULL
        /// value all yield an empty string.
        /// </summary>
        protected string SafeGetString(SqliteDataReader reader, string colName)
        {
            try
            {
                int colIndex = reader.GetOrdinal(colName);
                if (!reader.IsDBNull(colIndex))
                {
                    return reader.GetString(colIndex);
                }
            }
            catch
            {
            }
            return string.Empty;
        }

        /// <summary>
        /// A missing column, a NULL or a read failure gives 0, so callers cannot tell a stored zero
        /// from an absent value.
        /// </summary>
        protected long SafeGetLong(SqliteDataReader reader, string colName)
        {
            try
            {
                int colIndex = reader.GetOrdinal(colName);
                if (!reader.IsDBNull(colIndex))
                {
                    return reader.GetInt64(colIndex);
                }
            }
            catch
            {
            }
            return 0;
        }

        /// <summary>
        /// Follows the same pattern, with DateTime.MinValue as the fallback.
        /// </summary>
        protected DateTime SafeGetDateTime(SqliteDataReader reader, string colName)
        {
            try
            {
                int colIndex = reader.GetOrdinal(colName);
                if (!reader.IsDBNull(colIndex))
                {
                    return reader.GetDateTime(colIndex);
                }
            }
            catch
            {
            }
            return DateTime.MinValue;
        }
    }
}
