// Stand-in for the platform's retailer LINQ-to-SQL data (RpLinq2SqlRetailer): the languages of a country, from the DLX database's Country table.
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Data.Sqlite;
using Stubs.Dlx;

namespace RpLinq2SqlRetailer
{
    /// <summary>
    /// Properties of a retailer's country.
    /// </summary>
    public static class CountryProperty
    {
        /// <summary>
        /// The languages (LCNs such as "fr_CA", in order) of the country with the two-letter code
        /// country, from Country.Languages (comma separated); null when the country is unknown.
        /// </summary>
        public static List<string> GetLanguagesForCountry(string country)
        {
            using (SqliteConnection connection = DlxDatabase.Open())
            using (var command = new SqliteCommand("SELECT Languages FROM Country WHERE Code2 = @code", connection))
            {
                command.Parameters.AddWithValue("@code", country);
                object languages = command.ExecuteScalar();
                if (languages == null)
                {
                    return null;
                }
                return Convert.ToString(languages).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).ToList();
            }
        }
    }
}
