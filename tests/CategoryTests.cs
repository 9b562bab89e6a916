/*
 * Exercises the content category operations of the service client end to end: categories, the
 * submitter rows that tie a submitter id to a category, and the cross-reference rows that link a
 * category to a search starter. Each test creates its own categories under names made distinct by
 * Unique, so tests and runs sharing one database do not collide. The three lookup helpers read the
 * data back, and each test ends by checking the fault that bad input raises. Search starters come
 * from SearchStarterTests.NewStarter and are passed in the "Id -- Name" form that Ref builds.
 */
using System;
using System.Linq;
using System.ServiceModel;
using RpContentServiceImpl;
using Velneto.RetailPlatform.ContentService;
using VelnetoRSSWebServicesSchema;
using Xunit;
using SD = Velneto.RetailPlatform.BusinessObjects;

namespace Tests
{
    /// <summary>
    /// Joining the "Service" collection makes xUnit hand each test the shared ServiceFixture and
    /// run these tests one at a time with the other classes of that collection.
    /// </summary>
    [Collection("Service")]
    public class CategoryTests
    {
        readonly IContentServiceImpl Client;

        public CategoryTests(ServiceFixture service)
        {
            Client = service.Client;
        }

        /// <summary>
        /// Appends the first 8 hex digits of a new GUID to the prefix, so names differ from test to
        /// test and from run to run.
        /// </summary>
        internal static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>
        /// Builds the "Id -- Name" reference the search starter calls take; the create and update
        /// tests expect a bare name, or an id paired with another starter's name, to fault.
        /// </summary>
        internal static string Ref(VelnetoRSSWebServicesSchema.ContentSearchStarter starter) => starter.Id + " -- " + starter.Name;

