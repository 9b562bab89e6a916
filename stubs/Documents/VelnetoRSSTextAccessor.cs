// Stand-in for the platform's localization text database (Velneto.RetailPlatform.VelnetoRSSTextAccessor): texts by key and language in a SQLite file.
using System;
using System.IO;
using Mono.Data.Sqlite;

namespace Velneto.RetailPlatform.VelnetoRSSTextAccessor
{
    /// <summary>
    /// Reads the SoaLocalizationText database, a SQLite file named by the connection string given
    /// to OpenDatabase ("Data Source=&lt;file&gt;"; a relative file is taken from the application's base
    /// folder). Tables:
    /// TextLanguage(LanguageCode, IsDefault) lists the supported languages, one marked default;
    /// LocalizedText(LookupKey, LanguageCode, Text) holds the texts.
    /// </summary>
    public class TextAccessor
    {
        const string Schema =
            "CREATE TABLE IF NOT EXISTS TextLanguage (LanguageCode TEXT PRIMARY KEY, IsDefault INTEGER NOT NULL DEFAULT 0);" +
            "CREATE TABLE IF NOT EXISTS LocalizedText (LookupKey TEXT NOT NULL, LanguageCode TEXT NOT NULL, Text TEXT, " +
            "PRIMARY KEY (LookupKey, LanguageCode));";

        readonly bool mReadOnly;
        SqliteConnection mConnection;

        /// <summary>
        /// readOnly: open the file read-only; otherwise the tables are created when missing.
        /// </summary>
        public TextAccessor(bool readOnly)
        {
            mReadOnly = readOnly;
        }

        public void OpenDatabase(string connectionString)
        {
            var builder = new SqliteConnectionStringBuilder(connectionString);
            builder.DataSource = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, builder.DataSource);
            mConnection = new SqliteConnection(builder.ConnectionString + (mReadOnly ? ";Read Only=True" : ""));
            mConnection.Open();
            if (!mReadOnly)
            {
                Execute(Schema, null, null);
            }
        }

        public void CloseDatabase()
        {
            if (mConnection != null)
            {
                mConnection.Close();
                mConnection = null;
            }
        }

        public bool IsSupportedLanguage(string language)
        {
            return language != null
                   && Execute("SELECT LanguageCode FROM TextLanguage WHERE LanguageCode = @a", language, null) != null;
        }

        /// <summary>
        /// A supported language with the same primary language (the part before '_' or '-'),
        /// else the database's default language.
        /// </summary>
        public string DefaultLanguage(string language)
        {
            string primary = (language ?? "").Split('_', '-')[0];
            string found = primary.Length == 0 ? null : (string)Execute(
                "SELECT LanguageCode FROM TextLanguage WHERE LanguageCode = @a " +
                "OR substr(LanguageCode, 1, length(@a) + 1) IN (@a || '_', @a || '-') " +
                "ORDER BY IsDefault DESC, LanguageCode LIMIT 1", primary, null);
            return found ?? DatabaseDefaultLanguage();
        }

        /// <summary>
        /// The text of a key in a language, else in the database's default language; null when neither has it.
        /// </summary>
        public string this[string key, string language]
        {
            get
            {
                const string sql = "SELECT Text FROM LocalizedText WHERE LookupKey = @a AND LanguageCode = @b";
                object text = Execute(sql, key, language);
                if (text == null)
                {
                    string fallback = DatabaseDefaultLanguage();
                    if (fallback != language)
                    {
                        text = Execute(sql, key, fallback);
                    }
                }
                return text as string;
            }
        }

        string DatabaseDefaultLanguage()
        {
            object found = Execute("SELECT LanguageCode FROM TextLanguage WHERE IsDefault <> 0 ORDER BY LanguageCode LIMIT 1", null, null);
            if (found == null)
            {
                throw new InvalidOperationException("The text database has no default language");
            }
            return (string)found;
        }

        /// <summary>
        /// Runs SQL with parameters @a and @b; returns the first column of the first row, or null.
        /// </summary>
        object Execute(string sql, string a, string b)
        {
            using (var command = mConnection.CreateCommand())
            {
                command.CommandText = sql;
                command.Parameters.AddWithValue("@a", a);
                command.Parameters.AddWithValue("@b", b);
                object result = command.ExecuteScalar();
                return result is DBNull ? null : result;
            }
        }
    }
}
