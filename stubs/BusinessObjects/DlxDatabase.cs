// Stand-in for the platform's DLX SQL Server database (Stubs.Dlx): one SQLite file named by the connection string DLXEntities.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using Mono.Data.Sqlite;

namespace Stubs.Dlx
{
    /// <summary>
    /// Opens the DLX database. The file comes from the connection string "DLXEntities" (a relative
    /// Data Source is taken from the application's base folder); a new, empty file gets the schema
    /// in db/DLX.sql beside the binaries. Foreign keys are enforced.
    /// </summary>
    public static class DlxDatabase
    {
        #region Constants
        /// <summary>
        /// Name of the connection string in the application's config.
        /// </summary>
        public const string ConnectionStringName = "DLXEntities";

        /// <summary>
        /// Schema script, relative to the application's base folder.
        /// </summary>
        public const string SchemaFile = "db/DLX.sql";
        #endregion

        static readonly object mLock = new object();
        static readonly HashSet<string> mReady = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Returns an open connection to the DLX database; the caller disposes it.
        /// </summary>
        public static SqliteConnection Open()
        {
            ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings[ConnectionStringName];
            if (settings == null)
            {
                throw new ConfigurationErrorsException("Connection string \"" + ConnectionStringName + "\" is missing from the config file.");
            }

            var builder = new SqliteConnectionStringBuilder(settings.ConnectionString);
            builder.DataSource = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, builder.DataSource);

            var connection = new SqliteConnection(builder.ToString());
            connection.Open();
            using (var foreignKeys = new SqliteCommand("PRAGMA foreign_keys = ON", connection))
            {
                foreignKeys.ExecuteNonQuery();
            }
            lock (mLock)
            {
                if (!mReady.Contains(builder.DataSource))
                {
                    ApplySchemaIfNew(connection);
                    mReady.Add(builder.DataSource);
                }
            }
            return connection;
        }

        /// <summary>
        /// Makes the file at path (replacing any file there) an empty database with the DLX schema.
        /// </summary>
        public static void CreateEmpty(string path)
        {
            File.Delete(path);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            using (var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.GetFullPath(path) }.ToString()))
            {
                connection.Open();
                ApplySchemaIfNew(connection);
            }
        }

        /// <summary>
        /// Runs db/DLX.sql when the database has no tables yet.
        /// </summary>
        static void ApplySchemaIfNew(SqliteConnection connection)
        {
            using (var count = new SqliteCommand("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table'", connection))
            {
                if (Convert.ToInt64(count.ExecuteScalar()) > 0)
                {
                    return;
                }
            }
            string script = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SchemaFile));
            using (var transaction = connection.BeginTransaction())
            using (var apply = new SqliteCommand(script, connection, transaction))
            {
                apply.ExecuteNonQuery();
                transaction.Commit();
            }
        }
    }
}
