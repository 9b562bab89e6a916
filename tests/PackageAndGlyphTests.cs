/*
 * Drives the content service's package, job and glyph operations through the shared SOAP client
 * and checks the results against seeded data. The constructor reseeds the content database and
 * writes sample PNGs before every test, so each test starts from the same cards, designs and
 * images. Long operations only start a job. Finish then polls the job status until InProgress is
 * false and returns the final status data, whose CurrentTask and ExtraInfo strings the tests
 * compare. FaultOf catches a typed ContentFault and unwraps its detail so tests can check error
 * codes and messages.
 */
using System;
using System.Configuration;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Mono.Data.Sqlite;
using Newtonsoft.Json;
using RpContentServiceImpl;
using Stubs.Dlx;
using Velneto.RetailPlatform.BusinessObjects;
using Velneto.RetailPlatform.Config;
using Velneto.RetailPlatform.ContentService;
using Velneto.RetailPlatform.LocalContentManager;
using VelnetoRSSWebServicesSchema;
using Xunit;
using SR = Velneto.RetailPlatform.ContentService.ServiceRef;

namespace Tests
{
    /// <summary>
    /// Content packages and glyph jobs, on content seeded afresh for each test: cards S7-C1, S7-C2
    /// (Class Seed7; S7-C1 in English and French, with a group and an asset file) and S7-P3 (of the first
    /// preferred card kind in Cfg), LAYOUT design S7-D1 holding the three, empty design S7-D2;
    /// sample images Landscape.png and Portrait.png in the glyphinator's Images\S7.
    /// </summary>
    [Collection("Service")]
    public class PackageAndGlyphTests
    {
        /// <summary>
        /// Each subkey under this key is a preferred card kind. Seed copies the first kind's Usage,
        /// Class, Width and Height onto S7-P3, which is why GetPreferredCard returns that card for
        /// S7-D1.
        /// </summary>
        const string Preferences = @"ContentService\GlyphConfiguration\Configuration\CardPreferences";
        /// <summary>
        /// Order matters: Seed addresses S7-C1 as index 0 and S7-P3 as index 2.
        /// </summary>
        static readonly string[] Cards = { "S7-C1", "S7-C2", "S7-P3" };
        /// <summary>
        /// Every id Seed creates. They are deleted first so each test starts from the same rows and
        /// files.
        /// </summary>
        static readonly string[] All = { "S7-C1", "S7-C2", "S7-P3", "S7-D1", "S7-D2" };
        readonly IContentServiceImpl mClient;

        /// <summary>
        /// xUnit builds a new instance for each test, so Seed runs before every test. The client
        /// comes from the shared Service collection fixture.
        /// </summary>
        public PackageAndGlyphTests(ServiceFixture service)
        {
            mClient = service.Client;
            Seed();
        }

        #region Helpers

