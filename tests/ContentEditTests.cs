/*
 * Tests the single content edit operations of the service over SOAP, one operation per test, on
 * rows that EditSeed writes to the database directly. EditSeed seeds groups, retail sites and
 * countries once, then hands each caller three fresh Cards rows. EditTwo applies an edit to the
 * first two rows and checks the edit's reply, a later GetContentInfo, that the third row differs,
 * and that ContentJobStatus reports the job done. The last two tests check which edits expire
 * cached pages, and the fault codes and job status that bad edits produce.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using RpContentServiceImpl;
using Velneto.RetailPlatform.BusinessObjects;
using Velneto.RetailPlatform.ContentService;
using VelnetoRSSWebServicesSchema;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Content rows for the edit tests, Class Seed5, named "S5-": once per run the rows of an
    /// earlier run go and groups S5-Winter, S5-Summer, S5-Spring, retail sites S5-Site1, S5-Site2
    /// and countries FR, DE (if missing) are made; each test makes its own content.
    /// </summary>
    public static class EditSeed
    {
        /// <summary>
        /// The identifiers that the GROUP6 and linked classification edits below add and remove.
        /// </summary>
        public static readonly string[] Groups = { "S5-Winter", "S5-Summer", "S5-Spring" };
        /// <summary>
        /// Counter behind the generated ids. It only grows within a process, so the first Content
        /// call yields "S5-1" to "S5-3" and the next "S5-4" to "S5-6".
        /// </summary>
        static int mCount;
        /// <summary>
        /// Lazy runs the seeding at most once per process, on the first read of Value, so every
        /// later test reuses the same groups, sites and countries.
        /// </summary>
        static readonly Lazy<bool> mSeeded = new Lazy<bool>(() =>
        {
            // Clears what an earlier run left under "S5-" before the same identifiers are added
            // again.
            ContentSeed.Clear("S5-");
            using (var db = new DLXEntities())
            {
                foreach (string group in Groups)
                {
                    db.Groups.AddObject(new Group { Identifier = group, Active = true, CreatedAt = DateTime.UtcNow });
                }
                db.RetailSites.AddObject(new RetailSite { Identifier = "S5-Site1", CreatedAt = DateTime.UtcNow });
                db.RetailSites.AddObject(new RetailSite { Identifier = "S5-Site2", CreatedAt = DateTime.UtcNow });
                // FR and DE are added only when no country has that Code2, each with language
                // "fr_FR"; an existing row is left as it is.
                foreach (string code in new[] { "FR", "DE" }.Where(c => !db.Country.Any(k => k.Code2 == c)))
                {
                    db.Country.AddObject(new DlxCountry { Code2 = code, Languages = "fr_FR" });
                }
                db.SaveChanges();
            }
            return true;
        });

        /// <summary>
        /// Three new Cards rows of Class Seed5; the edits change the first two.
        /// </summary>
        public static string[] Content()
        {
            // Reading Value forces the one-time seeding before any content row is added.
            _ = mSeeded.Value;
            string[] ids = Enumerable.Range(1, 3).Select(i => "S5-" + ++mCount).ToArray();
            using (var db = new DLXEntities())
            {
                foreach (string id in ids)
                {
                    // The row AddContent returns gets Class Seed5, which the "Class=Seed5" filter
                    // in the cache test relies on.
                    ContentSeed.AddContent(db, id, "Cards").Class = "Seed5";
                }
                db.SaveChanges();
            }
            return ids;
        }

        public static string[] Group6(ContentDescription content)
        {
            // Null classifications count as none. The GROUP6 values come back sorted, so S5-Winter
            // and S5-Summer give S5-Summer then S5-Winter.
            return (content.ContentClassifications ?? new Data()).Where(d => d.Name == "GROUP6").Select(d => d.StringVal.Value).OrderBy(v => v).ToArray();
        }

        public static string[] Linked(ContentDescription content)
        {
            // Each linked pair becomes its "Name.Value" parts joined by "/", e.g.
            // "GROUP1.S5-Winter/GROUP2.S5-Summer", and the pairs are sorted; null gives an empty
            // array.
            return (content.ContentLinkedClassifications ?? new DataList()).Select(p => string.Join("/", p.Select(d => d.Name + "." + d.StringVal.Value))).OrderBy(v => v).ToArray();
        }

        public static string Status(Data status, string name)
        {
            Datum datum = status.FirstOrDefault(d => d.Name == name);
            // Gives null for a missing name, otherwise the string value, else the double as text,
            // else the bool as text, so an InProgress of false reads "False".
            return datum == null ? null : datum.StringVal != null ? datum.StringVal.Value : datum.DoubleVal != null ? datum.DoubleVal.Value.ToString() : datum.BoolVal.Value.ToString();
        }

        public static ErrorCode FaultOf(Action call)
        {
            // Assert.Throws matches the exact type, so only a FaultException<ContentFault> passes;
            // its ErrCode is returned for comparison.
            return Assert.Throws<FaultException<ContentFault>>(call).Detail.ErrCode;
        }
    }

    /// <summary>
    /// The single content edits over SOAP: each on two of three new rows.
    /// </summary>
    [Collection("Service")]
    public class ContentEditTests
    {
        readonly IContentServiceImpl mClient;

        public ContentEditTests(ServiceFixture service)
        {
            mClient = service.Client;
        }

        /// <summary>
        /// Runs prepare on three new rows and the edit on the first two: its reply and a later
        /// GetContentInfo show the value read gives expected, the third row does not, and the job
        /// is done.
        /// </summary>
        void EditTwo<T>(string job, Func<string, ContentResults> edit, Func<ContentDescription, T> read, T expected, string language = "en_US", Action<string> prepare = null)
        {
            string[] ids = EditSeed.Content();
            // Prepare also runs on the third row, so that row shows the state just before the
            // edit.
            Array.ForEach(ids, prepare ?? (id => { }));
            foreach (string id in ids.Take(2))
            {
                // The edit's reply must hold exactly one content carrying the expected value, and
                // GetContentInfo in the given language must then show the same stored value.
                Assert.Equal(expected, read(edit(id).Contents.Single()));
                Assert.Equal(expected, read(mClient.GetContentInfo(id, language).Contents.Single()));
            }
            // The untouched third row must not have the value, which shows that the edit changed
            // only the row it was given.
            Assert.NotEqual(expected, read(mClient.GetContentInfo(ids[2], language).Contents.Single()));
            Data status = mClient.ContentJobStatus();
            // The job name is the one passed in with " done" appended, e.g. "Update Specific
            // Content Popularity done".
            Assert.Equal(job + " done", EditSeed.Status(status, "CurrentTask"));
            Assert.Equal("False", EditSeed.Status(status, "InProgress"));
        }

        #region Operations

        [Fact]
        public void UpdateContentPopularitySetsIt()
        {
            EditTwo("Update Specific Content Popularity", id => mClient.UpdateContentPopularity("en_US", id, 7), c => c.Popularity, 7);
        }

        [Fact]
        public void UpdateContentBulkAvailableSetsIt()
        {
            EditTwo("Update Specific Content Bulk Availability", id => mClient.UpdateContentBulkAvailable("en_US", id, true), c => c.BulkAvailable, true);
        }

        [Fact]
        public void UpdateContentRetailSitesReplacesThem()
        {
            // The sites are sorted before joining, so the order given in the call does not matter.
            EditTwo("Update Specific Content Retail Sites", id => mClient.UpdateContentRetailSites("en_US", id, new List<string> { "S5-Site2", "S5-Site1" }),
                c => string.Join(",", c.RetailSites.OrderBy(s => s)), "S5-Site1,S5-Site2");
        }

        [Fact]
        public void UpdateContentCountriesReplacesThem()
        {
            // "fr" is expected back as "FR", so after sorting the result reads "DE,FR".
            EditTwo("Update Specific Content Countries", id => mClient.UpdateContentCountries("en_US", id, new List<string> { "fr", "DE" }),
                c => string.Join(",", c.Countries.OrderBy(s => s)), "DE,FR");
        }

        [Fact]
        public void UpdateContentTranslationNamesItInTheLanguage()
        {
            // Both the edit and the read use de_DE, so LocalizedName is the German name just set.
            EditTwo("Update Specific Content Translation", id => mClient.UpdateContentTranslation("de_DE", id, "de_DE", "Karte"), c => c.LocalizedName, "Karte", "de_DE");
        }

        [Fact]
        public void AddContentClassificationAddsTheGroup()
        {
            EditTwo("Add Specific Content Attribute", id => mClient.AddContentClassification("en_US", id, "GROUP6", "S5-Spring"),
                c => string.Join(",", EditSeed.Group6(c)), "S5-Spring");
        }

        [Fact]
        public void RemoveContentClassificationTakesOneGroupOff()
        {
            // Prepare gives every row S5-Winter and S5-Summer. Removing Winter from the first two
            // leaves "S5-Summer", while the third keeps "S5-Summer,S5-Winter".
            EditTwo("Remove Specific Content Attribute", id => mClient.RemoveContentClassification("all", id, "GROUP6", "S5-Winter"),
                c => string.Join(",", EditSeed.Group6(c)), "S5-Summer", prepare: id =>
                {
                    mClient.AddContentClassification("all", id, "GROUP6", "S5-Winter");
                    mClient.AddContentClassification("all", id, "GROUP6", "S5-Summer");
                });
        }

        [Fact]
        public void AddContentLinkedClassificationAddsThePair()
        {
            EditTwo("Add Specific Content Linked Attribute", id => mClient.AddContentLinkedClassification("en_US", id, "GROUP1", "S5-Winter", "GROUP2", "S5-Summer"),
                c => string.Join(",", EditSeed.Linked(c)), "GROUP1.S5-Winter/GROUP2.S5-Summer");
        }

        [Fact]
        public void RemoveContentLinkedClassificationTakesOnePairOff()
        {
            // Prepare links Winter to both Summer and Spring. Removing the Summer pair leaves the
            // Spring one, while the third row keeps both pairs.
            EditTwo("Remove Specific Content Linked Attribute", id => mClient.RemoveContentLinkedClassification("en_US", id, "GROUP1", "S5-Winter", "GROUP2", "S5-Summer"),
                c => string.Join(",", EditSeed.Linked(c)), "GROUP1.S5-Winter/GROUP2.S5-Spring", prepare: id =>
                {
                    mClient.AddContentLinkedClassification("en_US", id, "GROUP1", "S5-Winter", "GROUP2", "S5-Summer");
                    mClient.AddContentLinkedClassification("en_US", id, "GROUP1", "S5-Winter", "GROUP2", "S5-Spring");
                });
        }

        [Fact]
        public void RefreshContentUpdatedAtSetsItNow()
        {
            // Starting the window one second early gives slack for timestamps that land just
            // before this clock reading.
            DateTime before = DateTime.UtcNow.AddSeconds(-1);
            EditTwo("Refresh Specific Content Updated At", id => mClient.RefreshContentUpdatedAt("en_US", id),
                c => c.UpdatedAt != null && c.UpdatedAt.Value >= before && c.UpdatedAt.Value <= DateTime.UtcNow, true);
        }

        [Fact]
        public void UpdateContentExpirationDateSetsIt()
        {
            var date = new DateTime(2031, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            // ExpiresAt is read as a nullable DateTime so that it compares directly with the fixed
            // UTC date.
            EditTwo("Update Specific Content Expiration Date", id => mClient.UpdateContentExpirationDate("en_US", id, date),
                c => c.ExpiresAt == null ? (DateTime?)null : c.ExpiresAt.Value, date);
        }

        #endregion

        #region Rules and error paths

        [Fact]
        public void EditsExpireTheCachedPagesOfTheirUsageAsTheCodeDoes()
        {
            string[] ids = EditSeed.Content();
            // Picks the first row from the Usage=Cards, Class=Seed5 page that GetContent returns
            // with no submitter.
            Func<ContentDescription> page = () => mClient.GetContent(null, "en_US", "Usage=Cards,Class=Seed5", 0, 0).Contents.Single(c => c.Id == ids[0]);
            Assert.Equal(0, page().Popularity);
            mClient.UpdateContentPopularity("en_US", ids[0], 5);
            // The popularity edit is expected to leave the cached page as it was, still showing 0.
            Assert.Equal(0, page().Popularity);
            mClient.UpdateContentBulkAvailable("en_US", ids[0], true);
            // The bulk availability edit expires the page, so the next read shows both the earlier
            // popularity of 5 and the bulk flag.
            Assert.Equal(5, page().Popularity);
            Assert.True(page().BulkAvailable);
        }

        [Fact]
        public void BadEditsGetTheFaultsTheCodeRaisesAndEndTheJob()
        {
            string id = EditSeed.Content()[0];
            // An add under FLAVOR faults with ContentAttributeInvalid and leaves the job marked
            // failed, with ExtraInfo starting "UnrecognizedClassification".
            Assert.Equal(ErrorCode.ContentAttributeInvalid, EditSeed.FaultOf(() => mClient.AddContentClassification("en_US", id, "FLAVOR", "S5-Winter")));
            Assert.Equal("Add Specific Content Attribute failed", EditSeed.Status(mClient.ContentJobStatus(), "CurrentTask"));
            Assert.StartsWith("UnrecognizedClassification", EditSeed.Status(mClient.ContentJobStatus(), "ExtraInfo"));
            Assert.Equal(ErrorCode.ContentAttributeUnrecognized, EditSeed.FaultOf(() => mClient.RemoveContentClassification("en_US", id, "GROUP6", "S5-Nothing")));
            Assert.Equal(ErrorCode.ContentSubAttributeUnrecognized, EditSeed.FaultOf(() => mClient.AddContentLinkedClassification("en_US", id, "GROUP1", "S5-Winter", "GROUP2", "S5-Nothing")));
            Assert.Equal(ErrorCode.CONTENT_ID_NOT_RECOGNIZED, EditSeed.FaultOf(() => mClient.UpdateContentExpirationDate("en_US", "S5-Nothing", null)));
            // An unknown country code, "XX", faults with UNSPECIFIED.
            Assert.Equal(ErrorCode.UNSPECIFIED, EditSeed.FaultOf(() => mClient.UpdateContentCountries("en_US", id, new List<string> { "XX" })));
            Assert.Equal(ErrorCode.InvalidPopularityValue, EditSeed.FaultOf(() => mClient.UpdateContentPopularity("en_US", id, -1)));
            Assert.Equal(ErrorCode.InvalidTranslation, EditSeed.FaultOf(() => mClient.UpdateContentTranslation("en_US", id, "de_DE", "")));
            // None of the failed edits above left a GROUP6 value on the row.
            Assert.Empty(EditSeed.Group6(mClient.GetContentInfo(id, "en_US").Contents[0]));

            // These five edits must fault with InvalidContentId when the content id is empty.
            var user = new Func<string, ContentResults>[]
            {
                i => mClient.UpdateContentPopularity("en_US", i, 1), i => mClient.UpdateContentBulkAvailable("en_US", i, true),
                i => mClient.UpdateContentRetailSites("en_US", i, new List<string>()), i => mClient.UpdateContentCountries("en_US", i, new List<string>()),
                i => mClient.UpdateContentTranslation("en_US", i, "de_DE", "x")
            };
            // These six edits must fault with NullContentId for the same empty id.
            var application = new Func<string, ContentResults>[]
            {
                i => mClient.AddContentClassification("en_US", i, "GROUP6", "S5-Winter"), i => mClient.RemoveContentClassification("en_US", i, "GROUP6", "S5-Winter"),
                i => mClient.AddContentLinkedClassification("en_US", i, "GROUP1", "S5-Winter", "GROUP2", "S5-Summer"),
                i => mClient.RemoveContentLinkedClassification("en_US", i, "GROUP1", "S5-Winter", "GROUP2", "S5-Summer"),
                i => mClient.RefreshContentUpdatedAt("en_US", i), i => mClient.UpdateContentExpirationDate("en_US", i, null)
            };
            Assert.All(user, edit => Assert.Equal(ErrorCode.InvalidContentId, EditSeed.FaultOf(() => edit(""))));
            Assert.All(application, edit => Assert.Equal(ErrorCode.NullContentId, EditSeed.FaultOf(() => edit(""))));
        }

        #endregion
    }
}
