/*
 * Tests GetMotif, the LayoutsMulti search result and ExexuteCDCTool through the shared service
 * client. Before every test the constructor rewrites the motifs XML file named by the MotifsFile
 * setting. SeedTexts refills the localization database that gives motifs and styles their names.
 * The layout test stores templates through Documents and runs a local layout endpoint for the
 * call, and the CDC tests run a short script and poll its log.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using Mono.Data.Sqlite;
using Newtonsoft.Json.Linq;
using RpContentServiceImpl;
using Stubs.StandIns;
using Velneto.RetailPlatform.Config;
using Velneto.RetailPlatform.ContentService;
using Velneto.RetailPlatform.KeyVaultAccessor;
using Velneto.RetailPlatform.VelnetoRSSTextAccessor;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Motifs, LayoutsMulti built through the layout endpoint, and the CDC tool.
    /// </summary>
    [Collection("Service")]
    public class MotifAndToolTests
    {
        const string Motifs = @"<Motifs>
  <Motif Id='Travel8'>
    <LayoutStyle Id='Travel8.Captions' SupportsCaption='true' RecommendsBorder='true' />
    <LayoutStyle Id='Travel8.Journal' SupportsJournal='true' RecommendsDropShadow='true' RecommendsDropShadowOrBorder='true' />
  </Motif>
  <Motif Id='Plain8'><LayoutStyle Id='Plain8.Full' /></Motif>
</Motifs>";

        readonly IContentServiceImpl mClient;

        public MotifAndToolTests(ServiceFixture service)
        {
            mClient = service.Client;
            // Travel8 has two styles with different flag sets, and Plain8 has one style with no
            // flags.
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["MotifsFile"]), Motifs);
        }

        /// <summary>The text database: en_US (default) and fr_FR; one style has no French name.</summary>
        static void SeedTexts()
        {
            string connectionString = ConfigurationManager.ConnectionStrings["SoaLocalizationText.ConnectionString"].ConnectionString;
            var accessor = new TextAccessor(false);
            // The accessor is closed again before the rows go in through a separate SQLite
            // connection.
            accessor.OpenDatabase(connectionString); // creates the tables
            accessor.CloseDatabase();

            var builder = new SqliteConnectionStringBuilder(connectionString);
            // SQLite resolves relative paths against the current directory, so the data source is
            // anchored to the base directory instead.
            builder.DataSource = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, builder.DataSource);
            using (var db = new SqliteConnection(builder.ConnectionString))
            using (var command = new SqliteCommand(
                "DELETE FROM TextLanguage; DELETE FROM LocalizedText;" +
                "INSERT INTO TextLanguage VALUES ('en_US', 1), ('fr_FR', 0);" +
                "INSERT INTO LocalizedText VALUES ('Motif.Travel8', 'en_US', 'Travel'), ('Motif.Travel8', 'fr_FR', 'Voyage')," +
                "('LayoutStyle.Travel8.Captions', 'en_US', 'Captions'), ('LayoutStyle.Travel8.Captions', 'fr_FR', 'Légendes')," +
                "('LayoutStyle.Travel8.Journal', 'en_US', 'Journal');", db))
            {
                db.Open();
                command.ExecuteNonQuery();
            }
        }

        [Fact]
        public void GetMotifNamesTheMotifAndItsStylesInTheLanguage()
        {
            SeedTexts();
            // Joins each style's id, name and five flags; SupportsJournal shows up as
            // TextBlocksSupported, and the Recommends attributes show up as the three Recommend
            // flags.
            string describe(VelnetoRSSWebServicesSchema.LayoutStyle s) => string.Join(" ", s.Id, s.Name, s.CaptionsSupported, s.TextBlocksSupported,
                s.RecommendBorders, s.RecommendDropShadows, s.RecommendBordersOrDropShadows);

            var motif = mClient.GetMotif("Travel8", "fr_FR");

            Assert.Equal("Voyage", motif.Name);
            // Légendes comes from fr_FR, while Journal falls back to en_US; attributes missing
            // from the XML read as False.
            Assert.Equal(new[] { "Travel8.Captions Légendes True False True False False", "Travel8.Journal Journal False True False True True" },
                motif.LayoutStyles.Select(describe));
            // An unsupported language (no German at all) gets the database's default.
            Assert.Equal("Travel", mClient.GetMotif("Travel8", "de_DE").Name);
        }

        [Fact]
        public void GetMotifFaultsForAMissingOrUnknownId()
        {
            // Both are parameter faults, but with different codes and messages.
            Documents.AssertFault(ErrorClass.Param, ErrorCode.MissingMotif, "null or empty motif id", () => mClient.GetMotif(null, "en_US"));
            Documents.AssertFault(ErrorClass.Param, ErrorCode.InvalidMotif, "unknown motif id", () => mClient.GetMotif("Nope8", "en_US"));
        }

        [Fact]
        public void GetSearchResultsBuildsLayoutsMultiThroughTheLayoutEndpoint()
        {
            // Builds one container, with a type, a user-layers flag and a size, for the page
            // templates below.
            object container(string type, bool userLayers, double w, double h) => new { Type = type, AcceptsUserLayers = userLayers, Location = new { W = w, H = h } };
            // The product template lists layout styles by page type, and each page type has a
            // PageTemplate document holding its containers.
            Documents.Store("ProductTemplate", "i8-built", new
            {
                LayoutStyles = new Dictionary<string, string[]> { ["FrontCover"] = new[] { "Travel8.Captions", "Plain8.Full" }, ["Standard"] = new[] { "Travel8.Journal" } }
            });
            Documents.Store("PageTemplate.FrontCover", "i8-built", new { Descriptor = "FrontCover", Containers = new[] { container("Side", true, 10, 10), container("Full", false, 500, 700) } });
            Documents.Store("PageTemplate.Standard", "i8-built", new { Descriptor = "Inside", Containers = new[] { container("Side", false, 10, 10), container("Side", true, 1000, 700) } });
            // The endpoint takes the key read from the key vault, and is stopped in finally before
            // any assert runs.
            string key = new KeyVaultAccessor().GetValue(Cfg.GetString("SOAPrivate", "KeyVaultName"), "CumulusAPIMSubscriptionId");
            var endpoint = new LayoutEndpointStandIn(key);
            endpoint.Start(ConfigurationManager.AppSettings["CreateDomainLayoutEndpointBaseUrl"]);
            JObject result;
            try
            {
                result = Documents.Json(mClient.GetSearchResults("LayoutsMulti", "i8-built", null, null, null));
            }
            finally
            {
                endpoint.Stop();
            }

            // Each layout: image holes / text layers / container size / default.
            string layouts(string pageType) => string.Join(" ", result["Layouts"][pageType].Select(l =>
                $"{l["NumImageHoles"]}/{l["NumTextLayers"]}/{l["ContainerW"]}x{l["ContainerH"]}{((bool)l["IsDefault"] ? "*" : "")}"));
            Assert.Equal("i8-built", (string)result["pk"]);
            // Each page type gives three layouts, with the first as default. FrontCover reports
            // the 500x700 Full container and Standard the 1000x700 user-layer Side container, and
            // text layers grow with holes only on FrontCover.
            Assert.Equal("1/1/500x700* 2/2/500x700 3/3/500x700", layouts("FrontCover"));
            Assert.Equal("1/1/1000x700* 2/1/1000x700 3/1/1000x700", layouts("Standard"));
        }

        [Fact]
        public void ExexuteCDCToolRunsTheScriptIntoTheLog()
        {
            string folder = Path.Combine(Path.GetTempPath(), "cdc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string script = Path.Combine(folder, "script.txt");
            string log = Path.Combine(folder, "run.log");
            // The comment line and the blank line must produce no output; only the two echo lines
            // reach the log.
            File.WriteAllText(script, "# two lines\necho first line\n\necho second line\n");
            // The service starts "cmd.exe"; Mono looks for it in the current directory (as the README's start does).
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            try
            {
                mClient.ExexuteCDCTool(script, log);

                // The tool runs on after the call returns.
                string text = "";
                // Polls up to 150 times at 200 ms, about 30 seconds, until the log ends with the
                // second line.
                for (int i = 0; i < 150 && !text.EndsWith("second line\n"); i++)
                {
                    Thread.Sleep(200);
                    text = File.Exists(log) ? File.ReadAllText(log) : "";
                }
                Assert.Equal("first line\nsecond line\n", text);
            }
            finally
            {
                // Removes the script and log even when the wait fails.
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void ExexuteCDCToolRefusesAnUnsafeCharacter()
        {
            // An & in the log path is refused, and it reaches the client only as an Unknown fault
            // with the generic message.
            Documents.AssertFault(ErrorClass.Unknown, ErrorCode.Unknown, "Unexpected exception", () => mClient.ExexuteCDCTool("script.txt", "run.log & rm x"));
        }
    }
}