        static void Seed()
        {
            // Removes what an earlier test or run left behind before the rows are added again.
            new LocalContentManager().DeleteContent(All);
            using (var db = new DLXEntities())
            {
                // All three cards are created with the same arguments; S7-P3's fields are
                // overwritten below.
                ContentInfo[] cards = Cards.Select(id => ContentSeed.AddContent(db, id, "Cards", "P7-CARD")).ToArray();
                ContentInfo d1 = ContentSeed.AddContent(db, "S7-D1", "LAYOUT");
                ContentInfo d2 = ContentSeed.AddContent(db, "S7-D2", "LAYOUT");
                // Class Seed7 is what the glyph job's filter Class=Seed7 matches.
                foreach (ContentInfo content in cards.Concat(new[] { d1, d2 }))
                {
                    content.Class = "Seed7";
                }
                // Only the first preferred kind's subkey is used.
                string kind = Preferences + @"\" + Cfg.GetSubKeyNames(Preferences)[0];
                // S7-P3 takes the kind's class in place of Seed7, so the Class=Seed7 glyph job
                // skips it, which the missing glyph.en_US.png confirms.
                cards[2].Usage = Cfg.GetString(kind, "Usage");
                cards[2].Class = Cfg.GetString(kind, "Class");
                cards[2].Width = Cfg.GetDouble(kind, "Width");
                cards[2].Height = Cfg.GetDouble(kind, "Height");
                // S7-D1 holds all three cards. S7-D2 gets none, so GetPreferredCard answers null
                // for it.
                ContentSeed.Assign(db, d1, cards);
                // S7-C1 is listed in English and French. French is the language GlyphinateContent2
                // writes glyphs in.
                db.ContentInfoLanguages.AddObject(new ContentInfoLanguage { ContentInfo = cards[0], LanguageCode = (int)LanguageCode.en_US });
                db.ContentInfoLanguages.AddObject(new ContentInfoLanguage { ContentInfo = cards[0], LanguageCode = (int)LanguageCode.fr_FR });
                // These French names are what the snapshot reads through GetContentInfo with
                // fr_FR, and what GetPreferredCard2 returns as LocalizedName.
                ContentSeed.AddTranslation(db, "S7-C1", (int)LanguageCode.fr_FR, "Carte sept");
                ContentSeed.AddTranslation(db, "S7-P3", (int)LanguageCode.fr_FR, "Carte préférée");
                // The asset entry names front.png, which is drawn into S7-C1's folder once the
                // rows are saved.
                ContentSeed.AddAsset(db, cards[0], 1, "Layout", "Front", "front.png");
                // The group's id is not among the deleted ids, so a group left by an earlier run
                // is reused rather than added twice.
                Group spring = db.Groups.FirstOrDefault(g => g.Identifier == "S7-Spring") ?? new Group { Identifier = "S7-Spring", Active = true, CreatedAt = DateTime.UtcNow };
                db.ContentGroupings.AddObject(new ContentGrouping { ContentInfo = cards[0], Group6 = spring });
                // All seeded rows are committed in one SaveChanges, before any folder is asked of
                // the service.
                db.SaveChanges();
            }
            // Writes the file the seeded asset entry names, so S7-C1's folder has content the
            // export and import must carry.
            Draw(Path.Combine(Folder("S7-C1"), "front.png"), 20, 10);
            // Jobs name images relative to this Images folder, for example S7/Landscape.png.
            string images = Path.Combine(ConfigurationManager.AppSettings["CG_BasePath"], "Images", "S7");
            // 40x30 is wider than tall and 30x40 taller than wide. No square image is drawn, which
            // is why evaluation reports NoSquareImages.
            Draw(Path.Combine(images, "Landscape.png"), 40, 30);
            Draw(Path.Combine(images, "Portrait.png"), 30, 40);
        }

        /// <summary>
        /// Writes a blank PNG of the given size. The folder is created first because saving does
        /// not create it.
        /// </summary>
        static void Draw(string file, int width, int height)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            using (var image = new Bitmap(width, height))
            {
                image.Save(file, ImageFormat.Png);
            }
        }

        /// <summary>The content's folder in the asset store (where its glyph.png goes).</summary>
        static string Folder(string id)
        {
            // The service returns a file path for the content; only its directory part is kept.
            return Path.GetDirectoryName(new SR.ContentServiceClient().GetContentLocalPath(null, SR.Language.Unspecified, id));
        }

        /// <summary>
        /// Reads the size of the glyph file for one card and language, for example glyph.fr_FR.png.
        /// The image is disposed so the file is not left open.
        /// </summary>
        static Size GlyphSize(string card, string language)
        {
            using (Image glyph = Image.FromFile(Path.Combine(Folder(card), "glyph." + language + ".png")))
            {
                return glyph.Size;
            }
        }

