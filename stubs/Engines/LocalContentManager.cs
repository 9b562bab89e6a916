// Stand-in for the platform's LocalContentManager (Velneto.RetailPlatform.LocalContentManager): imports, exports and deletes content packages.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Data.Sqlite;
using Stubs.Dlx;
using Velneto.RetailPlatform.Config;
using Velneto.RetailPlatform.ContentService.ServiceRef;

namespace Velneto.RetailPlatform.LocalContentManager
{
    /// <summary>
    /// Progress of a content package job.
    /// </summary>
    public class LCMProgressEventArgs : EventArgs
    {
        public LCMProgressEventArgs(string currentOperation, double currentProgressValue)
        {
            CurrentOperation = currentOperation;
            CurrentProgressValue = currentProgressValue;
        }

        /// <summary>
        /// What the manager is doing now.
        /// </summary>
        public string CurrentOperation { get; }

        /// <summary>
        /// Percentage done, 0 to 100.
        /// </summary>
        public double CurrentProgressValue { get; }
    }

    /// <summary>
    /// Moves content (database rows and asset files) between the DLX database and asset store and
    /// a content package folder. A package holds its database (an SQLite file with the DLX schema,
    /// standing in for the Access .mdb) and each content's folder as Usage\Class\Identifier, as
    /// the asset store ({content-root}) does. A content's rows are its ContentInfo row, the rows of
    /// OwnTables that refer to it, the SharedTables rows these refer to (matched by name when
    /// installed) and the Translations of its identifier and of its groups' identifiers.
    /// </summary>
    public class LocalContentManager
    {
        /// <summary>
        /// Tables of a content's own rows, which refer to it by ContentInfoId (and DesignId).
        /// </summary>
        private static readonly string[] OwnTables = { "ContentInfoLanguage", "ContentGrouping", "ContentToProductXRef", "ContentInfoRetailSiteXRef",
            "ContentInfoCountry", "ContentLinkedClassification", "DesignContentXRef", "ContentAsset" };

        /// <summary>
        /// Tables content rows refer to, each with the column that names a row in any database.
        /// </summary>
        private static readonly string[][] SharedTables = { new[] { "Group", "Identifier" }, new[] { "Designer", "Name" }, new[] { "Vendor", "Name" }, new[] { "RetailSite", "Identifier" } };

        /// <summary>
        /// Folder of the package to install.
        /// </summary>
        public string InstallPath { get; set; }

        /// <summary>
        /// File name of the package database inside InstallPath.
        /// </summary>
        public string InstallMediaName { get; set; }

        /// <summary>
        /// Whether content already in the database is replaced by the package's version; if not,
        /// it is left as it is and not installed.
        /// </summary>
        public bool UpdateContentIsSelected { get; set; }

        /// <summary>
        /// Whether the package is a vendor package (this stand-in installs every package alike).
        /// </summary>
        public bool InstallVendorPackage { get; set; }

        /// <summary>
        /// Ids of the content the last Install put into the database.
        /// </summary>
        public List<string> InstalledContentInfoIdentifiers { get; private set; } = new List<string>();

        public event EventHandler<LCMProgressEventArgs> CurrentProgress;

        private void ReportProgress(string operation, double percent)
        {
            CurrentProgress?.Invoke(this, new LCMProgressEventArgs(operation, percent));
        }

        #region Packages