        /// <summary>
        /// Puts German among the languages of the Translation table.
        /// </summary>
        internal static void SeedTranslation()
        {
            using (var db = new SD.DLXEntities())
            {
                db.Translations.AddObject(new SD.Translation { LookupKey = "Seed", LanguageCode = (int)SD.LanguageCode.de_DE, Text = "Saat" });
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Reads every en_US category, from 0 with int.MaxValue as the count, and picks the one
        /// with this id; SingleOrDefault gives null once it is gone, which the delete test checks.
        /// </summary>
        ContentCategory Category(int id) => Client.GetContentCategories("en_US", 0, int.MaxValue, null).SingleOrDefault(c => c.Id == id);

        ContentCategorySubmitter[] Submitters(string submitterId) => Client.GetCategoriesForSubmitter(submitterId, "en_US", 0, 10, null).ToArray();

        /// <summary>
        /// Passes no country unless one is given; the create test passes "US" and "FR" to compare
        /// the rows each returns.
        /// </summary>
        CategorySSXRef[] Links(string category, string country = null) => Client.GetContentCategoriesSearchStartersXRef(category, null, country, 0, 10, null);

        [Fact]
        public void CreateContentCategoryAndGetContentCategories()
        {
            // German must be among the Translation table's languages before the creates, because
            // the de_DE check below depends on it.
            SeedTranslation();
            var first = Client.CreateContentCategory(Unique("CatA"));
            var second = Client.CreateContentCategory(Unique("CatB"));
            Assert.Equal(first.CategoryName, Category(first.Id).CategoryName);
            Assert.Equal(second.CategoryName, Category(second.Id).CategoryName);
            // With 1 and 1 as the paging arguments exactly one row must come back, and the two
            // creates above guarantee there are rows to page through.
            Assert.Single(Client.GetContentCategories("en_US", 1, 1, null));
            using (var db = new SD.DLXEntities())
            {
                // Creating a category is expected to add a de_DE Translation row keyed by the
                // category name, whose text is that same name.
                Assert.Equal(first.CategoryName, db.Translations.Single(t => t.LookupKey == first.CategoryName && t.LanguageCode == (int)SD.LanguageCode.de_DE).Text);
            }
            // An unknown language code faults with LanguageNotSupported in the ContentFault
            // detail.
            var fault = Assert.Throws<FaultException<ContentFault>>(() => Client.GetContentCategories("xx_YY", 0, 1, null));
            Assert.Equal(ErrorCode.LanguageNotSupported, fault.Detail.ErrCode);
        }

        [Fact]
        public void UpdateContentcategoryRenamesTheCategory()
        {
            var category = Client.CreateContentCategory(Unique("Old"));
            var renamed = Client.UpdateContentcategory(new ContentCategory { Id = category.Id, CategoryName = Unique("New") });
            Assert.Equal(renamed.CategoryName, Category(category.Id).CategoryName);
            // Renaming an id that does not exist, -1 here, is expected to fault with
            // InternalError.
            var fault = Assert.Throws<FaultException<ContentFault>>(() => Client.UpdateContentcategory(new ContentCategory { Id = -1 }));
            Assert.Equal(ErrorCode.InternalError, fault.Detail.ErrCode);
        }

        [Fact]
        public void DeleteContentCategoryRemovesItAndItsLinks()
        {
            var category = Client.CreateContentCategory(Unique("Gone"));
            var submitter = Client.CreateContentCategorySubmitter(true, 1, Unique("S"), category.CategoryName, 0);
            // The category gets one submitter row and one search starter link before the delete,
            // so the checks below can show that the delete removes both along with the category.
            Client.CreateContentCategorySearchStarter(true, true, 1, category.CategoryName, Ref(SearchStarterTests.NewStarter(Client, "DelCat")), null);
            Client.DeleteContentCategory(category.Id.ToString());
            Assert.Null(Category(category.Id));
            Assert.Empty(Submitters(submitter.SubmitterId));
            Assert.Empty(Links(category.CategoryName));
            // Assert.Throws matches the exact type, so a second delete must raise a plain
            // FaultException, not the FaultException<ContentFault> the other tests expect.
            Assert.Throws<FaultException>(() => Client.DeleteContentCategory(category.Id.ToString()));
        }

        [Fact]
        public void CreateContentCategorySubmitterAndGetCategoriesForSubmitter()
        {
            string submitterId = Unique("Sub");
            var first = Client.CreateContentCategory(Unique("C1"));
            var second = Client.CreateContentCategory(Unique("C2"));
            var created = Client.CreateContentCategorySubmitter(true, 2, submitterId, first.CategoryName, 0);
            Assert.Equal(first.Id, created.ContentCategories.Single().Id);
            Client.CreateContentCategorySubmitter(false, 1, submitterId, second.CategoryName, 0);
            var listed = Submitters(submitterId);
            // Rows come back by sort order. The second category's row, at sort order 1 and
            // disabled, comes before the first's, at 2 and enabled. Each row is flattened into
            // name, flag.
            Assert.Equal(new object[] { second.CategoryName, false, first.CategoryName, true }, listed.SelectMany(s => new object[] { s.ContentCategories.Single().CategoryName, s.IsEnabled }));
            // A category name that was never created makes the submitter create fault.
            Assert.Throws<FaultException>(() => Client.CreateContentCategorySubmitter(true, 1, submitterId, Unique("None"), 0));
        }

        [Fact]
        public void UpdateContentCategorySubmitterMovesTheRow()
        {
            var first = Client.CreateContentCategory(Unique("From"));
            var second = Client.CreateContentCategory(Unique("To"));
            var row = Client.CreateContentCategorySubmitter(true, 1, Unique("Sub"), first.CategoryName, 0);
            string moved = Unique("Moved");
            // Moves the row to a new submitter id, sort order 7, disabled, and the second
            // category. The row keeps its id, which the check below compares.
            Client.UpdateContentCategorySubmitter(row.Id, false, 7, moved, second.CategoryName, 0);
            var stored = Submitters(moved).Single();
            Assert.Equal(new object[] { row.Id, 7, false, second.Id }, new object[] { stored.Id, stored.SortOrder, stored.IsEnabled, stored.ContentCategories.Single().Id });
            // Nothing is left under the old submitter id once the row has moved.
            Assert.Empty(Submitters(row.SubmitterId));
            Assert.Throws<FaultException>(() => Client.UpdateContentCategorySubmitter(-1, true, 1, moved, second.CategoryName, 0));
        }

        [Fact]
        public void DeleteContentCategorySubmitterRemovesTheRow()
        {
            var category = Client.CreateContentCategory(Unique("Cat"));
            var row = Client.CreateContentCategorySubmitter(true, 1, Unique("Sub"), category.CategoryName, 0);
            Client.DeleteContentCategorySubmitter(row.Id);
            Assert.Empty(Submitters(row.SubmitterId));
            Assert.Throws<FaultException>(() => Client.DeleteContentCategorySubmitter(row.Id));
        }

        [Fact]
        public void GetCurrentlyDefinedSubmitterIdsListsEachSubmitterOnce()
        {
            var category = Client.CreateContentCategory(Unique("Cat"));
            string first = Unique("A"), second = Unique("B");
            Client.CreateContentCategorySubmitter(true, 1, first, category.CategoryName, 0);
            Client.CreateContentCategorySubmitter(true, 2, first, category.CategoryName, 0);
            Client.CreateContentCategorySubmitter(true, 3, second, category.CategoryName, 0);
            var ids = Client.GetCurrentlyDefinedSubmitterIds();
            // Submitter first has two rows yet must appear exactly once; Assert.Single with a
            // value counts the matches of that value.
            Assert.Single(ids, first);
            Assert.Single(ids, second);
        }

        [Fact]
        public void CreateContentCategorySearchStarterAndGetTheXRefs()
        {
            var category = Client.CreateContentCategory(Unique("X"));
            var us = SearchStarterTests.NewStarter(Client, "Us", "US");
            var all = SearchStarterTests.NewStarter(Client, "All");
            // Links the US starter at sort order 3 with the second flag true, which reads back as
            // IsEnabledAfterRollOff; the reply holds that one starter and one category.
            var created = Client.CreateContentCategorySearchStarter(true, true, 3, category.CategoryName, Ref(us), null);
            Assert.Equal(new[] { us.Name, category.CategoryName }, new[] { created.SearchStarters.Single().Name, created.ContentCategories.Single().CategoryName });
            Client.CreateContentCategorySearchStarter(true, false, 2, category.CategoryName, Ref(all), null);

            var listed = Links(category.CategoryName, "US");
            // With country US both links show, ordered by sort order: the All link at 2 before the
            // US link at 3. Their roll-off flags follow as false, true.
            Assert.Equal(new[] { all.Name, us.Name }, listed.Select(x => x.SearchStarters.Single().Name));
            Assert.Equal(new[] { false, true }, listed.Select(x => x.IsEnabledAfterRollOff));
            // With FR only the All starter, made without a country argument, comes back.
            Assert.Equal(all.Name, Links(category.CategoryName, "FR").Single().SearchStarters.Single().Name);
            // A bare name without the "Id -- " part is rejected.
            Assert.Throws<FaultException>(() => Client.CreateContentCategorySearchStarter(true, true, 1, category.CategoryName, us.Name, null));
        }

        [Fact]
        public void UpdateContentCategorySearchStarterRelinksTheRow()
        {
            var from = Client.CreateContentCategory(Unique("From"));
            var to = Client.CreateContentCategory(Unique("To"));
            var first = SearchStarterTests.NewStarter(Client, "First");
            var second = SearchStarterTests.NewStarter(Client, "Second");
            var link = Client.CreateContentCategorySearchStarter(true, true, 1, from.CategoryName, Ref(first), null);
            // Relinks the row to the other category and the second starter, with sort order 5 and
            // disabled; the id must stay the same.
            Client.UpdateContentCategorySearchStarter(link.Id, false, false, 5, to.CategoryName, Ref(second), null);
            var stored = Links(to.CategoryName).Single();
            Assert.Equal(new object[] { link.Id, 5, false, second.Name }, new object[] { stored.Id, stored.SortOrder, stored.IsEnabled, stored.SearchStarters.Single().Name });
            Assert.Empty(Links(from.CategoryName));
            Assert.Throws<FaultException>(() => Client.UpdateContentCategorySearchStarter(link.Id, true, true, 1, to.CategoryName, first.Id + " -- " + second.Name, null));
        }

        [Fact]
        public void DeleteContentCategorySearchStarterRemovesTheLink()
        {
            var category = Client.CreateContentCategory(Unique("Cat"));
            var link = Client.CreateContentCategorySearchStarter(true, true, 1, category.CategoryName, Ref(SearchStarterTests.NewStarter(Client, "Linked")), null);
            Client.DeleteContentCategorySearchStarter(link.Id.ToString());
            Assert.Empty(Links(category.CategoryName));
            Assert.Throws<FaultException>(() => Client.DeleteContentCategorySearchStarter(link.Id.ToString()));
        }
    }
}
