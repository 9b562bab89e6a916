/*
 * Exercises the read operations of the back-end content service against the Seed4 rows that
 * ContentSeed writes, plus one calendar description file that the constructor writes to disk. Each
 * test calls mClient, which comes from the shared ServiceFixture of the "Service" collection. Each
 * test then checks ids, counts, names or fault codes against what the seed is known to hold. Ids
 * and FaultOf reduce a result to its ordered id array, and a thrown fault to its error code. The
 * constructor must call ContentSeed.Ensure before any test reads, and Ensure seeds only once per
 * run.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using RpContentServiceImpl;
using Velneto.RetailPlatform.Config;
using Velneto.RetailPlatform.ContentService;
using Velneto.RetailPlatform.ContentServiceSchema;
using VelnetoRSSWebServicesSchema;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The content read jobs over the back-end content service, on ContentSeed's content.
    /// </summary>
    [Collection("Service")]
    public class ContentReadTests
    {
        /// <summary>
        /// Adds a Class filter to every query, so rows from other seeds in the same database never
        /// enter the counts.
        /// </summary>
        const string Seeded = "Class=" + ContentSeed.Class;
        /// <summary>
        /// Adds Usage=Cards on top of the class filter, which leaves the five cards. C5 is visible
        /// only to a submitter tied to its retail site, so a null submitter sees four cards.
        /// </summary>
        const string SeededCards = "Usage=Cards," + Seeded;
        /// <summary>
        /// Same array as ContentSeed.Cards, so C[0] is card C1 and C[4] is the retailer-only C5.
        /// </summary>
        static readonly string[] C = ContentSeed.Cards;
        readonly IContentServiceImpl mClient;

        public ContentReadTests(ServiceFixture service)
        {
            mClient = service.Client;
            // Seeding happens once through a Lazy, but xUnit builds a new instance for each test,
            // so the calendar file below is rewritten before every test.
            ContentSeed.Ensure();
            // The generated description of calendar S4-K1: {content-root}\Calendar\Class\Id, file per CalendarContentResponseFormat.
            string folder = Path.Combine(PathAccessor.Qualify("{content-root}"), "Calendar", ContentSeed.Class, "S4-K1");
            Directory.CreateDirectory(folder);
            // The name "Generated" appears nowhere in the seed, so a calendar that returns it must
            // have been read from this file and not built from S4-K1's assets.
            File.WriteAllText(Path.Combine(folder, "S4-K1.en_US.json"), "{\"Backgrounds\":[],\"GlyphURL\":\"g\",\"Id\":\"S4-K1\",\"Name\":\"Generated\"}");
        }

        /// <summary>
        /// Keeps the service's order, so an equality check on the array also checks ordering.
        /// </summary>
        static string[] Ids(ContentResults results)
        {
            return results.Contents.Select(c => c.Id).ToArray();
        }

        /// <summary>
        /// Assert.Throws needs exactly FaultException&lt;ContentFault&gt;. Any other exception
        /// type, a derived type, or no exception at all fails the test. Otherwise the fault
        /// detail's error code is returned.
        /// </summary>
        static ErrorCode FaultOf(Action call)
        {
            return Assert.Throws<FaultException<ContentFault>>(call).Detail.ErrCode;
        }

        #region Operations

        [Fact]
        public void GetContentPagesWhatTheSubmitterSees()
        {
            // Offset 1 with size 2 over the four visible cards gives C2 and C3, while ContentCount
            // stays at the full total of 4. Offset 3 leaves only C4. The retailer also sees C5, so
            // its count is 5, and page size 0 returns all of them.
            ContentResults page = mClient.GetContent(null, "en_US", SeededCards, 1, 2);
            Assert.Equal(4, page.ContentCount);
            Assert.Equal(1, page.StartingOffset);
            Assert.Equal(new[] { C[1], C[2] }, Ids(page));
            Assert.Equal(new[] { C[3] }, Ids(mClient.GetContent(null, "en_US", SeededCards, 3, 2)));
            Assert.Equal(5, mClient.GetContent(ContentSeed.Retailer, "en_US", SeededCards, 0, 0).ContentCount);
        }

        [Fact]
        public void GetContentSummariesTakesTheFilterLanguageAndOmits()
        {
            // The Language term inside the filter wins over the en_US argument, so C1 comes back
            // with its French name. C1's only design is S4-D1. Passing "Designs" as the last
            // argument leaves Designs null.
            ContentSummaryResults summaries = mClient.GetContentSummaries(null, "en_US", SeededCards + ",Language=fr-FR", 0, 1, null);
            Assert.Equal(4, summaries.ContentCount);
            Assert.Equal("Carte d'hiver", summaries.Contents.Single().LocalizedName);
            Assert.Equal("S4-D1", summaries.Contents[0].Designs.Single().Identifier);
            Assert.Null(mClient.GetContentSummaries(null, "en_US", SeededCards, 0, 1, "Designs").Contents[0].Designs);
        }

        [Fact]
        public void GetContentInfoDescribesInTheLanguage()
        {
            // Two asset groups (1 and 2) give NumAssetGroups 2. de_DE is not one of C1's
            // languages, so the English name is returned. C5 is found by id with no submitter,
            // unlike in filtered queries.
            ContentDescription card = mClient.GetContentInfo(C[0], "fr_FR").Contents.Single();
            Assert.Equal("Carte d'hiver", card.LocalizedName);
            Assert.Equal(2, card.NumAssetGroups);
            Assert.Equal(new[] { "en_US", "fr_FR" }, card.SupportedLanguages.ToArray());
            Assert.Equal("P4-CARD", card.ProductIdentifiers.Single());
            Assert.Equal("Winter card", mClient.GetContentInfo(C[0], "de_DE").Contents[0].LocalizedName);
            Assert.Equal(C[4], mClient.GetContentInfo(C[4], "en_US").Contents[0].Id);
        }

        [Fact]
        public void GetContentClassificationsGivesTheGroups()
        {
            // Classifications carry C1's GROUP6 value. ProductIdentifiers, which GetContentInfo
            // fills, stays null here.
            ContentDescription card = mClient.GetContentClassifications(C[0], "en_US").Contents.Single();
            Assert.Equal("S4-Winter", card.ContentClassifications.Single(d => d.Name == "GROUP6").StringVal.Value);
            Assert.Null(card.ProductIdentifiers);
        }

        [Fact]
        public void GetContentAndGroupsCountsGroupsOverAllPages()
        {
            // The content page holds one card, but the group counts cover all four: S4-Winter has
            // C1 and C2 (2), S4-Summer has C3 (1), and C4 has no grouping, so it adds to neither.
            ContentAndGroupResults results = mClient.GetContentAndGroups(null, "en_US", SeededCards, "CONTENT_GENDER", 0, 1);
            Assert.Equal(4, results.ContentResults.ContentCount);
            Assert.Single(results.ContentResults.Contents);
            Assert.Equal(new[] { "S4-Summer:1", "S4-Winter:2" }, results.GroupResults.Groups.Select(g => g.Id + ":" + g.ContentCount).ToArray());
        }

        [Fact]
        public void GetGroupsCountsPerGroupingType()
        {
            // Without Usage=Cards, ten rows are visible: 5 cards minus C5, 2 calendars, 1 theme
            // and 3 designs. The USAGE group counts (2, 4, 1, 2, 1) add up to that 10.
            GroupResults results = mClient.GetGroups(null, "en_US", Seeded, "Usage,Designer");
            Assert.Equal(10, results.ContentCount);
            Assert.Equal(new[] { "Calendar:2", "Cards:4", "DesignPortal:1", "LAYOUT:2", "Theme:1" },
                results.Groups.Where(g => g.Grouping == "USAGE").Select(g => g.Id + ":" + g.ContentCount).ToArray());
        }

        [Fact]
        public void GetCalendarReadsTheGeneratedFileElseTheAssets()
        {
            // S4-K1 has a generated file; S4-K2 has none, so its backgrounds come from asset
            // groups 1 and 2, named after their files without the extension.
            Assert.Equal("Generated", mClient.GetCalendar("S4-K1", "en_US").Calendars.Single().Name);
            CalendarDescription calendar = mClient.GetCalendar("S4-K2", "en_US").Calendars.Single();
            Assert.Equal(new[] { "bkg_normal", "bkg_wide" }, calendar.Backgrounds.Select(b => b.Id).ToArray());
            // The glyph URL is built from the usage, the class and the calendar id, then the asset
            // file name.
            Assert.EndsWith("/Calendar/Seed4/S4-K2/bkg_normal.png", calendar.Backgrounds[0].GlyphURL);
        }

        [Fact]
        public void GetCalendarsSelectsByProduct()
        {
            // P4-CAL matches both calendars. Offset 1 skips S4-K1, so the page holds only S4-K2
            // while CalendarCount stays 2.
            CalendarResults results = mClient.GetCalendars("P4-CAL", null, "en_US", Seeded, 1, 5);
            Assert.Equal(2, results.CalendarCount);
            Assert.Equal("S4-K2", results.Calendars.Single().Id);
        }

        [Fact]
        public void GetCardHasAFacePerAssetGroup()
        {
            // C1's two faces come from the file names of its two asset groups, front.png and
            // inside.png.
            CardDescription card = mClient.GetCard(C[0], "en_US").Cards.Single();
            Assert.Equal(new[] { "front", "inside" }, card.Faces.Select(f => f.Id).ToArray());
        }

        [Fact]
        public void GetCardsPages()
        {
            // All four visible cards carry P4-CARD; a page of two starts at C1.
            CardResults results = mClient.GetCards("P4-CARD", null, "en_US", Seeded, 0, 2);
            Assert.Equal(4, results.CardCount);
            Assert.Equal(new[] { C[0], C[1] }, results.Cards.Select(c => c.Id).ToArray());
        }

        [Fact]
        public void GetThemeHasBackgroundAndMusic()
        {
            // The seeded background is sky.jpg, but the test expects an image URL ending in
            // sky_scr.jpg. The music comes from the MP3 asset in the same group.
            Theme theme = mClient.GetTheme("S4-T1", "en_US").Themes.Single();
            Assert.EndsWith("/sky_scr.jpg", theme.Backgrounds.Single().ImageURL);
            Assert.EndsWith("/tune.mp3", theme.Music);
        }

        [Fact]
        public void GetThemesSelectsByProduct()
        {
            Assert.Equal("S4-T1", mClient.GetThemes("P4-THEME", null, "en_US", Seeded, 0, 0).Themes.Single().Id);
        }

        [Fact]
        public void GetDesignsAndGeneralContentDesignsListLayouts()
        {
            // The design type picks the designs: LAYOUT gives both S4-D1 and the empty S4-D2, and
            // DesignPortal gives S4-D3. General content designs match the LAYOUT list.
            Assert.Equal(new[] { "S4-D1", "S4-D2" }, Ids(mClient.GetDesigns("LAYOUT", null, null, "en_US", Seeded, 0, 0)));
            Assert.Equal(new[] { "S4-D3" }, Ids(mClient.GetDesigns("DesignPortal", null, null, "en_US", Seeded, 0, 0)));
            Assert.Equal(new[] { "S4-D1", "S4-D2" }, Ids(mClient.GetGeneralContentDesigns(null, null, "en_US", Seeded, 0, 0)));
        }

        [Fact]
        public void GetContentForDesignsAndSpecificDesignsGiveTheirContent()
        {
            // S4-D1 with product P4-CARD yields its three cards. With type DesignPortal, only
            // S4-D3 counts among the two ids given, so just C4 is returned, even without a filter.
            Assert.Equal(new[] { C[0], C[1], C[2] }, Ids(mClient.GetSpecificContentDesigns(new[] { "S4-D1" }, new[] { "P4-CARD" }, null, "en_US", Seeded, 0, 0)));
            Assert.Equal(new[] { C[3] }, Ids(mClient.GetContentForDesigns("DesignPortal", new[] { "S4-D3", "S4-D1" }, null, null, "en_US", null, 0, 0)));
        }

        [Fact]
        public void GetContentForDesignWithSearchOptionsPages()
        {
            // S4-D1 holds C1 to C3, so the count is 3, and offset 1 with size 1 picks C2.
            var search = new SearchOptions { Filters = Seeded, Language = Velneto.RetailPlatform.ContentService.ServiceRef.Language.en_US };
            ContentResults results = mClient.GetContentForDesignWithSearchOptions(null, search, "LAYOUT", "S4-D1", 1, 1);
            Assert.Equal(3, results.ContentCount);
            Assert.Equal(new[] { C[1] }, Ids(results));
        }

        [Fact]
        public void GetContentForSearchOptionsUsesTheSearch()
        {
            // With no Class filter, the result holds only C1 and C2, because S4-Winter exists only
            // in this seed. fr_FR selects C1's French name.
            var search = new SearchOptions { Filters = "Group6=S4-Winter", Language = Velneto.RetailPlatform.ContentService.ServiceRef.Language.fr_FR };
            ContentResults results = mClient.GetContentForSearchOptions(null, search, 0, 0);
            Assert.Equal(new[] { C[0], C[1] }, Ids(results));
            Assert.Equal("Carte d'hiver", results.Contents[0].LocalizedName);
        }

        [Fact]
        public void GetSiblingsInDesignForContentLeavesTheContentOut()
        {
            // C1's design S4-D1 also holds C2 and C3; C1 itself is left out.
            Assert.Equal(new[] { C[1], C[2] }, Ids(mClient.GetSiblingsInDesignForContent(C[0], null, null, "en_US", Seeded, 0, 0)));
        }

        [Fact]
        public void GetEmptyDesignsListsDesignsWithoutContent()
        {
            // No filter narrows this to Seed4, so only membership is checked: S4-D2 has no content
            // and S4-D1 has some.
            string[] ids = Ids(mClient.GetEmptyDesigns(null, "LAYOUT", "en_US", 0, 0));
            Assert.Contains("S4-D2", ids);
            Assert.DoesNotContain("S4-D1", ids);
        }

        [Fact]
        public void GetContentByCatalogNumberAndDesignGroupsBySku()
        {
            // C1 and C2 carry catalog number 10000001 and sit in S4-D1. For 20000002, C3 is in
            // S4-D1 and C4 is in S4-D3. The strings are sorted because result order is not part of
            // the check.
            ContentByCatalogNumberAndDesigns results = mClient.GetContentByCatalogNumberAndDesign(null, "en_US", SeededCards);
            Assert.Equal(new[] { "10000001:S4-D1", "20000002:S4-D1,S4-D3" },
                results.Select(r => r.CatalogNumber + ":" + string.Join(",", r.Designs.Select(d => d.Id))).OrderBy(s => s).ToArray());
        }

        [Fact]
        public void GetContentSearchStartersKeepsTheCountry()
        {
            // With no country, only S4-Starter1 (country ALL) is returned. With US both are
            // returned, and with product P4-CAL none are, since the starters filter on
            // Usage=Cards.
            Assert.Equal(new[] { "S4-Starter1" }, mClient.GetContentSearchStarters(ContentSeed.Kiosk, "en_US").Select(s => s.Name).ToArray());
            Assert.Equal(new[] { "S4-Starter1", "S4-Starter2" }, mClient.GetContentSearchStarters2(ContentSeed.Kiosk, "en_US", "US", new[] { "P4-CARD" }).Select(s => s.Name).ToArray());
            Assert.Empty(mClient.GetContentSearchStarters2(ContentSeed.Kiosk, "en_US", "US", new[] { "P4-CAL" }));
        }

        [Fact]
        public void GetContentSearchStartersByCategoryTranslates()
        {
            // CA matches only the ALL starter. The display name is looked up through the seeded
            // fr_FR translation of "S4-Cat name".
            ContentSearchStarterCategory category = mClient.GetContentSearchStartersByCategory(ContentSeed.Kiosk, "fr_FR", "CA", null).Single();
            Assert.Equal("Catégorie", category.DisplayName);
            Assert.Equal("S4-Starter1", category.SearchStarters.Single().Name);
        }

        [Fact]
        public void CategorizedPackagesAreNotModifiedForTheirToken()
        {
            // The US package holds both starters, and the seeded fr_FR text is expected under
            // Language 1036.
            CategorizedContentSearchStartersPkg package = mClient.GetCategorizedContentSearchStartersPkg(ContentSeed.Kiosk, "US", null);
            Assert.Equal(2, package.SearchStarters.Count);
            Assert.Equal("Catégorie", package.TranslatedStrings.Single(t => t.Language == 1036).Text);
            // Sending back the same token for the same country gives NotModified. With country CA,
            // the same token gives a fresh package with one starter.
            Assert.True(mClient.GetCategorizedContentSearchStartersPkg(ContentSeed.Kiosk, "US", package.VersionToken).NotModified);
            CategorizedContentSearchStartersPkg second = mClient.GetCategorizedContentSearchStartersPkg2(null, ContentSeed.Kiosk, null, null, "CA", package.VersionToken);
            Assert.False(second.NotModified);
            Assert.Single(second.SearchStarters);
        }

        #endregion

        #region Rules and faults

        [Fact]
        public void FiltersOfOneGroupingAreAlternativesOfTwoBothHold()
        {
            // Two Group6 terms are alternatives, giving C1, C2 and C3. Terms of different
            // groupings must all hold: only C3 is both S4-Summer and a card, despite the lower
            // case and spaces. Width=5.0 matches the width 5 stamped on every card.
            Assert.Equal(3, mClient.GetContent(null, "en_US", "Group6=S4-Winter,Group6.S4-Summer," + Seeded, 0, 0).ContentCount);
            Assert.Equal(1, mClient.GetContent(null, "en_US", "CONTENT_GENDER=S4-Summer, Usage=cards ," + Seeded, 0, 0).ContentCount);
            Assert.Equal(4, mClient.GetContent(null, "en_US", "Width=5.0,Usage=Cards," + Seeded, 0, 0).ContentCount);
        }

        [Fact]
        public void TheAtHomeSortOfGetContentForDesignsLeavesTheCachedPageAsStored()
        {
            // The sort returns popularities in descending order with the part below 65536 dropped:
            // 196609 becomes 196608, 131072 stays, and 65541 becomes 65536.
            ContentSeed.SeedAtHomeDesign(65541, 196609, 131072);
            ContentResults sorted = mClient.GetContentForDesigns(null, new[] { "S12-D" }, null, null, "en_US", "ENHANCEMENT=S12-Greet", 0, 0);
            Assert.Equal(new[] { 196608, 131072, 65536 }, sorted.Contents.Select(c => c.Popularity).ToArray());
            // A later plain query still returns the stored values in stored order, so the sort
            // must not alter the cached objects.
            ContentResults stored = mClient.GetContent(null, "en_US", "ENHANCEMENT=S12-Greet,LAYOUT=S12-D", 0, 0);
            Assert.Equal(new[] { 65541, 196609, 131072 }, stored.Contents.Select(c => c.Popularity).ToArray());
        }

        [Fact]
        public void PagesPastTheEndAreEmptyAndZeroMeansAll()
        {
            // Offset 9 is past the four cards: the total stays 4 and the page is empty. Size 0
            // returns all four.
            ContentResults past = mClient.GetContent(null, "en_US", SeededCards, 9, 2);
            Assert.Equal(4, past.ContentCount);
            Assert.Empty(past.Contents);
            Assert.Equal(4, mClient.GetContent(null, "en_US", SeededCards, 0, 0).Contents.Count);
        }

        [Fact]
        public void BadInputsRaiseTheirFaults()
        {
            // Similar bad inputs map to different codes per operation. A negative offset gives one
            // code in GetContent and another in GetContentForSearchOptions. A bad Width value
            // gives BAD_FILTER_SPECIFICATION in GetContent but INVALID_FILTER in GetGroups.
            Assert.Equal(ErrorCode.LanguageNotSupported, FaultOf(() => mClient.GetContent(null, "xx_YY", SeededCards, 0, 1)));
            Assert.Equal(ErrorCode.INVALID_STARTING_INDEX_FOR_RETURNING_RESULTS, FaultOf(() => mClient.GetContent(null, "en_US", SeededCards, -1, 1)));
            Assert.Equal(ErrorCode.InvalidOffset, FaultOf(() => mClient.GetContentForSearchOptions(null, new SearchOptions(), -1, 1)));
            // A missing "=", an unknown filter name, an empty value and an unknown language all
            // fail to compile the filter list.
            foreach (string bad in new[] { "Usage", "Nope=1", "Usage=", "Language=xx" })
            {
                Assert.Equal(ErrorCode.FilterListCompileFailed, FaultOf(() => mClient.GetContent(null, "en_US", bad, 0, 1)));
            }
            Assert.Equal(ErrorCode.BAD_FILTER_SPECIFICATION, FaultOf(() => mClient.GetContent(null, "en_US", "Width=wide", 0, 1)));
            Assert.Equal(ErrorCode.INVALID_FILTER, FaultOf(() => mClient.GetGroups(null, "en_US", "Width=wide", "Usage")));
            Assert.Equal(ErrorCode.InvalidInput, FaultOf(() => mClient.GetContentForSearchOptions(null, new SearchOptions { Filters = "Nope=1" }, 0, 1)));
            Assert.Equal(ErrorCode.NULL_CALENDAR_ID, FaultOf(() => mClient.GetCalendar("", "en_US")));
            Assert.Equal(ErrorCode.ContentIdMissing, FaultOf(() => mClient.GetContentClassifications("", "en_US")));
        }

        [Fact]
        public void UnknownContentAndDesignTypesRaiseTheirFaults()
        {
            // An unknown id faults in both info and theme reads. The unknown design type "Poster"
            // gives different codes in GetEmptyDesigns and GetContentForDesignWithSearchOptions.
            Assert.Equal(ErrorCode.CONTENT_ID_NOT_RECOGNIZED, FaultOf(() => mClient.GetContentInfo("S4-Nothing", "en_US")));
            Assert.Equal(ErrorCode.CONTENT_ID_NOT_RECOGNIZED, FaultOf(() => mClient.GetTheme("S4-Nothing", "en_US")));
            Assert.Equal(ErrorCode.InvalidDesignType, FaultOf(() => mClient.GetEmptyDesigns(null, "Poster", "en_US", 0, 1)));
            Assert.Equal(ErrorCode.DESIGN_TYPE_NOT_RECOGNIZED, FaultOf(() => mClient.GetContentForDesignWithSearchOptions(null, new SearchOptions(), "Poster", "S4-D1", 0, 1)));
            Assert.Equal(ErrorCode.InvalidFilter, FaultOf(() => mClient.GetContentForDesignWithSearchOptions(null, new SearchOptions { Filters = "Nope=1" }, "LAYOUT", "S4-D1", 0, 1)));
        }

        #endregion
    }
}
