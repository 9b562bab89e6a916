/*
 * Builds the Seed4 content that the read tests query, through the DLXEntities context, and removes
 * earlier rows with raw SQLite deletes. Seed runs at most once per process through a Lazy that
 * Ensure forces, and it clears every "S4-" row first so reruns do not duplicate data. AddContent,
 * AddTranslation, Assign and AddAsset only attach objects to the context, so nothing is stored
 * until the caller's SaveChanges. SeedAtHomeDesign is separate and runs on each call: it rebuilds
 * the "S12-" rows, then rewrites one ProductProperties row through SQL.
 */
using System;
using System.Linq;
using Mono.Data.Sqlite;
using Stubs.Dlx;
using Velneto.RetailPlatform.BusinessObjects;

namespace Tests
{
    /// <summary>
    /// Seeds the DLX database with content for the back-end content service, once per test run:
    /// first every row an earlier run left (names starting "S4-"), then this set, all of Class
    /// "Seed4":
    /// cards C1..C5 = Cards[0..4] (Usage Cards, product P4-CARD, catalog numbers 10000001 for C1
    /// and C2, 20000002 for C3 and C4; C1 in en_US and fr_FR with names in both and two asset
    /// groups with a background each; C1, C2 GROUP6 S4-Winter, C3 GROUP6 S4-Summer; C5 only in
    /// retail site S4-Site, which submitter S4-Retailer has), calendars S4-K1, S4-K2 (Calendar, P4-CAL, two background
    /// assets each), theme S4-T1 (Theme, P4-THEME, a background and an MP3), LAYOUT designs S4-D1
    /// (holds C1, C2, C3) and S4-D2 (empty), DesignPortal design S4-D3 (holds C4); category
    /// S4-Cat of submitter S4-Kiosk linking starters S4-Starter1 (sold everywhere) and
    /// S4-Starter2 (US only).
    /// </summary>
    public static class ContentSeed
    {
        /// <summary>
        /// Stamped on every row AddContent creates, and matched by the tests' "Class=" filter.
        /// </summary>
        public const string Class = "Seed4";
        public const string Retailer = "S4-Retailer";
        public const string Kiosk = "S4-Kiosk";
        public static readonly string[] Cards = { "S4-C10000001-01", "S4-C10000001-02", "S4-C20000002-01", "S4-C20000002-02", "S4-C30000003-01" };

        /// <summary>
        /// Lazy's default thread-safe mode runs Seed once even with concurrent callers. If Seed
        /// throws, the same exception is rethrown to every later caller.
        /// </summary>
        static readonly Lazy<bool> mSeeded = new Lazy<bool>(Seed);

        public static void Ensure()
        {
            // Reading Value is what triggers Seed; the result itself is unused.
            _ = mSeeded.Value;
        }

        /// <summary>
        /// A content row of Class Seed4 for the products given.
        /// </summary>
        public static ContentInfo AddContent(DLXEntities db, string identifier, string usage, params string[] products)
        {
            // Every row gets width 5 and height 7, which is why the Width=5.0 filter matches all
            // four visible cards. Callers overwrite Class or size when they need other values.
            var content = new ContentInfo { Identifier = identifier, Usage = usage, Class = Class, ContentDate = DateTime.UtcNow, Width = 5, Height = 7 };
            db.ContentInfos.AddObject(content);
            foreach (string product in products)
            {
                // One product cross-reference per product given; designs are created with none.
                content.ContentToProductXRefs.Add(new ContentToProductXRef { ProductIdentifier = product });
            }
            return content;
        }

        public static void AddTranslation(DLXEntities db, string key, int languageCode, string text)
        {
            // The lookup key is either a content identifier or a display name, and the same key is
            // used for each language added.
            db.Translations.AddObject(new Translation { LookupKey = key, LanguageCode = languageCode, Text = text });
        }

        public static void Assign(DLXEntities db, ContentInfo design, params ContentInfo[] members)
        {
            foreach (ContentInfo member in members)
            {
                // A design is itself a ContentInfo. Each member gets one DesignContentXRef, and a
                // member passed twice gets two.
                db.DesignContentXRefs.AddObject(new DesignContentXRef { Design = design, ContentInfo = member });
            }
        }

        public static void AddAsset(DLXEntities db, ContentInfo content, int group, string type, string description, string fileName)
        {
            // Assets that share a group number make up one group; the card and calendar tests read
            // faces and backgrounds per group.
            db.ContentAssets.AddObject(new ContentAsset { ContentInfo = content, AssetGroup = group, Type = type, Description = description, FileName = fileName });
        }

