/*
 * Checks the service's search starter operations, along with the search options built from a
 * starter, through the shared client. Each test creates its own starters through NewStarter, whose
 * names are made unique by CategoryTests.Unique, so tests do not depend on rows from other tests
 * or runs. Changes are read back through GetRawContentSearchStarters; Raw picks one starter by id.
 * The script test also links starters to categories and submitters, then inspects the SQL file and
 * the mail the service writes.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.ServiceModel;
using RpContentServiceImpl;
using Velneto.RetailPlatform.ContentService;
using Velneto.RetailPlatform.ContentService.ServiceRef;
using Xunit;
using ContentSearchStarter = VelnetoRSSWebServicesSchema.ContentSearchStarter;

namespace Tests
{
    /// <summary>
    /// Shares the Service collection's host and client with the other test classes.
    /// </summary>
    [Collection("Service")]
    public class SearchStarterTests
    {
        readonly IContentServiceImpl Client;

        public SearchStarterTests(ServiceFixture service)
        {
            Client = service.Client;
        }

        /// <summary>
        /// Creates a starter with a unique name (prefix + run id) through the service.
        /// </summary>
        internal static ContentSearchStarter NewStarter(IContentServiceImpl client, string prefix, string countries = null, string filters = "Usage=Cards")
        {
            // Fixed values: a glyph path with a space, short and long text file names, roll-on day
            // "10", an empty roll-off day, display and description text. Filters default to
            // Usage=Cards and countries to none.
            return client.CreateContentSearchStarter(CategoryTests.Unique(prefix), filters, "en_US",
                "glyphs/a b.png", "short.txt", "long.txt", countries, "10", "", "Display", "Description");
        }

        /// <summary>
        /// Null when no starter has the id, as after a delete.
        /// </summary>
        ContentSearchStarter Raw(string id) => Client.GetRawContentSearchStarters().SingleOrDefault(s => s.Id == id);

        [Fact]
        public void CreateContentSearchStarterStoresTheRowAndItsCountries()
        {
            // The country list carries spaces and an empty entry.
            var created = NewStarter(Client, "Create", " US, ,CA");
            // The space in the glyph path comes back as %20, the roll-on day and empty roll-off
            // are kept, and ShortDescTextFile is null although short.txt was given.
            Assert.Equal(new[] { "glyphs/a%20b.png", "10", "", null }, new[] { created.GlyphURL, created.RollOnDayOfYear, created.RollOffDayOfYear, created.ShortDescTextFile });
            // Spaces are trimmed and the empty entry dropped, leaving US then CA.
            Assert.Equal(new[] { "US", "CA" }, created.Countries.Select(c => c.CountryCode));
            // A roll-on day that is not a number, such as "tenth", faults.
            Assert.Throws<FaultException>(() => Client.CreateContentSearchStarter("x", "", "", "g", "", "", "", "tenth", "", "", ""));
        }

        [Fact]
        public void GetRawContentSearchStartersListsWhatWasCreated()
        {
            var first = NewStarter(Client, "RawA");
            var second = NewStarter(Client, "RawB", "DE");
            var raw = Client.GetRawContentSearchStarters();
            var a = raw.Single(s => s.Id == first.Id);
            // A starter created without countries lists the single code ALL and is enabled.
            Assert.Equal(new[] { first.Name, "ALL", "True" }, new[] { a.Name, a.Countries.Single().CountryCode, a.IsEnabled });
            Assert.Equal("DE", raw.Single(s => s.Id == second.Id).Countries.Single().CountryCode);
        }

        [Fact]
        public void UpdateContentSearchStarterChangesFieldsAndCountries()
        {
            var starter = NewStarter(Client, "Update", "US");
            starter.Name += "x";
            // Written in upper case; it reads back as False.
            starter.IsEnabled = "FALSE";
            starter.RollOnDayOfYear = "";
            // Replaces the stored US country with FR.
            starter.Countries = new VelnetoRSSWebServicesSchema.Countries { new VelnetoRSSWebServicesSchema.Country { CountryCode = "FR" } };
            Client.UpdateContentSearchStarter(starter);

            var stored = Raw(starter.Id);
            Assert.Equal(new[] { starter.Name, "False", "", "FR" }, new[] { stored.Name, stored.IsEnabled, stored.RollOnDayOfYear, stored.Countries.Single().CountryCode });

            // An id that matches no stored row faults with FAULTED.
            starter.Id = "x";
            var fault = Assert.Throws<FaultException<ContentFault>>(() => Client.UpdateContentSearchStarter(starter));
            Assert.Equal(ErrorCode.FAULTED, fault.Detail.ErrCode);
        }

        [Fact]
        public void DeleteContentSearchStarterRemovesTheRow()
        {
            var starter = NewStarter(Client, "Delete", "US,CA");
            Client.DeleteContentSearchStarter(starter.Id);
            Assert.Null(Raw(starter.Id));
            // A second delete faults because the row is already gone.
            Assert.Throws<FaultException>(() => Client.DeleteContentSearchStarter(starter.Id));

            var linked = NewStarter(Client, "Linked", "US");
            var category = Client.CreateContentCategory("Links" + linked.Id);
            // Once a category links the starter, the delete faults and the starter's country row
            // remains.
            Client.CreateContentCategorySearchStarter(true, true, 1, category.CategoryName, CategoryTests.Ref(linked), null);
            Assert.Throws<FaultException>(() => Client.DeleteContentSearchStarter(linked.Id));
            Assert.Equal("US", Raw(linked.Id).Countries.Single().CountryCode);
        }

        [Fact]
        public void SetContentSearchStarterActivationStateStoresTheFlag()
        {
            var starter = NewStarter(Client, "Activate");
            Client.SetContentSearchStarterActivationState(starter.Id, false);
            Assert.Equal("False", Raw(starter.Id).IsEnabled);
            // An unknown id faults.
            Assert.Throws<FaultException>(() => Client.SetContentSearchStarterActivationState("-1", true));
        }

        [Fact]
        public void GetLanguagesListsTheLanguageEnum()
        {
            // The list equals the client Language enum's names in declaration order.
            Assert.Equal(Enum.GetNames(typeof(Language)), Client.GetLanguages());
        }

        [Fact]
        public void NewContentSearchStarterCollectionMapsEachInfo()
        {
            // The second info leaves everything except Name at its default.
            var infos = new[]
            {
                new ContentSearchStarterInfo { Name = "A", SearchFilterString = "Usage=Cards", Language = Language.fr_FR, RollOnDayOfYear = 3 },
                new ContentSearchStarterInfo { Name = "B" }
            };
            var mapped = Client.NewContentSearchStarterCollection(infos);
            // The Language value maps to its name and the int roll-on day to its string.
            Assert.Equal(new[] { "A", "Usage=Cards", "fr_FR", "3", "B" }, new[] { mapped[0].Name, mapped[0].Filters, mapped[0].Language, mapped[0].RollOnDayOfYear, mapped[1].Name });
            // A null collection maps to an empty one instead of faulting.
            Assert.Empty(Client.NewContentSearchStarterCollection(null));
        }

        [Fact]
        public void GenerateContentSearchStartersDatabaseScriptWritesAndMailsTheScript()
        {
            // Seeds the translation rows that the script's category insert picks up.
            CategoryTests.SeedTranslation();
            var starter = NewStarter(Client, "Script", "US");
            var category = Client.CreateContentCategory("ScriptCat" + starter.Id);
            // Two submitters are created. Only the one named in the script call's list, Kept, may
            // appear in the script.
            Client.CreateContentCategorySubmitter(true, 1, "Kept" + starter.Id, category.CategoryName, category.Id);
            Client.CreateContentCategorySubmitter(true, 2, "Dropped" + starter.Id, category.CategoryName, category.Id);
            Client.CreateContentCategorySearchStarter(true, false, 4, category.CategoryName, CategoryTests.Ref(starter), null);
            // Mail is delivered as files in a mail folder under the base directory. Counting them
            // first lets the test spot exactly one new message.
            string pickup = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mail");
            int mails = Directory.Exists(pickup) ? Directory.GetFiles(pickup).Length : 0;

            // The second argument is a comma-separated list of submitter names; "other" matches
            // none.
            Assert.True(Client.GenerateContentSearchStartersDatabaseScript("admin@example.org", "Kept" + starter.Id + ", other"));

            // The script lands at the configured path under the base directory.
            string script = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["DbScriptFilePath"]));
            // The starter's row: id, name, encoded glyph URL, two nulls, filters, 1, roll-on day
            // 10, null roll-off day, display and description text.
            Assert.Contains($"Values({starter.Id},'{starter.Name}','glyphs/a%20b.png',null,null,'Usage=Cards',1, 10, null, 'Display', 'Description')", script);
            Assert.Contains($",{starter.Id},'US')", script);
            Assert.Contains($"1,1,'Kept{starter.Id}',{category.Id})", script);
            Assert.DoesNotContain("Dropped" + starter.Id, script);
            Assert.Contains($"4,1,0,{category.Id},{starter.Id})", script);
            Assert.Contains($"N'{category.CategoryName}',1031,null,N'{category.CategoryName}',null)", script);
            // Rows that reference a starter or a category are deleted before it.
            Assert.Equal(new[] { "ContentCategorySearchStarterSchedule", "ContentSearchStarterCountry", "ContentCategorySubmitterIdXRef", "ContentCategorySearchStarterXRef", "ContentSearchStarter", "ContentCategory" },
                script.Split('\n').Where(l => l.StartsWith("DELETE FROM ContentCategory") || l.StartsWith("DELETE FROM ContentSearch")).Select(l => l.Substring(12).Trim()));
            // Exactly one mail was added.
            Assert.Equal(mails + 1, Directory.GetFiles(pickup).Length);
            Assert.Contains(Directory.GetFiles(pickup).Select(File.ReadAllText), m => m.Contains("To: admin@example.org") && m.Contains("Subject: Content Search Starters SQL Script"));
            // A null address makes the call return false rather than fault.
            Assert.False(Client.GenerateContentSearchStartersDatabaseScript(null, ""));
        }

        [Fact]
        public void CreateSearchOptionsTakesTheStartersFilters()
        {
            var starter = NewStarter(Client, "Options", filters: "Usage=Cards,Class=Birthday");
            // The culture is given as fr-FR with a hyphen, yet maps to Language.fr_FR. The options
            // copy the starter's filters.
            var options = Client.CreateSearchOptions("", "fr-FR", starter.Name, "Class");
            Assert.Equal(new[] { starter.Name, "Usage=Cards,Class=Birthday", "Class" }, new[] { options.SearchStarter, options.Filters, options.RefinementGroupsToReturn });
            Assert.Equal(Language.fr_FR, options.Language);

            // Once the starter is disabled, building options from it faults with UNSPECIFIED. An
            // unknown language code faults with LanguageNotSupported.
            Client.SetContentSearchStarterActivationState(starter.Id, false);
            var fault = Assert.Throws<FaultException<ContentFault>>(() => Client.CreateSearchOptions("", "en_US", starter.Name, null));
            Assert.Equal(ErrorCode.UNSPECIFIED, fault.Detail.ErrCode);
            fault = Assert.Throws<FaultException<ContentFault>>(() => Client.CreateSearchOptions("", "xx_YY", starter.Name, null));
            Assert.Equal(ErrorCode.LanguageNotSupported, fault.Detail.ErrCode);
        }

        [Fact]
        public void UpdateSearchOptionsChecksAndNormalizesTheFilters()
        {
            var starter = NewStarter(Client, "Refine");
            var options = Client.CreateSearchOptions("S1", "en_US", starter.Name, "Class");
            // Adds a lower-case filter with spaces around its parts.
            options.Filters += ", class = Birthday";
            options.RefinementGroupsToReturn = "class, Usage";
            var updated = Client.UpdateSearchOptions("S1", options);
            // Spaces are removed and names rewritten to one spelling: Usage becomes USAGE and
            // class becomes Class, in the filters and in the refinement groups alike.
            Assert.Equal(new[] { starter.Name, "USAGE=Cards,Class=Birthday", "Class,USAGE" }, new[] { updated.SearchStarter, updated.Filters, updated.RefinementGroupsToReturn });

            // A filter that is not a name=value pair faults with UNSPECIFIED.
            options.Filters = "Nonsense";
            var fault = Assert.Throws<FaultException<ContentFault>>(() => Client.UpdateSearchOptions("S1", options));
            Assert.Equal(ErrorCode.UNSPECIFIED, fault.Detail.ErrCode);
        }
    }
}