        /// <summary>
        /// Installs the package at InstallPath/InstallMediaName into the database and asset store.
        /// </summary>
        /// <param name="contentIds">Content to install; null installs the whole package.</param>
        public void Install(List<string> contentIds)
        {
            string database = Path.Combine(InstallPath, InstallMediaName);
            if (!File.Exists(database))
            {
                throw new FileNotFoundException("The package database \"" + database + "\" does not exist.", database);
            }
            InstalledContentInfoIdentifiers.Clear();
            List<string[]> installed, replaced = new List<string[]>();
            using (SqliteConnection db = Open(database))
            {
                // Identifier, Usage, Class, whether the DLX database has it.
                List<string[]> contents = Rows(db, "SELECT Identifier, Usage, Class, EXISTS (SELECT 1 FROM main.ContentInfo m WHERE m.Identifier = p.Identifier) FROM pkg.ContentInfo p ORDER BY Identifier")
                    .Where(c => contentIds == null || contentIds.Contains(c[0])).ToList();
                installed = contents.Where(c => UpdateContentIsSelected || c[3] == "0").ToList();
                ReportProgress(string.Format("Installing {0} of the package's {1} content rows", installed.Count, contents.Count), 0.0);
                Execute(db, "BEGIN");
                if (UpdateContentIsSelected)
                {
                    SetIds(db, contents.Where(c => c[3] == "1").Select(c => c[0]));
                    replaced = DeleteRows(db);
                }
                SetIds(db, installed.Select(c => c[0]));
                foreach (string[] shared in SharedTables)
                {
                    Insert(db, shared[0], "NOT EXISTS (SELECT 1 FROM main." + Quote(shared[0]) + " m WHERE m." + shared[1] + " = p." + shared[1] + ")");
                    Map(db, shared[0], shared[1]);
                }
                Insert(db, "ContentInfo", "p.Identifier IN (SELECT Identifier FROM temp.Ids)");
                Map(db, "ContentInfo", "Identifier");
                foreach (string table in OwnTables)
                {
                    // Rows of installed content whose other content (a design) is in the database too.
                    Insert(db, table, "p.ContentInfoId IN (SELECT Id FROM pkg.ContentInfo WHERE Identifier IN (SELECT Identifier FROM temp.Ids))"
                        + string.Concat(ContentColumns(db, table).Select(c => " AND " + MapOf("ContentInfo", "p." + c) + " IS NOT NULL")));
                }
                Insert(db, "Translation", "NOT EXISTS (SELECT 1 FROM main.Translation m WHERE m.LookupKey = p.LookupKey AND m.LanguageCode = p.LanguageCode)");
                Execute(db, "COMMIT");
            }
            DeleteFolders(replaced);
            string root = PathAccessor.Qualify("{content-root}");
            for (int i = 0; i < installed.Count; i++)
            {
                string[] c = installed[i];
                ReportProgress(string.Format("Installing the assets of {0} ({1} of {2})", c[0], i + 1, installed.Count), 100.0 * i / installed.Count);
                CopyFolder(ContentStore.Folder(InstallPath, c[1], c[2], c[0]), ContentStore.Folder(root, c[1], c[2], c[0]));
                InstalledContentInfoIdentifiers.Add(c[0]);
            }
            ReportProgress(string.Format("Installed {0} content", installed.Count), 100.0);
        }

        /// <summary>
        /// Writes the given content's rows into the package database at mdbPath (a copy of the empty package database).
        /// </summary>
        public void BackupData(string mdbPath, List<string> contentIds)
        {
            using (SqliteConnection db = Open(mdbPath))
            {
                SetIds(db, contentIds);
                Execute(db, "BEGIN");
                ReportProgress("Backing up the content rows", 0.0);
                Copy(db, "ContentInfo", "Identifier IN (SELECT Identifier FROM temp.Ids)");
                for (int i = 0; i < OwnTables.Length; i++)
                {
                    ReportProgress(string.Format("Backing up the {0} rows", OwnTables[i]), 100.0 * (i + 1) / (OwnTables.Length + 2));
                    Copy(db, OwnTables[i], string.Join(" AND ", ContentColumns(db, OwnTables[i]).Select(c => c + " IN (SELECT Id FROM pkg.ContentInfo)")));
                }
                foreach (string[] shared in SharedTables)
                {
                    IEnumerable<string> references = OwnTables.Concat(new[] { "ContentInfo" }).SelectMany(t => Columns(db, t)
                        .Where(c => Target(c) == shared[0]).Select(c => "SELECT " + c + " FROM pkg." + Quote(t)));
                    Copy(db, shared[0], "Id IN (" + string.Join(" UNION ", references) + ")");
                }
                Copy(db, "Translation", "LookupKey IN (SELECT Identifier FROM pkg.ContentInfo UNION SELECT Identifier FROM pkg.\"Group\")");
                Execute(db, "COMMIT");
            }
            ReportProgress("Backed up the content rows", 100.0);
        }

