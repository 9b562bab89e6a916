/*
 * Checks the service operations that answer from stored JSON documents: search results, card
 * designs, font lists and the template library, plus the cache in front of them. Documents.Store
 * writes each document to pk/id.json under the collection folder that app settings and Cfg name,
 * so tests set up documents by writing files. The service answers with UTF-8 JSON bytes, which
 * Documents.Json parses for JSONPath checks. Reads are cached, so the template library tests clear
 * the cached copy after storing a new one, and the cache tests show a changed document staying
 * hidden until a clear runs.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text;
using Mono.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RpContentServiceImpl;
using Stubs.Dlx;
using Velneto.RetailPlatform.Config;
using Velneto.RetailPlatform.ContentService;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Documents the tests put in the DocumentDB stand-in's folder, and the faults they expect.
    /// </summary>
    static class Documents
    {
        /// <summary>
        /// The collection id is found in two steps: the ContentSearchResults value under the refs
        /// key names another key, and that key's CollectionId is used.
        /// </summary>
        public static string CollectionFolder => Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            ConfigurationManager.AppSettings["DocumentDBFolder"],
            Cfg.GetString(Cfg.GetString(@"SOAPrivate\DocumentDBCollectionRefs", "ContentSearchResults"), "CollectionId"));

        /// <summary>Stores the document as JSON under its id and partition key; returns the JSON.</summary>
        public static string Store(string id, string pk, object document)
        {
            // The partition key becomes a subfolder and the id the file name, overwriting any
            // earlier copy.
            string folder = Path.Combine(CollectionFolder, pk);
            Directory.CreateDirectory(folder);
            // Anonymous objects serialize with their property names as written, so paths such as
            // Text.Text match what the tests look up.
            string json = JsonConvert.SerializeObject(document);
            File.WriteAllText(Path.Combine(folder, id + ".json"), json);
            return json;
        }

        public static JObject Json(byte[] utf8)
        {
            return JObject.Parse(Encoding.UTF8.GetString(utf8));
        }

        public static void AssertFault(ErrorClass errorClass, ErrorCode errorCode, string message, Action call)
        {
            var fault = Assert.Throws<FaultException<ContentFault>>(call);
            // Compares class, code and message as one tuple, so a failure shows all three values.
            Assert.Equal((errorClass, errorCode, message), (fault.Detail.ErrClass, fault.Detail.ErrCode, fault.Detail.Message));
        }
    }

    /// <summary>
    /// Search results, card designs, the template library and font lists read from stored documents,
    /// and the document cache.
    /// </summary>
    [Collection("Service")]
    public class StoredDocumentTests
    {
        /// <summary>
        /// Expected result of localizing sample text for Mexico.
        /// </summary>
        const string Spanish = "Su texto aquí.";
        /// <summary>
        /// Text layers with no text, with a blank sample and with the user's own text. Photo is an
        /// image layer that must come through unchanged.
        /// </summary>
        static readonly object NoText = new { Type = "Text" };
        static readonly object BlankSample = new { Type = "Text", Text = new { Text = " ", IsSample = true } };
        static readonly object OwnText = new { Type = "Text", Text = new { Text = "Happy birthday", IsSample = false } };
        static readonly object Photo = new { Type = "Image", Source = "photo.jpg" };

        readonly IContentServiceImpl mClient;

        public StoredDocumentTests(ServiceFixture service)
        {
            mClient = service.Client;
            // Makes sure the collection folder exists even before a test stores anything.
            Directory.CreateDirectory(Documents.CollectionFolder);
        }

        /// <summary>
        /// One card with a single face holding the given layers in order.
        /// </summary>
        static object Card(params object[] layers) => new { Faces = new[] { new { Layers = layers } } };

        /// <summary>"Your Text Here." in Spanish, for Mexico (es_MX is reached through the country's languages).</summary>
        static void SeedSpanishSampleText()
        {
            // Deletes before inserting so that seeding in several tests never duplicates the rows.
            // The Country row gives MX the language es_MX.
            using (SqliteConnection db = DlxDatabase.Open())
            using (var command = new SqliteCommand(
                "DELETE FROM Translation WHERE LookupKey = @key AND LanguageCode = 2058; DELETE FROM Country WHERE Code2 = @country;" +
                "INSERT INTO Translation (LookupKey, LanguageCode, Text) VALUES (@key, 2058, @text);" +
                "INSERT INTO Country (Code2, Languages) VALUES (@country, 'es_MX');", db))
            {
                command.Parameters.AddWithValue("@key", LocalizationHelper.YourTextHere);
                command.Parameters.AddWithValue("@text", Spanish);
                command.Parameters.AddWithValue("@country", "MX");
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Front cover layout F1 has two text layers in frontFont around an image. Standard layout
        /// S1 has only an image, and S2 one text layer in standardFont.
        /// </summary>
        static object LayoutsMulti(string pk, string frontFont, string standardFont)
        {
            object text(string font) => new { Type = "Text", SuggestedAttributes = new { Font = font } };
            object layout(string id, params object[] layers) => new { Id = id, Layers = layers };
            return new
            {
                id = "LayoutsMulti", pk, Type = "Layouts",
                Layouts = new
                {
                    FrontCover = new[] { layout("F1", text(frontFont), new { Type = "Image" }, text(frontFont)) },
                    Standard = new[] { layout("S1", new { Type = "Image" }), layout("S2", text(standardFont)) }
                }
            };
        }

        [Fact]
        public void GetSearchResultsLocalizesEmptySampleText()
        {
            SeedSpanishSampleText();
            Documents.Store("Results8", "i8-search", new
            {
                Designs = new[]
                {
                    new { Fonts = new[] { "Arial" }, Cards = new[] { Card(NoText, Photo) } },
                    new { Fonts = new[] { "Georgia" }, Cards = new[] { Card(BlankSample, OwnText) } }
                }
            });

            // Asks for the results for country MX in es_MX.
            JObject result = Documents.Json(mClient.GetSearchResults("Results8", "i8-search", null, "MX", "es_MX"));

            var layers = result.SelectTokens("Designs[*].Cards[*].Faces[*].Layers[*]").ToList();
            // Layers in document order: NoText and BlankSample receive the Spanish text, Photo has
            // no text, and OwnText keeps its own.
            Assert.Equal(new[] { Spanish, null, Spanish, "Happy birthday" }, layers.Select(l => (string)l.SelectToken("Text.Text")));
            Assert.Equal("photo.jpg", (string)layers[1]["Source"]);
            // Each design's fonts come back unchanged.
            Assert.Equal(new[] { "Arial", "Georgia" }, result.SelectTokens("Designs[*].Fonts[0]").Select(f => (string)f));
        }

        [Fact]
        public void GetSearchResultsReturnsAStoredLayoutsMultiAsStored()
        {
            string stored = Documents.Store("LayoutsMulti", "i8-layouts", LayoutsMulti("i8-layouts", "Arial", "Georgia"));

            // A lower-case id still finds the stored LayoutsMulti, and the bytes equal the stored
            // JSON exactly.
            Assert.Equal(stored, Encoding.UTF8.GetString(mClient.GetSearchResults("layoutsmulti", "i8-layouts", null, null, null)));
        }

        [Fact]
        public void GetV2CardDesignLocalizesEmptySampleText()
        {
            SeedSpanishSampleText();
            Documents.Store("Design8", "i8-card", new { Fonts = new[] { "Arial" }, Cards = new[] { Card(NoText), Card(BlankSample, OwnText) } });

            JObject design = Documents.Json(mClient.GetV2CardDesign("Design8", "i8-card", "MX", "es_MX"));

            // Both the missing text and the blank sample are replaced by the Spanish text, and the
            // first card's layer is marked as a sample.
            Assert.Equal(new[] { Spanish, Spanish, "Happy birthday" }, design.SelectTokens("Cards[*].Faces[*].Layers[*].Text.Text").Select(t => (string)t));
            Assert.True((bool)design.SelectToken("Cards[0].Faces[0].Layers[0].Text.IsSample"));
        }

        [Fact]
        public void GetFontListListsTheFontsOfEachDocument()
        {
            Documents.Store("LayoutsMulti", "i8-fonts-1", LayoutsMulti("i8-fonts-1", "Arial", "Georgia"));
            Documents.Store("LayoutsMulti", "i8-fonts-2", LayoutsMulti("i8-fonts-2", "Verdana", "Verdana"));
            Documents.Store("CardDesign", "i8-fonts-1", new { pk = "i8-fonts-1", Fonts = new[] { "Arial", "Courier" } });
            Documents.Store("CardDesign", "i8-fonts-2", new { pk = "i8-fonts-2", Fonts = new[] { "Tahoma" } });
            Documents.Store("CardDesigns", "i8-fonts-1", new { pk = "i8-fonts-1", Designs = new[] { new { Fonts = new[] { "Arial", "Impact" } }, new { Fonts = new[] { "Impact" } } } });
            Documents.Store("CardDesigns", "i8-fonts-2", new { pk = "i8-fonts-2", Designs = new[] { new { Fonts = new[] { "Symbol" } } } });

            // Keeps only this test's partition keys, since other tests leave documents behind.
            // Ordering by pk and then record id gives a stable string.
            string fonts(string id) => string.Join(" ", mClient.GetFontList(id)
                .Where(f => (f.CosmosPk ?? "").StartsWith("i8-fonts-")).OrderBy(f => f.CosmosPk).ThenBy(f => f.RecordId)
                .Select(f => f.CosmosId + "/" + f.CosmosPk + "/" + f.RecordId + "=" + string.Join(",", f.FontNames)));

            // LayoutsMulti gets one entry per layout with text, F1 and S2 for each pk. S1 has
            // none, and F1's repeated font appears once.
            Assert.Equal("LayoutsMulti/i8-fonts-1/F1=Arial LayoutsMulti/i8-fonts-1/S2=Georgia LayoutsMulti/i8-fonts-2/F1=Verdana LayoutsMulti/i8-fonts-2/S2=Verdana",
                fonts("LayoutsMulti"));
            // CardDesign entries carry no record id, hence the empty part after the second slash.
            Assert.Equal("CardDesign/i8-fonts-1/=Arial,Courier CardDesign/i8-fonts-2/=Tahoma", fonts("CardDesign"));
            // CardDesigns merges fonts across designs without duplicates, so Impact appears once.
            Assert.Equal("CardDesigns/i8-fonts-1/=Arial,Impact CardDesigns/i8-fonts-2/=Symbol", fonts("CardDesigns"));
        }

        #region Template library

        /// <summary>
        /// The library's id and pk come from configuration, so the test writes the document the
        /// service reads.
        /// </summary>
        static string LibraryId => Cfg.GetString(@"SOAPrivate\GreetingCardV2", "UniversalTemplateLibraryId");
        static string LibraryPk => Cfg.GetString(@"SOAPrivate\GreetingCardV2", "UniversalTemplateLibraryPk");

        /// <summary>Stores the library and drops the cached copy, so the next read sees it.</summary>
        void StoreTemplateLibrary(string english)
        {
            object template(params object[] layers) => new { Face = new { Layers = layers } };
            Documents.Store(LibraryId, LibraryPk, new
            {
                Translations = new { en_US = english, fr_FR = "Votre texte" },
                Templates = new[] { template(BlankSample, Photo), template(OwnText) },
                TemplateSets = new[] { new { Templates = new[] { template(BlankSample) } } }
            });
            // Without this, the service could keep answering from its cached copy.
            mClient.ClearRedisCache(LibraryId, LibraryPk);
        }

        [Fact]
        public void GetTemplateLibraryPutsTheLanguagesTextInEveryTextLayer()
        {
            StoreTemplateLibrary("Your text");

            // Asks for the library for country FR in fr_FR, ignoring the last-modified output.
            JObject library = Documents.Json(mClient.GetTemplateLibrary(null, null, "FR", "fr_FR", out string etag, out _));

            // $..Text.Text reaches every text layer in Templates and TemplateSets. All three take
            // the French translation, OwnText's own text included.
            Assert.Equal(new[] { "Votre texte", "Votre texte", "Votre texte" }, library.SelectTokens("$..Text.Text").Select(t => (string)t));
            Assert.Equal("photo.jpg", (string)library.SelectToken("Templates[0].Face.Layers[1].Source"));
            // The Translations table comes back as null.
            Assert.Equal(JTokenType.Null, library["Translations"].Type);
            // The ETag is present and holds no quote characters.
            Assert.False(string.IsNullOrEmpty(etag) || etag.Contains("\""));
        }

        [Fact]
        public void GetTemplateLibraryAnswersNotModifiedForTheCurrentETag()
        {
            StoreTemplateLibrary("Your text");
            mClient.GetTemplateLibrary(null, null, "US", "en_US", out string etag, out _);
            // The time the copy was fetched: Mono's WCF client loses the out DateTime? (the service sends it).
            DateTime fetched = DateTime.UtcNow;

            // Sending the current etag gets null, meaning not modified, and the same etag back.
            Assert.Null(mClient.GetTemplateLibrary(etag, fetched, "US", "en_US", out string sameEtag, out _));
            Assert.Equal(etag, sameEtag);

            // Storing clears the cached copy, so the same request now returns the new content
            // under a new etag.
            StoreTemplateLibrary("Changed text");
            byte[] changed = mClient.GetTemplateLibrary(etag, fetched, "US", "en_US", out string newEtag, out _);
            Assert.NotEqual(etag, newEtag);
            Assert.Equal("Changed text", (string)Documents.Json(changed).SelectToken("Templates[0].Face.Layers[0].Text.Text"));
        }

        #endregion

        #region Cache

        /// <summary>
        /// Reads the Version field of design Cached8 under the given pk, without country or
        /// language.
        /// </summary>
        int CardDesignVersion(string pk) => (int)Documents.Json(mClient.GetV2CardDesign("Cached8", pk, null, null))["Version"];

        /// <summary>A changed document is read from the cache until clear runs, then from the store.</summary>
        void AssertNextReadComesFromTheStoreAfter(string pk, Action clear)
        {
            Documents.Store("Cached8", pk, new { Version = 1 });
            Assert.Equal(1, CardDesignVersion(pk));
            Documents.Store("Cached8", pk, new { Version = 2 });
            // Still 1: the second read is served from the cached copy.
            Assert.Equal(1, CardDesignVersion(pk));

            clear();

            Assert.Equal(2, CardDesignVersion(pk));
        }

        [Fact]
        public void ClearRedisCacheDropsTheDocumentsCachedCopy()
        {
            // ClearRedisCache returns true after dropping the copy.
            AssertNextReadComesFromTheStoreAfter("i8-redis", () => Assert.True(mClient.ClearRedisCache("Cached8", "i8-redis")));
        }

        [Fact]
        public void ClearCacheEmptiesTheNamedCache()
        {
            // Emptying the whole DocumentDB cache has the same effect on the next read.
            AssertNextReadComesFromTheStoreAfter("i8-clear", () => mClient.ClearCache("DocumentDB"));
        }

        #endregion

        [Fact]
        public void MissingDocumentFaults()
        {
            // The message names both the partition key and the search id.
            Documents.AssertFault(ErrorClass.Content, ErrorCode.InvalidRequest, "No card design with partition key of \"i8-none\" found for search id \"Missing8\"",
                () => mClient.GetV2CardDesign("Missing8", "i8-none", null, null));
            // Neither a stored LayoutsMulti nor a ProductTemplate to build one from.
            Documents.AssertFault(ErrorClass.Content, ErrorCode.InvalidRequest, "No search results with partition key of \"i8-none\" found for search id \"ProductTemplate\"",
                () => mClient.GetSearchResults("LayoutsMulti", "i8-none", null, null, null));
        }

        [Fact]
        public void BadRequestsFault()
        {
            Documents.AssertFault(ErrorClass.Request, ErrorCode.InvalidRequest, "Missing searchId", () => mClient.GetSearchResults("", "i8-search", null, null, null));
            Documents.AssertFault(ErrorClass.Request, ErrorCode.InvalidRequest, "Missing searchPk", () => mClient.ClearRedisCache("Cached8", null));
            // Layouts is not an id GetFontList accepts.
            Documents.AssertFault(ErrorClass.Downstream, ErrorCode.InvalidSearchId, "Unexpected ID provided", () => mClient.GetFontList("Layouts"));
            Documents.AssertFault(ErrorClass.InvalidInput, ErrorCode.InvalidParameter, "Missing country",
                () => mClient.GetTemplateLibrary(null, null, "", "en_US", out _, out _));
            // objectservices and an unknown name fault with different messages.
            Documents.AssertFault(ErrorClass.Request, ErrorCode.InvalidRequest, "Invalid cacheName", () => mClient.ClearCache("objectservices"));
            Documents.AssertFault(ErrorClass.Request, ErrorCode.InvalidRequest, "Unrecognized cacheName", () => mClient.ClearCache("NoSuchCache"));
        }
    }
}
