// Stand-in for the platform's LINQ-to-SQL classes of the DLX database (RpLinq2SqlDLX): a real DataContext over the SQLite DLX file.
using System.Data.Linq;
using System.Data.Linq.Mapping;
using Stubs.Dlx;

namespace RpLinq2SqlDLX
{
    /// <summary>
    /// LINQ to SQL over the DLX database.
    /// </summary>
    public class DlxDbClassesDataContext : DataContext
    {
        public DlxDbClassesDataContext() : base(DlxDatabase.Open())
        {
        }

        /// <summary>
        /// Product properties: one row per product and property name.
        /// </summary>
        public Table<ProductProperty> ProductProperties
        {
            get { return GetTable<ProductProperty>(); }
        }
    }

    /// <summary>
    /// A row of ProductProperties.
    /// </summary>
    [Table(Name = "ProductProperties")]
    public class ProductProperty
    {
        [Column]
        public string productIdentifier { get; set; }

        [Column]
        public string propertyName { get; set; }

        [Column]
        public string propertyValue { get; set; }
    }
}