        static bool Seed()
        {
            // Runs before the context opens, on its own connection, so old rows are gone before
            // new ones are saved.
            Clear("S4-");
            using (var db = new DLXEntities())
            {
                // Select is lazy; ToArray runs AddContent exactly once per id and keeps the order,
                // so cards[i] matches Cards[i].
                ContentInfo[] cards = Cards.Select(id => AddContent(db, id, "Cards", "P4-CARD")).ToArray();
                // Only C1 gets language rows, which makes it the only card with a French name and
                // two supported languages.
                db.ContentInfoLanguages.AddObject(new ContentInfoLanguage { ContentInfo = cards[0], LanguageCode = (int)LanguageCode.en_US });
                db.ContentInfoLanguages.AddObject(new ContentInfoLanguage { ContentInfo = cards[0], LanguageCode = (int)LanguageCode.fr_FR });
                AddTranslation(db, Cards[0], (int)LanguageCode.en_US, "Winter card");
                AddTranslation(db, Cards[0], (int)LanguageCode.fr_FR, "Carte d'hiver");
                AddAsset(db, cards[0], 1, "Layout", "Front background", "front.png");
                AddAsset(db, cards[0], 2, "Layout", "Inside background", "inside.png");
                var winter = new Group { Identifier = "S4-Winter", Active = true, CreatedAt = DateTime.UtcNow };
                var summer = new Group { Identifier = "S4-Summer", Active = true, CreatedAt = DateTime.UtcNow };
                // The Group objects have no AddObject call of their own; they are stored through
                // these groupings.
                db.ContentGroupings.AddObject(new ContentGrouping { ContentInfo = cards[0], Group6 = winter });
                db.ContentGroupings.AddObject(new ContentGrouping { ContentInfo = cards[1], Group6 = winter });
                db.ContentGroupings.AddObject(new ContentGrouping { ContentInfo = cards[2], Group6 = summer });
                var site = new RetailSite { Identifier = "S4-Site", CreatedAt = DateTime.UtcNow };
                // C5 is tied to S4-Site, and the retailer submitter is mapped to that site. This
                // is what lets only S4-Retailer see C5.
                cards[4].ContentInfoRetailSiteXRefs.Add(new ContentInfoRetailSiteXRef { RetailSite = site });
                db.AddToRetailSiteSubmitterIdXRefs(new RetailSiteSubmitterIdXRef { SubmitterId = Retailer, RetailSite = site });

                foreach (string id in new[] { "S4-K1", "S4-K2" })
                {
                    ContentInfo calendar = AddContent(db, id, "Calendar", "P4-CAL");
                    AddAsset(db, calendar, 1, "Layout", "Page1 Background", "bkg_normal.png");
                    AddAsset(db, calendar, 2, "Layout", "Page2 background", "bkg_wide.png");
                }
                ContentInfo theme = AddContent(db, "S4-T1", "Theme", "P4-THEME");
                AddAsset(db, theme, 1, "Layout", "Background", "sky.jpg");
                // Both theme assets share group 1 and are told apart by their type.
                AddAsset(db, theme, 1, "MP3", "Music", "tune.mp3");

                ContentInfo d1 = AddContent(db, "S4-D1", "LAYOUT");
                AddContent(db, "S4-D2", "LAYOUT");
                ContentInfo d3 = AddContent(db, "S4-D3", "DesignPortal");
                Assign(db, d1, cards[0], cards[1], cards[2]);
                Assign(db, d3, cards[3]);

                var category = new ContentCategory { CategoryName = "S4-Cat", DisplayName = "S4-Cat name", Description = "S4-Cat text" };
                // The translation key is the display name, which also starts with "S4-", so Clear
                // removes it on the next run.
                AddTranslation(db, "S4-Cat name", (int)LanguageCode.fr_FR, "Catégorie");
                category.ContentCategorySubmitterIdXRefs.Add(new ContentCategorySubmitterIdXRef { SubmitterId = Kiosk, SortOrder = 1, IsEnabled = true });
                for (int i = 1; i <= 2; i++)
                {
                    // Both starters search the Seed4 cards; only their country differs.
                    var starter = new ContentSearchStarter { Name = "S4-Starter" + i, Filters = "Usage=Cards,Class=" + Class, GlyphURL = "", DisplayName = "S4-Starter" + i, IsEnabled = true };
                    // Starter 1 gets country ALL and starter 2 gets US.
                    starter.ContentSearchStarterCountries.Add(new ContentSearchStarterCountry { CountryCode = i == 1 ? "ALL" : "US" });
                    db.ContentSearchStarters.AddObject(starter);
                    category.ContentCategorySearchStarterXRefs.Add(new ContentCategorySearchStarterXRef { ContentSearchStarter = starter, SortOrder = i, IsEnabled = true });
                }
                db.ContentCategories.AddObject(category);
                // One SaveChanges stores the whole set, including objects reached only through
                // navigation properties.
                db.SaveChanges();
            }
            // The value only satisfies the Lazy; Ensure discards it.
            return true;
        }