        /// <summary>
        /// Copies the given content's folders (asset files and glyphs) into the package folder exportPath.
        /// </summary>
        public void BackupAssets(string exportPath, List<string> contentIds)
        {
            List<string[]> contents;
            using (SqliteConnection db = Open(null))
            {
                SetIds(db, contentIds);
                contents = Rows(db, "SELECT Identifier, Usage, Class FROM main.ContentInfo WHERE Identifier IN (SELECT Identifier FROM temp.Ids)");
            }
            string root = PathAccessor.Qualify("{content-root}");
            for (int i = 0; i < contents.Count; i++)
            {
                string[] c = contents[i];
                ReportProgress(string.Format("Backing up the assets of {0} ({1} of {2})", c[0], i + 1, contents.Count), 100.0 * i / contents.Count);
                CopyFolder(ContentStore.Folder(root, c[1], c[2], c[0]), ContentStore.Folder(exportPath, c[1], c[2], c[0]));
            }
            ReportProgress(string.Format("Backed up the assets of {0} content", contents.Count), 100.0);
        }

        /// <summary>
        /// Removes the given content's rows and folders; ids of no content are passed over.
        /// </summary>
        public void DeleteContent(string[] contentIds)
        {
            List<string[]> deleted;
            using (SqliteConnection db = Open(null))
            {
                SetIds(db, contentIds);
                ReportProgress(string.Format("Deleting the rows of {0} content", contentIds.Length), 0.0);
                Execute(db, "BEGIN");
                deleted = DeleteRows(db);
                Execute(db, "COMMIT");
            }
            DeleteFolders(deleted);
        }

        #endregion

        #region Rows and folders

        /// <summary>
        /// The DLX database with the package database at path attached as pkg (unless path is
        /// null) and the temp tables Ids (content identifiers) and Map (package id to DLX id, by table).
        /// </summary>
        private static SqliteConnection Open(string path)
        {
            SqliteConnection db = DlxDatabase.Open();
            if (path != null)
            {
                Execute(db, "ATTACH DATABASE @p0 AS pkg", Path.GetFullPath(path));
            }
            Execute(db, "CREATE TEMP TABLE Ids (Identifier TEXT PRIMARY KEY); CREATE TEMP TABLE Map (Tbl TEXT, OldId INTEGER, NewId INTEGER)");
            return db;
        }

        private static void SetIds(SqliteConnection db, IEnumerable<string> ids)
        {
            Execute(db, "DELETE FROM temp.Ids");
            foreach (string id in ids)
            {
                Execute(db, "INSERT OR IGNORE INTO temp.Ids VALUES (@p0)", id);
            }
        }

        /// <summary>
        /// Deletes the rows of the content in Ids (shared rows stay); returns Identifier, Usage, Class of each.
        /// </summary>
        private static List<string[]> DeleteRows(SqliteConnection db)
        {
            const string content = "(SELECT Id FROM main.ContentInfo WHERE Identifier IN (SELECT Identifier FROM temp.Ids))";
            List<string[]> deleted = Rows(db, "SELECT Identifier, Usage, Class FROM main.ContentInfo WHERE Identifier IN (SELECT Identifier FROM temp.Ids)");
            foreach (string table in OwnTables)
            {
                Execute(db, "DELETE FROM main." + Quote(table) + " WHERE " + string.Join(" OR ", ContentColumns(db, table).Select(c => c + " IN " + content)));
            }
            Execute(db, "DELETE FROM main.Translation WHERE LookupKey IN (SELECT Identifier FROM temp.Ids)");
            Execute(db, "DELETE FROM main.ContentInfo WHERE Identifier IN (SELECT Identifier FROM temp.Ids)");
            return deleted;
        }

