/*
 * Drives MetadataGenerator and Asset end to end. Assets are loaded as triples, Index runs the
 * algorithms that the command script names, and the triples are saved to and read from a file or a
 * local triplestore. Each test instance gets a fresh temporary folder that holds the scripts, PNG
 * images and RDF files, and each test loads its assets before calling Index.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using PythiaMixed;
using Stubs.Metadata;
using Xunit;
using Zalmelio.Semantic.Metadata;

namespace Tests
{
    /// <summary>
    /// MetadataGenerator and Asset over the engine stand-in.
    /// </summary>
    public class MetadataGeneratorTests : IDisposable
    {
        /// <summary>
        /// Algorithm is the analysis the scripts enable; Width is one of its predicates, and its
        /// triples carry the image width as an int.
        /// </summary>
        private const string Algorithm = "http://ns.velneto.com/sem/1.0/SceneContentAnalysisIviLite";
        private const string Width = "http://ns.velneto.com/sem/1.0/ImageWidth";
        private readonly string mDir = Path.Combine(Path.GetTempPath(), "metadata-" + Guid.NewGuid().ToString("N"));

        public MetadataGeneratorTests()
        {
            Directory.CreateDirectory(mDir);
            MetadataGenerator.LibDir = mDir;
            // One command per line: after -algorithm, the indented lines list its predicates until
            // --, minFileSize 1 lets the tiny test images qualify, and the # line is a comment.
            MetadataGenerator.DefaultCmdFile = Script("default", "-v 2\n-algorithm " + Algorithm + "\n  " + Width
                + "\n  http://ns.velneto.com/sem/1.0/ImageHeight\n--\n-parameter minFileSize 1\n-threads 2\n-autothreads\n-type x\n# comment\n");
        }

        public void Dispose()
        {
            MetadataGenerator.Expunge();
            Directory.Delete(mDir, true);
        }

        private string Script(string name, string text)
        {
            string path = Path.Combine(mDir, name + ".txt");
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Writes a blank PNG of the given size and returns an Asset pairing a media URL with that
        /// file.
        /// </summary>
        private Asset Image(string name, int width, int height)
        {
            string path = Path.Combine(mDir, name + ".png");
            using (Bitmap bitmap = new Bitmap(width, height))
            {
                bitmap.Save(path, ImageFormat.Png);
            }
            return new Asset("http://media.test/" + name, path);
        }

        private static MetadataGenerator New(string session = "urn:test:session")
        {
            return new MetadataGenerator("cust", session, null);
        }

        private static List<ITriple> With(MetadataGenerator generator, string predicate)
        {
            return generator.GetTriples().Where(t => t.Predicate == predicate).ToList();
        }

        [Fact]
        public void ScriptCommandsConfigureTheEngineAndBadScriptsThrow()
        {
            // Tabs and leading spaces are accepted and -threads 0 is no error; minFileSize 1000000
            // is above the 40x30 image's size, so Index skips it without counting an error.
            string script = Script("skip", "-v 1\n-algorithm " + Algorithm + "\n\t" + Width + "\n--\n  -parameter minFileSize 1000000\n-threads 0\n");
            using (MetadataGenerator generator = new MetadataGenerator(script, "cust", "s", null))
            {
                generator.Load(new List<Asset> { Image("a", 40, 30) });
                generator.Index(null);
                Assert.Equal(0, generator.NumberOfUsableAssets);
                Assert.Equal(0, generator.NumObservedErrors);
            }
            // A missing file throws ArgumentException; an unknown command or -v 10 throws
            // ApplicationException, and for the unknown command the message names it.
            Assert.Throws<ArgumentException>(() => new MetadataGenerator(Path.Combine(mDir, "missing.txt"), "cust", "s", null));
            Assert.Equal("Unsupported command: -bogus", Assert.Throws<ApplicationException>(() => new MetadataGenerator(Script("bad", "-bogus 3\n"), "cust", "s", null)).Message);
            Assert.Throws<ApplicationException>(() => new MetadataGenerator(Script("badv", "-v 10\n"), "cust", "s", null));
        }

        [Fact]
        public void LoadAddsFileMetadataAndSkipsADuplicateAsset()
        {
            Asset asset = Image("a", 8, 8);
            asset.AddMetadata(new Dictionary<string, string> { { "urn:test:caption", "Beach" } });
            using (MetadataGenerator generator = New())
            {
                // The second Asset repeats the first one's URI and path, so it is skipped, leaving
                // a single OriginalURI triple.
                generator.Load(new List<Asset> { asset, new Asset(asset.OriginalURI, asset.MediaPath) });
                Assert.Single(With(generator, "http://ns.velneto.com/sem/1.0/OriginalURI"));
                // FileSize is an int equal to the file's length, and the caption added through
                // AddMetadata has the asset's md5 urn as its subject.
                Assert.Equal((int)new FileInfo(asset.MediaPath).Length, With(generator, "http://ns.velneto.com/sem/1.0/FileSize").Single().Object);
                Assert.Equal(generator.GetPredefinedId(asset), With(generator, "urn:test:caption").Single().Subject);
            }
        }

        [Fact]
        public void GetPredefinedIdIsTheMd5UrnOfTheMediaFile()
        {
            Asset asset = Image("a", 8, 8);
            Asset noHash = new Asset("http://media.test/none");
            noHash.AddMetadata(new Dictionary<string, string> { { "urn:test:caption", "Lake" } });
            using (MD5 md5 = MD5.Create())
            using (MetadataGenerator generator = New())
            {
                // BitConverter gives upper-case pairs joined by dashes, such as 0A-1B-...;
                // removing the dashes and lowering the case gives the 32-character form, such as
                // 0a1b...
                string hash = BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(asset.MediaPath))).Replace("-", "").ToLowerInvariant();
                Assert.Equal("urn:md5:" + hash, generator.GetPredefinedId(asset));
                // Without a media path there is no id, even when the asset carries metadata.
                Assert.Null(generator.GetPredefinedId(noHash));
                Assert.Null(generator.GetPredefinedId(new Asset("http://media.test/bare")));
            }
        }

        [Fact]
        public void IndexRunsTheAlgorithmsOverTheLoadedAssets()
        {
            using (MetadataGenerator generator = New())
            {
                // The notes file is text, not an image: it counts as one observed error, while the
                // two PNGs are usable.
                generator.Load(new List<Asset> { Image("a", 40, 30), Image("b", 12, 20), new Asset("http://media.test/notes", Script("notes", "not an image")) });
                int progress = 0;
                // The callback receives percentages and ends at 100; the other tests show that
                // null is accepted in its place.
                generator.Index(percent => progress = percent);
                Assert.Equal(100, progress);
                Assert.Equal(2, generator.NumberOfUsableAssets);
                Assert.Equal(1, generator.NumObservedErrors);
                Assert.Equal(new[] { 12, 40 }, With(generator, Width).Select(t => (int)t.Object).OrderBy(w => w));
            }
        }

        [Fact]
        public void SaveRdfAndReadRdfRoundTripTheTriples()
        {
            string rdf = Path.Combine(mDir, "out.ttl");
            Asset asset = Image("a", 40, 30);
            // A string with quotes and a newline, plus a double, check that escaping and typed
            // values survive the round trip.
            asset.AddMetadata(new List<KeyValuePair<string, object>> { new KeyValuePair<string, object>("urn:test:note", "say \"hi\"\nbye"), new KeyValuePair<string, object>("urn:test:ratio", 1.25) });
            using (MetadataGenerator generator = New())
            using (MetadataGenerator copy = New())
            {
                generator.Load(new List<Asset> { asset });
                generator.Index(null);
                Assert.True(generator.SaveRDF(rdf));
                Assert.True(copy.ReadRDF(rdf));
                Assert.Equal(generator.NumberOfTriples, copy.NumberOfTriples);
                Assert.Equal("say \"hi\"\nbye", With(copy, "urn:test:note").Single().Object);
                Assert.Equal(1.25, With(copy, "urn:test:ratio").Single().Object);
                Assert.Equal(40, With(copy, Width).Single().Object);
                // A missing file makes ReadRDF return false rather than throw.
                Assert.False(copy.ReadRDF(Path.Combine(mDir, "missing.ttl")));
            }
        }

        [Fact]
        public void PostRdfAndLoadRdfRoundTripThroughTheTriplestore()
        {
            // Listening on port 0 lets the OS pick a free port; the probe stops at once so the
            // triplestore can bind to that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Uri uri = new Uri("http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/store/");
            probe.Stop();
            LocalTriplestore store = new LocalTriplestore();
            store.Start(uri.ToString());
            try
            {
                using (MetadataGenerator generator = New())
                using (MetadataGenerator copy = New())
                {
                    generator.Graph = new Uri("urn:test:graph");
                    generator.Load(new List<Asset> { Image("a", 40, 30) });
                    generator.Index(null);
                    Assert.True(generator.PostRDF(uri));
                    // With no Graph set, LoadRDF returns false; once the poster's graph URI is
                    // set, it loads the same number of triples.
                    Assert.False(copy.LoadRDF(uri));
                    copy.Graph = new Uri("urn:test:graph");
                    Assert.True(copy.LoadRDF(uri));
                    Assert.Equal(generator.NumberOfTriples, copy.NumberOfTriples);
                    Assert.Equal(40, With(copy, Width).Single().Object);
                }
            }
            finally
            {
                store.Stop();
            }
        }

        [Fact]
        public void SetParameterChangesWhatTheAlgorithmComputes()
        {
            using (MetadataGenerator generator = New())
            {
                // Called after construction and before Load, this overrides the script's
                // minFileSize, so the image gives no usable asset and no Width triple.
                generator.SetParameter(Algorithm, "minFileSize", 1000000);
                generator.Load(new List<Asset> { Image("a", 40, 30) });
                generator.Index(null);
                Assert.Equal(0, generator.NumberOfUsableAssets);
                Assert.Empty(With(generator, Width));
            }
        }

        [Fact]
        public void LoadSessionDataIsSavedOnTheSessionNode()
        {
            string rdf = Path.Combine(mDir, "session.ttl");
            using (MetadataGenerator generator = New("urn:test:session-7"))
            using (MetadataGenerator copy = New())
            {
                generator.LoadSessionData(new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("urn:test:operator", "alice") });
                Assert.True(generator.SaveRDF(rdf));
                Assert.True(copy.ReadRDF(rdf));
                ITriple triple = With(copy, "urn:test:operator").Single();
                // Session data hangs off a node whose subject is the session id passed to the
                // constructor.
                Assert.Equal(generator.SessionId, triple.Subject);
                Assert.Equal("urn:test:session-7", triple.Subject);
                Assert.Equal("alice", triple.Object);
            }
        }

        [Fact]
        public void DisposePoolsTheEngineAndExpungeDropsIt()
        {
            string script = Script("pooled", File.ReadAllText(MetadataGenerator.DefaultCmdFile));
            MetadataGenerator first = new MetadataGenerator(script, "cust", "s1", null);
            first.Load(new List<Asset> { Image("a", 40, 30) });
            first.Dispose();
            Assert.Equal(-1, first.NumberOfTriples);
            // After Dispose the first generator reports -1 triples. The script now holds a bad
            // command, yet a new generator on the same path builds and indexes, because it takes
            // the pooled engine and starts with zero triples.
            File.WriteAllText(script, "-bogus\n");
            using (MetadataGenerator reused = new MetadataGenerator(script, "cust", "s2", null))
            {
                Assert.Equal(0, reused.NumberOfTriples);
                reused.Load(new List<Asset> { Image("b", 12, 20) });
                reused.Index(null);
                Assert.Equal(1, reused.NumberOfUsableAssets);
            }
            MetadataGenerator.Expunge();
            // Once Expunge empties the pool, the script is parsed again and -bogus throws.
            Assert.Throws<ApplicationException>(() => new MetadataGenerator(script, "cust", "s3", null));
        }
    }
}
