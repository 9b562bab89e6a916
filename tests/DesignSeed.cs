using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Mono.Data.Sqlite;
using Stubs.Dlx;
using Stubs.StandIns;
using Velneto.RetailPlatform.BusinessObjects;
using Velneto.RetailPlatform.Config;
using ServiceRef = Velneto.RetailPlatform.ContentService.ServiceRef;

namespace Tests
{
    /// <summary>
    /// Once per test run: removes the rows and folders of an earlier run (ids "S6-...", designs
    /// "Des6..."), starts the content files stand-in, and seeds cards of Designer S6-Designer,
    /// Vendor S6-Vendor, Class "Stationery Greeting Card" (the card preferences of Cfg.xml: 5x7
    /// first, then 7x5), each with a drawn glyph.png: P3 and P2 (5x7, SKU 60000001, sequence 3
    /// and 2; P2 in en_US and fr_FR, with glyph.fr_FR.png and a designer's DesignGlyph.jpg of
    /// 30x20), L1 (7x5, sequence 1), Q1 (6x6, SKU 70000001), Bad (5x7, no SKU in its id);
    /// and K1, K2 of Class S6-Coll for the collection tests.
    /// </summary>
    public static class DesignSeed
    {
        public const string Class = "Stationery Greeting Card";
        public const string P3 = "S6-P600000013-AMG", P2 = "S6-P600000012-AMG", L1 = "S6-L600000011-AMG", Q1 = "S6-Q700000011-XYZ", Bad = "S6-Short";
        public const string K1 = "S6-K1", K2 = "S6-K2";
        /// <summary>
        /// Width 30 and height 20 of the designer's DesignGlyph.jpg; tests compare image sizes
        /// against it.
        /// </summary>
        public static readonly Size DesignerGlyph = new Size(30, 20);

        /// <summary>
        /// Seed runs at most once; later Ensure calls only read the cached value.
        /// </summary>
        static readonly Lazy<bool> mSeeded = new Lazy<bool>(Seed);

        public static void Ensure()
        {
            _ = mSeeded.Value;
        }

        /// <summary>The local glyph file of content (language: glyph.LCN.png, else glyph.png).</summary>
        public static string GlyphPath(string id, string language = null)
        {
            // A null language means Any. Otherwise the name, such as "fr_FR", must match an enum
            // member exactly, or Enum.Parse throws.
            var lang = language == null ? ServiceRef.Language.Any : (ServiceRef.Language)Enum.Parse(typeof(ServiceRef.Language), language);
            // Each call makes a new service client and asks it for the content's local glyph path.
            return new ServiceRef.ContentServiceClient().GetContentLocalPath(null, lang, id);
        }

        public static string GlyphUrl(string id)
        {
            return PathAccessor.Qualify(GlyphPath(id), false);
        }

        public static Size SizeOf(string file, ImageFormat format)
        {
            // Image.FromFile keeps the file open until disposed; the using releases it after the
            // format and size are read.
            using (Image image = Image.FromFile(file))
            {
                // Fails the calling test if the file is not in the expected format, before any
                // size is returned.
                Xunit.Assert.Equal(format, image.RawFormat);
                return image.Size;
            }
        }

        static void Draw(string file, Size size, Color color, ImageFormat format)
        {
            // Creates the content's folder and any missing parents, since the service only reports
            // the path.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            using (var bitmap = new Bitmap(size.Width, size.Height))
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                // A single fill colour tells the files apart: red for each default glyph, green
                // for the fr_FR glyph, blue for the designer's JPEG.
                g.Clear(color);
                bitmap.Save(file, format);
            }
        }

