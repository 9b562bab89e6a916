// Stand-in for the platform's business-object factory and rows (Velneto.RetailPlatform.BusinessObjects): row collections read from the DLX database's tables.
using System;
using System.Collections.Generic;
using Mono.Data.Sqlite;
using Stubs.Dlx;

namespace Velneto.RetailPlatform.BusinessObjects
{
    /// <summary>
    /// Language codes (LCIDs) as stored in Translation.LanguageCode; the same values as the
    /// content service's Language enum.
    /// </summary>
    public enum LanguageCode
    {
        de_DE = 1031,
        en_US = 1033,
        fr_FR = 1036,
        en_GB = 2057,
        es_MX = 2058,
        es_ES = 3082,
        fr_CA = 3084,
        en_CA = 4105
    }

    /// <summary>
    /// One row: column values by column name.
    /// </summary>
    public interface IRow
    {
        object this[string column] { get; }
    }

    /// <summary>
    /// A business object over a table whose rows can be read with a filter.
    /// </summary>
    public interface IRowCollectionBase
    {
        /// <summary>
        /// The rows matching whereClause (SQL, as the caller writes it).
        /// </summary>
        IRow[] GetRows(bool fromDatabase, string whereClause);
    }

    /// <summary>
    /// Makes business objects by name.
    /// </summary>
    public interface IBOFactory
    {
        object GetBO(string name);
    }

    /// <summary>
    /// Makes business objects over the DLX database: "XCollection" is the row collection of table X.
    /// </summary>
    public class BOFactory : IBOFactory
    {
        public object GetBO(string name)
        {
            if (name == null || !name.EndsWith("Collection", StringComparison.Ordinal))
            {
                throw new ArgumentException("Unknown business object \"" + name + "\".", "name");
            }
            return new RowCollection(name.Substring(0, name.Length - "Collection".Length));
        }

        /// <summary>
        /// The rows of one table.
        /// </summary>
        sealed class RowCollection : IRowCollectionBase
        {
            readonly string mTable;

            public RowCollection(string table)
            {
                mTable = table;
            }

            /// <summary>
            /// Reads the rows from the database each time, so fromDatabase changes nothing.
            /// </summary>
            public IRow[] GetRows(bool fromDatabase, string whereClause)
            {
                string sql = "SELECT * FROM \"" + mTable.Replace("\"", "\"\"") + "\"" + (string.IsNullOrEmpty(whereClause) ? "" : " WHERE " + whereClause);
                var rows = new List<IRow>();
                using (SqliteConnection connection = DlxDatabase.Open())
                using (var command = new SqliteCommand(sql, connection))
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var row = new Row();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            row.mValues[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                        }
                        rows.Add(row);
                    }
                }
                return rows.ToArray();
            }
        }

        sealed class Row : IRow
        {
            internal readonly Dictionary<string, object> mValues = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            public object this[string column]
            {
                get { return mValues[column]; }
            }
        }
    }
}
