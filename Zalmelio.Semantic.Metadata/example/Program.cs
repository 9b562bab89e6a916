using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Stubs.Metadata;

namespace Zalmelio.Semantic.Metadata.Example
{
    /// <summary>
    /// Indexes the files in media/ with the engine script beside the program, saves the RDF, reads it back
    /// into a new generator, posts it to the triplestore stand-in, loads it back from there and prints the counts.
    /// </summary>
    class Program
    {
        static void Main()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // These static settings are assigned before any MetadataGenerator is constructed.
            MetadataGenerator.LibDir = baseDir;
            MetadataGenerator.DefaultCmdFile = Path.Combine(baseDir, "example-script.txt");
            MetadataGenerator.DefaultLogLevel = MetadataLogVerbosityLevels.Basic;
            SystemLoggerDelegate log = (format, args) => Console.WriteLine("  [log] " + format, args);

            // Two small photos are drawn beside the shot list, so the media folder holds images of known size.
            foreach (var photo in new[] { Tuple.Create("lake.png", 64, 48), Tuple.Create("sunset.png", 32, 40) })
            {
                // Item2 and Item3 give the size, so lake.png is 64 by 48 and sunset.png is 32 by
                // 40; the width and height triples printed below can be checked against these.
                using (var bitmap = new Bitmap(photo.Item2, photo.Item3))
                {
                    bitmap.Save(Path.Combine(baseDir, "media", photo.Item1), ImageFormat.Png);
                }
            }

            var assets = Directory.GetFiles(Path.Combine(baseDir, "media")).OrderBy(f => f)
                .Select(f => new Asset("http://media.example/" + Path.GetFileName(f), f)).ToList();
            string rdfPath = Path.Combine(baseDir, "example-metadata.ttl");

            // The triplestore stand-in on a free 127.0.0.1 port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Uri store = new Uri("http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/store/");
            probe.Stop();
            LocalTriplestore triplestore = new LocalTriplestore();
            triplestore.Start(store.ToString());

            using (var generator = new MetadataGenerator("customer-1", "urn:example:session-1", log))
            {
                generator.Load(assets);
                generator.Index(percent => Console.WriteLine("indexed: {0}%", percent));
                Console.WriteLine("assets: {0}, usable: {1}, errors: {2}, triples: {3}",
                    assets.Count, generator.NumberOfUsableAssets, generator.NumObservedErrors, generator.NumberOfTriples);
                foreach (var t in generator.GetTriples().Where(t => t.Predicate.EndsWith("ImageWidth") || t.Predicate.EndsWith("ImageHeight")))
                {
                    // Only the text after the last slash is printed, so .../ImageWidth shows as
                    // ImageWidth. With no slash, LastIndexOf gives -1 and the whole predicate is
                    // printed.
                    Console.WriteLine("  {0} {1} = {2}", t.Subject, t.Predicate.Substring(t.Predicate.LastIndexOf('/') + 1), t.Object);
                }
                Console.WriteLine("saved to {0}: {1}", rdfPath, generator.SaveRDF(rdfPath));
                // Arguments are evaluated left to right, so NumberOfTriples is read after PostRDF
                // has run.
                Console.WriteLine("posted to {0}: {1}, triples: {2}", store, generator.PostRDF(store), generator.NumberOfTriples);
            }

            using (var reader = new MetadataGenerator("customer-1", "urn:example:session-2", log))
            {
                Console.WriteLine("read back: {0}", reader.ReadRDF(rdfPath));
                Console.WriteLine("triples read back: {0} (GetTriples: {1})", reader.NumberOfTriples, reader.GetTriples().Count);
            }

            using (var loader = new MetadataGenerator("customer-1", "urn:example:session-3", log))
            {
                Console.WriteLine("loaded from {0}: {1}, triples: {2}", store, loader.LoadRDF(store), loader.NumberOfTriples);
            }
            triplestore.Stop();
        }
    }
}