        static bool Seed()
        {
            Clear();
            new ContentFilesStandIn().Start();
            using (var db = new DLXEntities())
            {
                var designer = new Designer { Name = "S6-Designer" };
                var vendor = new Vendor { Name = "S6-Vendor" };
                // Each tuple is id, width, height; P3, P2 and Bad are 5x7, L1 is 7x5, Q1 is 6x6.
                foreach (var card in new[] { Tuple.Create(P3, 5, 7), Tuple.Create(P2, 5, 7), Tuple.Create(L1, 7, 5), Tuple.Create(Q1, 6, 6), Tuple.Create(Bad, 5, 7) })
                {
                    ContentInfo content = ContentSeed.AddContent(db, card.Item1, "Cards");
                    content.Class = Class;
                    content.Width = card.Item2;
                    content.Height = card.Item3;
                    // All five cards share one designer and one vendor object, so each is stored
                    // as a single row.
                    content.Designer = designer;
                    content.Vendor = vendor;
                    if (card.Item1 == P2)
                    {
                        db.ContentInfoLanguages.AddObject(new ContentInfoLanguage { ContentInfo = content, LanguageCode = (int)LanguageCode.en_US });
                        db.ContentInfoLanguages.AddObject(new ContentInfoLanguage { ContentInfo = content, LanguageCode = (int)LanguageCode.fr_FR });
                    }
                }
                ContentSeed.AddContent(db, K1, "Cards").Class = "S6-Coll";
                ContentSeed.AddContent(db, K2, "Cards").Class = "S6-Coll";
                // The CONTENT_GENDER key does not start with "S6-", but its text does, so Clear's
                // Text pattern still removes it.
                ContentSeed.AddTranslation(db, "CONTENT_GENDER", (int)LanguageCode.fr_FR, "S6-Genre");
                ContentSeed.AddTranslation(db, "S6-Spring", (int)LanguageCode.fr_FR, "S6-Printemps");
                ContentSeed.AddTranslation(db, "S6-Vendor", (int)LanguageCode.fr_FR, "S6-Fournisseur");
                db.SaveChanges();
            }
            // Drawn after SaveChanges so the service can resolve each id's path.
            foreach (string id in new[] { P3, P2, L1, Q1, Bad })
            {
                Draw(GlyphPath(id), new Size(12, 12), Color.Red, ImageFormat.Png);
            }
            Draw(GlyphPath(P2, "fr_FR"), new Size(12, 12), Color.Green, ImageFormat.Png);
            // Placed in the same folder as P2's default glyph.
            Draw(Path.Combine(Path.GetDirectoryName(GlyphPath(P2)), "DesignGlyph.jpg"), DesignerGlyph, Color.Blue, ImageFormat.Jpeg);
            return true;
        }

        static void Clear()
        {
            // Matches both the "S6-" ids and the "Des6" designs.
            const string content = "(SELECT Id FROM ContentInfo WHERE Identifier LIKE 'S6-%' OR Identifier LIKE 'Des6%')";
            const string site = "(SELECT Id FROM RetailSite WHERE Identifier LIKE 'S6-%')";
            // Children before parents, as in ContentSeed.Clear. Site links are also removed
            // through the S6 site ids.
            string[] statements =
            {
                "DELETE FROM ContentInfoLanguage WHERE ContentInfoId IN " + content,
                "DELETE FROM ContentGrouping WHERE ContentInfoId IN " + content,
                "DELETE FROM ContentToProductXRef WHERE ContentInfoId IN " + content,
                "DELETE FROM ContentInfoRetailSiteXRef WHERE ContentInfoId IN " + content + " OR RetailSiteId IN " + site,
                "DELETE FROM DesignContentXRef WHERE ContentInfoId IN " + content + " OR DesignId IN " + content,
                "DELETE FROM ContentInfo WHERE Identifier LIKE 'S6-%' OR Identifier LIKE 'Des6%'",
                "DELETE FROM \"Group\" WHERE Identifier LIKE 'S6-%'",
                "DELETE FROM Designer WHERE Name LIKE 'S6-%'",
                "DELETE FROM Vendor WHERE Name LIKE 'S6-%'",
                "DELETE FROM RetailSiteSubmitterIdXRef WHERE SubmitterId LIKE 'S6-%' OR RetailSiteId IN " + site,
                "DELETE FROM RetailSite WHERE Identifier LIKE 'S6-%'",
                "DELETE FROM Translation WHERE LookupKey LIKE 'S6-%' OR Text LIKE 'S6-%'"
            };
            using (SqliteConnection connection = DlxDatabase.Open())
            {
                foreach (string statement in statements)
                {
                    using (var command = new SqliteCommand(statement, connection))
                    {
                        // The patterns are literals in the SQL, so no parameters are bound.
                        command.ExecuteNonQuery();
                    }
                }
            }
            string root = PathAccessor.Qualify("{content-root}");
            foreach (string pattern in new[] { "S6-*", "Des6*" })
            {
                // The search covers all levels, so an earlier delete can already have removed a
                // later match nested inside it; the Exists check skips those.
                foreach (string folder in Directory.Exists(root) ? Directory.GetDirectories(root, pattern, SearchOption.AllDirectories) : new string[0])
                {
                    if (Directory.Exists(folder))
                    {
                        Directory.Delete(folder, true);
                    }
                }
            }
        }
    }
}