        /// <summary>
        /// LAYOUT design S12-D holding three cards of Class Seed12 and at-home product S12-Greet,
        /// with the popularities given, in that order.
        /// </summary>
        public static void SeedAtHomeDesign(params int[] popularities)
        {
            // Each call starts from an empty S12 set, so repeated calls with other popularities do
            // not add up.
            Clear("S12-");
            using (var db = new DLXEntities())
            {
                ContentInfo design = AddContent(db, "S12-D", "LAYOUT");
                for (int i = 0; i < popularities.Length; i++)
                {
                    // AddContent stamps Class Seed4; the next line moves each card to Seed12 so it
                    // stays out of Seed4 queries.
                    ContentInfo card = AddContent(db, "S12-C" + i, "Cards", "S12-Greet");
                    card.Class = "Seed12";
                    // Popularities are stored in the order given, and the design's content keeps
                    // that order, which the at-home sort test compares against.
                    card.Popularity = popularities[i];
                    Assign(db, design, card);
                }
                design.Class = "Seed12";
                db.SaveChanges();
            }
            // The delete then insert leaves exactly one ProductProperties row for S12-Greet. The
            // INSERT lists no columns, so it depends on the table's column order.
            using (SqliteConnection connection = DlxDatabase.Open())
            using (var command = new SqliteCommand("DELETE FROM ProductProperties WHERE productIdentifier = @id; " +
                "INSERT INTO ProductProperties VALUES (@id, 'attr.ProductDeliveryPrompt', 'SHIP_TO_HOME')", connection))
            {
                command.Parameters.AddWithValue("@id", "S12-Greet");
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Deletes the rows an earlier run left, those whose names start with prefix.
        /// </summary>
        public static void Clear(string prefix)
        {
            // Subqueries pick ids by the prefix pattern, so the link rows can be deleted before
            // the ContentInfo rows they point to.
            const string content = "(SELECT Id FROM ContentInfo WHERE Identifier LIKE @prefix)";
            const string category = "(SELECT Id FROM ContentCategory WHERE CategoryName LIKE @prefix)";
            const string starter = "(SELECT Id FROM ContentSearchStarter WHERE Name LIKE @prefix)";
            // Order matters: link tables go first, then ContentInfo, then groups, sites and
            // translations, and category links before categories. DesignContentXRef is cleared on
            // both its design and content ends.
            string[] statements =
            {
                "DELETE FROM ContentInfoLanguage WHERE ContentInfoId IN " + content,
                "DELETE FROM ContentGrouping WHERE ContentInfoId IN " + content,
                "DELETE FROM ContentToProductXRef WHERE ContentInfoId IN " + content,
                "DELETE FROM ContentInfoRetailSiteXRef WHERE ContentInfoId IN " + content,
                "DELETE FROM ContentInfoCountry WHERE ContentInfoId IN " + content,
                "DELETE FROM ContentLinkedClassification WHERE ContentInfoId IN " + content,
                "DELETE FROM ContentAsset WHERE ContentInfoId IN " + content,
                "DELETE FROM DesignContentXRef WHERE ContentInfoId IN " + content + " OR DesignId IN " + content,
                "DELETE FROM ContentInfo WHERE Identifier LIKE @prefix",
                "DELETE FROM \"Group\" WHERE Identifier LIKE @prefix",
                "DELETE FROM RetailSiteSubmitterIdXRef WHERE SubmitterId LIKE @prefix",
                "DELETE FROM RetailSite WHERE Identifier LIKE @prefix",
                "DELETE FROM Translation WHERE LookupKey LIKE @prefix",
                "DELETE FROM ContentCategorySubmitterIdXRef WHERE ContentCategoryId IN " + category,
                "DELETE FROM ContentCategorySearchStarterXRef WHERE ContentCategoryId IN " + category + " OR ContentSearchStarterId IN " + starter,
                "DELETE FROM ContentSearchStarterCountry WHERE ContentSearchStarterId IN " + starter,
                "DELETE FROM ContentSearchStarter WHERE Name LIKE @prefix",
                "DELETE FROM ContentCategory WHERE CategoryName LIKE @prefix"
            };
            using (SqliteConnection connection = DlxDatabase.Open())
            {
                foreach (string statement in statements)
                {
                    using (var command = new SqliteCommand(statement, connection))
                    {
                        // The pattern is the prefix followed by "%". LIKE also treats any "_" or
                        // "%" inside the prefix as a wildcard.
                        command.Parameters.AddWithValue("@prefix", prefix + "%");
                        command.ExecuteNonQuery();
                    }
                }
            }
        }
    }
}