        /// <summary>The running job's final status, once InProgress is false.</summary>
        Data Finish()
        {
            // Checks up to 300 times, 100 ms apart, which is about 30 seconds before the timeout.
            for (int i = 0; i < 300; i++)
            {
                Data status = mClient.ContentJobStatus();
                // Single throws unless the status holds exactly one InProgress datum.
                if (!status.Single(d => d.Name == "InProgress").BoolVal.Value)
                {
                    return status;
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException("The content job did not end.");
        }

        /// <summary>
        /// Returns the named string value, or null when no datum has that name. It throws if the
        /// name occurs twice.
        /// </summary>
        static string Text(Data data, string name)
        {
            return data.Where(d => d.Name == name).Select(d => d.StringVal.Value).SingleOrDefault();
        }

        /// <summary>
        /// Builds one string datum. Jobs and filters go to the service as lists of these.
        /// </summary>
        static Datum S(string name, string value)
        {
            return new Datum { Name = name, Type = DatumType.DTString, StringVal = new StringVal { Value = value } };
        }

        static string Describe(Datum d)
        {
            // Renders a datum as name=value, taking the string value first, then the int, then the
            // bool. A datum with none of the three throws.
            return d.Name + "=" + (d.StringVal != null ? d.StringVal.Value : d.IntVal != null ? d.IntVal.Value.ToString() : d.BoolVal.Value.ToString());
        }

        static ContentFault FaultOf(Action call)
        {
            // Fails the test unless the call throws a FaultException carrying a ContentFault. The
            // detail is returned for ErrCode and Message checks.
            return Assert.Throws<FaultException<ContentFault>>(call).Detail;
        }

        Data Export(string path, params string[] ids)
        {
            // Fixes every export argument except the path and ids. Tests use it only to provoke
            // validation faults.
            return mClient.ExportContent(path, true, true, ids, null, false, false);
        }

        #endregion

        #region Packages

        [Fact]
        public void ExportedContentIsDeletedAndImportedBack()
        {
            // The design comes first, then its three cards. folders[i] lines up with
            // collection[i].
            string[] collection = { "S7-D1", "S7-C1", "S7-C2", "S7-P3" };
            string[] folders = collection.Select(Folder).ToArray();
            var backEnd = new SR.ContentServiceClient();
            // For each id, records the French info, the English full-resolution assets, and the
            // file names with their bytes in Base64. One JSON string lets the state before export
            // and after import compare in a single equality.
            Func<string> snapshot = () => JsonConvert.SerializeObject(collection.Select((id, i) => new object[]
            {
                mClient.GetContentInfo(id, "fr_FR"), backEnd.GetAssets(null, SR.Language.en_US, id, SR.Resolution.Full),
                Directory.Exists(folders[i]) ? Directory.GetFiles(folders[i]).Select(f => f + Convert.ToBase64String(File.ReadAllBytes(f))).ToArray() : null
            }));
            string before = snapshot();
            // A new package name on every run, so the export target never exists yet.
            string package = "S7-" + Guid.NewGuid().ToString("N");

            // Only the design is named, yet afterwards three contents answer to Design=S7-D1 and
            // the import reports four pieces.
            Assert.Equal("Content Export", Text(mClient.ExportContent(package, true, true, new[] { "S7-D1" }, null, false, true), "JobType"));
            Assert.Equal("Content Export done", Text(Finish(), "CurrentTask"));
            Assert.Equal(3, mClient.GetContent(null, "en_US", "Design=S7-D1", 0, 0).ContentCount); // now cached
            // Deletes the design and all three cards. The checks below confirm the rows are gone,
            // the id is unrecognized and S7-C1's folder is removed.
            mClient.DeleteContent(collection);
            Assert.Equal("Content Delete done", Text(Finish(), "CurrentTask"));
            Assert.Equal(0, mClient.GetContent(null, "en_US", "Design=S7-D1", 0, 0).ContentCount);
            Assert.Equal(ErrorCode.CONTENT_ID_NOT_RECOGNIZED, FaultOf(() => mClient.GetContentInfo("S7-C1", "en_US")).ErrCode);
            // folders[1] is S7-C1's folder, which held front.png.
            Assert.False(Directory.Exists(folders[1]));
            // The third argument, false here, leaves existing content untouched. The database file
            // name comes from configuration.
            mClient.ImportContent(package, ConfigurationManager.AppSettings["IEC_EmptyMDBFileName"], false, false);
            Data imported = Finish();

            Assert.Equal("Installed 4 pieces of Content successfully", Text(imported, "ExtraInfo"));
            // Info, assets and file bytes after import match the state before export exactly.
            Assert.Equal(before, snapshot());
            // Content already there is left as it is unless updating is asked for.
            mClient.ImportContent(package, ConfigurationManager.AppSettings["IEC_EmptyMDBFileName"], false, false);
            Assert.Equal("Installed 0 piece of Content successfully", Text(Finish(), "ExtraInfo"));
            // With the update flag true, all four pieces are installed again and still match the
            // snapshot.
            mClient.ImportContent(package, ConfigurationManager.AppSettings["IEC_EmptyMDBFileName"], true, false);
            Assert.Equal("Installed 4 pieces of Content successfully", Text(Finish(), "ExtraInfo"));
            Assert.Equal(before, snapshot());
            // Removes the package so exported folders do not build up across runs.
            Directory.Delete(Path.Combine(ConfigurationManager.AppSettings["IEC_BaseExportPath"], package), true);
        }

        [Fact]
        public void ExportPathMustNameANewFolderInsideTheExportFolder()
        {
            // A parent-relative path, one that climbs out through a subfolder, an absolute temp
            // path and the export folder itself all fault. Each message quotes the path as it was
            // given.
            foreach (string path in new[] { "../S7-out", "packages/../../S7-out", Path.GetTempPath(), "." })
            {
                Assert.Equal("export path \"" + path + "\" is not inside the export folder", FaultOf(() => Export(path, "S7-C1")).Message);
            }
            // Creates the target in advance so the export meets a folder that already exists.
            Directory.CreateDirectory(Path.Combine(ConfigurationManager.AppSettings["IEC_BaseExportPath"], "S7-old"));
            Assert.EndsWith("S7-old\" already exists", FaultOf(() => Export("S7-old", "S7-C1")).Message);
            // An empty id counts as null, and the message counts how many such ids there were.
            Assert.Equal("1 provided content id was null", FaultOf(() => Export("S7-new", "S7-C1", "")).Message);
        }

        [Fact]
        public void OneContentJobRunsAtATime()
        {
            using (SqliteConnection db = DlxDatabase.Open())
            {
                // The delete waits for the database the test holds.
                new SqliteCommand("BEGIN EXCLUSIVE", db).ExecuteNonQuery();
                // While the exclusive transaction holds the database, the delete answers at once
                // with InProgress true and stays running. That running job is what makes the glyph
                // request fault.
                Assert.True(mClient.DeleteContent(new[] { "S7-D2" }).Single(d => d.Name == "InProgress").BoolVal.Value);
                ContentFault busy = FaultOf(() => mClient.GlyphinateContent(null, new[] { new Data { S("Name", "S7") } }, null));
                Assert.Equal(ErrorCode.OperationInProgress, busy.ErrCode);
                Assert.Equal("Work in progress, can't start Content Glyphination during Content Delete.", busy.Message);
                // Ending the transaction lets the delete finish, and Finish below waits for it.
                new SqliteCommand("ROLLBACK", db).ExecuteNonQuery();
            }
            Assert.Equal("Content Delete done", Text(Finish(), "CurrentTask"));
            // A failed job frees the slot too: a package without its database.
            Directory.CreateDirectory(Path.Combine(ConfigurationManager.AppSettings["IEC_BaseImportPath"], "S7-nodb"));
            // The folder exists but the named database file does not, so the import job fails. The
            // delete that follows can only start if the failed job freed the slot.
            mClient.ImportContent("S7-nodb", "S7-none.db", false, false);
            Assert.Equal("Content Import failed", Text(Finish(), "CurrentTask"));
            mClient.DeleteContent(new[] { "S7-D2" });
            Assert.Equal("Content Delete done", Text(Finish(), "CurrentTask"));
        }

        [Fact]
        public void HarmlessBadInputsGetTheFaultsTheCodeRaises()
        {
            // An empty export path is reported as null, and so is an empty install path below.
            Assert.Equal("exportPath is null", FaultOf(() => Export("", "S7-C1")).Message);
            Assert.Equal("no content ids were provided", FaultOf(() => Export("S7-new")).Message);
            Assert.Equal("no content ids were provided", FaultOf(() => mClient.DeleteContent(new string[0])).Message);
            Assert.Equal("installPath is null", FaultOf(() => mClient.ImportContent("", "Content.db", false, false)).Message);
            // A missing import folder faults with a message ending in its quoted name.
            Assert.EndsWith("S7-none\" does not exist", FaultOf(() => mClient.ImportContent("S7-none", "Content.db", false, false)).Message);
            foreach (string path in new[] { "..", Path.GetTempPath() })
            {
                Assert.Equal("install path \"" + path + "\" is not inside the import folder", FaultOf(() => mClient.ImportContent(path, "Content.db", false, false)).Message);
            }
            // An empty job list faults for evaluation, and for GlyphinateContent with
            // ParamMissing.
            Assert.Equal("no jobs were asked to be checked", FaultOf(() => mClient.EvaulateGlyphinateContentJobs(new Data[0])).Message);
            Assert.Equal(ErrorCode.ParamMissing, FaultOf(() => mClient.GlyphinateContent(null, new Data[0], null)).ErrCode);
            // An empty design id gives ParamOotBounds.
            Assert.Equal(ErrorCode.ParamOotBounds, FaultOf(() => mClient.GetPreferredCard("S7-Kiosk", "")).ErrCode);
        }

        #endregion

        #region Glyphs

        [Fact]
        public void EvaulateGlyphinateContentJobsFlagsBadImagesAndMissingOrientations()
        {
            // Checks two job definitions without running them.
            Data[] results = mClient.EvaulateGlyphinateContentJobs(new[]
            {
                new Data { S("Name", "S7"), S("Image0", "S7/Landscape.png"), S("Image1", "S7/Portrait.png"), S("Image2", "S7/None.png") },
                new Data { S("Filters", "Usage=Cards") }
            });

            // The two existing images add no entries. The first job reports only its name, the
            // image that does not exist and the missing square orientation.
            Assert.Equal(new[] { "Name=S7", "BadImage=S7/None.png", "NoSquareImages=True" }, results[0].Select(Describe));
            // The second job has filters but no name and no images, and gets a flag for each.
            Assert.Equal(new[] { "NoJobName=True", "NoImages=True" }, results[1].Select(Describe));
        }

        [Fact]
        public void ContentGlyphinatorJobsListsTheJobsFile()
        {
            // Each configured job's data is joined in order, so the list, its order and the image
            // types all compare as plain strings.
            Assert.Equal(new[]
            {
                "Name=Cards Order=1 Filters=Usage=Cards Image0Type=Landscape Image0=Landscape.png Image1Type=Portrait Image1=Portrait.png Image2Type=Square Image2=Square.png Type=Card",
                "Name=Layouts Order=2 Filters=Usage=LAYOUT Image0Type=Landscape Image0=Landscape.png Type=Design"
            }, mClient.ContentGlyphinatorJobs().Select(job => string.Join(" ", job.Select(Describe))));
        }

        [Fact]
        public void GlyphinateContentWritesTheGlyphOfEachMatchingCard()
        {
            // Usage=Cards,Class=Seed7 matches S7-C1 and S7-C2 only, since Seed gave S7-P3 another
            // class. Images come from the S7 folder.
            Data job = new Data { S("ContentType", "Card"), S("Name", "S7 cards"), S("Filters", "Usage=Cards,Class=Seed7"), S("ImageFolder", "S7") };

            mClient.GlyphinateContent(null, new[] { job }, null);

            Assert.Equal("Content Glyphination done", Text(Finish(), "CurrentTask"));
            // One card gets a 225x300 portrait glyph and the other a 300x225 landscape one.
            // Sorting the text, where "{Width=2" sorts before "{Width=3", makes the check
            // independent of which card got which.
            Assert.Equal(new[] { "{Width=225, Height=300}", "{Width=300, Height=225}" },
                new[] { "S7-C1", "S7-C2" }.Select(c => GlyphSize(c, "en_US").ToString()).OrderBy(s => s));
            // S7-P3 was outside the filter, so no English glyph was written for it.
            Assert.False(File.Exists(Path.Combine(Folder("S7-P3"), "glyph.en_US.png")));
        }

        [Fact]
        public void GlyphinateContent2WritesOneOffGlyphsFromTheGivenImage()
        {
            // The Filters value is not a valid filter; the cards come from the OneOff entries
            // instead. S7-None was never seeded.
            Data job = new Data { S("ContentType", "Card"), S("Name", "CustomOneOff"), S("Filters", "invalid"),
                S("OneOff", "S7-C1"), S("OneOff", "S7-P3"), S("OneOff", "S7-None"), S("Image", "S7/Portrait.png") };

            // The glyphs are written in fr_FR from the single given portrait image.
            mClient.GlyphinateContent2("S7-Kiosk", new[] { job }, "fr_FR", new[] { "Seed7" }, true);

            Data status = Finish();
            // One of the three one-offs fails. The job ends "with failures" and ExtraInfo counts
            // 1, while the other two glyphs are still written.
            Assert.Equal("Content Glyphination done with failures", Text(status, "CurrentTask"));
            Assert.Equal("Card job \"CustomOneOff\" had 1 failures.", Text(status, "ExtraInfo"));
            // Both glyphs come out 225x300, the portrait size seen for the class-filtered job.
            Assert.Equal(new Size(225, 300), GlyphSize("S7-C1", "fr_FR"));
            Assert.Equal(new Size(225, 300), GlyphSize("S7-P3", "fr_FR"));
        }

        [Fact]
        public void GetPreferredCardTakesTheDesignsCardOfThePreferredKind()
        {
            // S7-P3 carries the preferred kind's values and sits in S7-D1. S7-D2 has no cards, so
            // the answer is null.
            Assert.Equal("S7-P3", mClient.GetPreferredCard("S7-Kiosk", "S7-D1").Id);
            Assert.Null(mClient.GetPreferredCard("S7-Kiosk", "S7-D2"));
        }

        [Fact]
        public void GetPreferredCard2DescribesTheCardInTheLanguage()
        {
            // The name is the French translation Seed added for S7-P3.
            Assert.Equal("Carte préférée", mClient.GetPreferredCard2("S7-Kiosk", "S7-D1", "fr_FR").LocalizedName);
        }

        #endregion
    }
}