        /// <summary>
        /// Copies the rows of a table that pass where from the DLX database into the package, ids kept.
        /// </summary>
        private static void Copy(SqliteConnection db, string table, string where)
        {
            string columns = string.Join(", ", Columns(db, table).Select(Quote));
            Execute(db, "INSERT INTO pkg." + Quote(table) + " (" + columns + ") SELECT " + columns + " FROM main." + Quote(table) + " WHERE " + where);
        }

        /// <summary>
        /// Adds the package rows p of a table that pass where to the DLX database, with new ids and
        /// their references mapped to DLX ids.
        /// </summary>
        private static void Insert(SqliteConnection db, string table, string where)
        {
            List<string> columns = Columns(db, table).Where(c => c != "Id").ToList();
            Execute(db, "INSERT INTO main." + Quote(table) + " (" + string.Join(", ", columns.Select(Quote)) + ") SELECT "
                + string.Join(", ", columns.Select(c => Target(c) == null ? "p." + Quote(c) : MapOf(Target(c), "p." + c)))
                + " FROM pkg." + Quote(table) + " p WHERE " + where);
        }

        /// <summary>
        /// Maps each package row of a table to the DLX row with the same name.
        /// </summary>
        private static void Map(SqliteConnection db, string table, string name)
        {
            Execute(db, "INSERT INTO temp.Map SELECT '" + table + "', p.Id, (SELECT MIN(m.Id) FROM main." + Quote(table) + " m WHERE m." + name + " = p." + name + ") FROM pkg." + Quote(table) + " p");
        }

        private static string MapOf(string table, string column)
        {
            return "(SELECT NewId FROM temp.Map WHERE Tbl = '" + table + "' AND OldId = " + column + ")";
        }

        /// <summary>
        /// The table a column of content rows refers to (DesignId: a content row; the group columns: Group), or null.
        /// </summary>
        private static string Target(string column)
        {
            if (column == "ContentInfoId" || column == "DesignId")
            {
                return "ContentInfo";
            }
            if (column == "DesignerId" || column == "VendorId" || column == "RetailSiteId")
            {
                return column.Substring(0, column.Length - 2);
            }
            return column.EndsWith("Id") && column.Contains("Group") ? "Group" : null;
        }

        private static IEnumerable<string> ContentColumns(SqliteConnection db, string table)
        {
            return Columns(db, table).Where(c => Target(c) == "ContentInfo");
        }

        private static List<string> Columns(SqliteConnection db, string table)
        {
            return Rows(db, "PRAGMA main.table_info(" + Quote(table) + ")").Select(r => r[1]).ToList();
        }

        private static string Quote(string name)
        {
            return "\"" + name + "\"";
        }

        private static List<string[]> Rows(SqliteConnection db, string sql)
        {
            var rows = new List<string[]>();
            using (var command = new SqliteCommand(sql, db))
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    rows.Add(Enumerable.Range(0, reader.FieldCount).Select(i => reader.IsDBNull(i) ? null : Convert.ToString(reader.GetValue(i))).ToArray());
                }
            }
            return rows;
        }

        private static void Execute(SqliteConnection db, string sql, params object[] values)
        {
            using (var command = new SqliteCommand(sql, db))
            {
                for (int i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                }
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Copies a folder's files, sub folders included, over those in to; nothing if it does not exist.
        /// </summary>
        private static void CopyFolder(string from, string to)
        {
            if (!Directory.Exists(from))
            {
                return;
            }
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(to, file.Substring(from.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
        }

        private void DeleteFolders(List<string[]> contents)
        {
            string root = PathAccessor.Qualify("{content-root}");
            foreach (string[] c in contents)
            {
                ReportProgress(string.Format("Deleting the assets of {0}", c[0]), 100.0);
                string folder = ContentStore.Folder(root, c[1], c[2], c[0]);
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
        }

        #endregion
    }
}
