// Stand-in for the PythiaLite metadata engine (PythiaMixed): triples in memory, algorithms computed from the asset files, Turtle files and an HTTP triplestore.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

using Velneto.RetailPlatform.RpCommonCode;

namespace PythiaMixed
{
    /// <summary>
    /// One engine: a triple store, registered algorithms with their parameters, loaded assets and a session.
    /// An algorithm computes, for each loaded asset, the properties its script lines name (FileSize,
    /// ImageWidth, ImageHeight, by the local name of the line's URI) and records itself as a triple whose
    /// predicate is the algorithm URI; an asset it cannot read is counted as an observed error.
    /// </summary>
    public class LiteSystem
    {
        private const string Ns = "http://ns.velneto.com/sem/1.0/";
        private const string XsdDouble = "http://www.w3.org/2001/XMLSchema#double";
        private static readonly string[] Computable = { "FileSize", "ImageWidth", "ImageHeight" };
        private static readonly Regex TurtleLine = new Regex("^<([^>]*)>\\s+<([^>]*)>\\s+(?:\"((?:[^\"\\\\]|\\\\.)*)\"(?:\\^\\^<([^>]*)>)?|(-?\\d+))\\s*\\.$");

        private static readonly object sLogLock = new object();
        private static TextWriter sStdOut;

        private class AssetNode
        {
            public string Subject;
            public string OriginalUri;
            public string MediaPath;
            public bool Done;
        }

        private readonly List<Triple> mTriples = new List<Triple>();
        private readonly List<Triple> mSessionData = new List<Triple>();
        private readonly List<AssetNode> mAssets = new List<AssetNode>();
        private readonly Dictionary<string, List<string>> mAlgorithms = new Dictionary<string, List<string>>();
        private readonly Dictionary<string, string> mParameters = new Dictionary<string, string>();
        private int mVerbosity;
        private bool mLogTime;
        private string mLogfile = "";
        private int mNumThreads;
        private bool mSequentialGuids;
        private bool mHashAsGuid;
        private int mSequence;
        private int mTimeout;
        private string mGraph;
        private int mErrors;

        #region Settings and logging

        public int Verbosity { set { mVerbosity = value; } }

        public void SetLogTime(bool logTime)
        {
            mLogTime = logTime;
        }

        /// <summary>Engine log file; "" sends the log to the engine's stdout.</summary>
        public string Logfile { set { mLogfile = value ?? ""; } }

        /// <summary>Sends the engine's stdout (log lines without a log file) of every instance to the file.</summary>
        public void RedirectStdOut(string path)
        {
            sStdOut = new StreamWriter(path, true) { AutoFlush = true };
        }

        public void SetNumThreads(int numThreads)
        {
            mNumThreads = numThreads;
        }

        public void SetSequentialGUIDs(bool sequential)
        {
            mSequentialGuids = sequential;
        }

        /// <summary>New asset subjects become urn:md5:&lt;hash of the file&gt;.</summary>
        public void SetHashAsGUID(bool hashAsGuid)
        {
            mHashAsGuid = hashAsGuid;
        }

        /// <summary>Receive timeout in milliseconds for PostRDF/LoadRDF; 0 keeps the default.</summary>
        public void SetTriplestoreTimeout(int milliseconds)
        {
            mTimeout = milliseconds;
        }

        /// <summary>Named graph that PostRDF/LoadRDF use; null means the default graph.</summary>
        public void SetDefaultTriplestoreGraph(string graphUri)
        {
            mGraph = graphUri;
        }

        /// <summary>The session node: the session name, or a new urn:uuid when the name is empty.</summary>
        public void SetSession(string sessionName)
        {
            SessionId = string.IsNullOrEmpty(sessionName) ? NewUuid() : sessionName;
        }

        public string SessionId { get; private set; }

        private void Log(int level, string format, params object[] args)
        {
            if (level > mVerbosity)
            {
                return;
            }
            string line = (mLogTime ? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") : "") + "PythiaLite: " + string.Format(CultureInfo.InvariantCulture, format, args);
            lock (sLogLock)
            {
                if (mLogfile.Length > 0)
                {
                    File.AppendAllText(mLogfile, line + Environment.NewLine);
                }
                else
                {
                    (sStdOut ?? Console.Out).WriteLine(line);
                }
            }
        }

        private void Error(string format, params object[] args)
        {
            Interlocked.Increment(ref mErrors);
            Log(1, "error: " + format, args);
        }

        private string NewUuid()
        {
            return "urn:uuid:" + (mSequentialGuids ? new Guid(++mSequence, 0, 0, new byte[8]) : Guid.NewGuid());
        }

        #endregion

        #region Algorithms

        /// <summary>
        /// Registers an algorithm computing the properties its lines name; throws for a line it cannot compute.
        /// </summary>
        public void RegisterAlgorithm(string algorithmUri, List<string> computes, string libDir)
        {
            string unknown = computes.FirstOrDefault(c => !Computable.Contains(LocalName(c)));
            if (unknown != null)
            {
                throw new ArgumentException("algorithm " + algorithmUri + " cannot compute " + unknown);
            }
            mAlgorithms[algorithmUri] = new List<string>(computes);
            Log(3, "registered {0} from {1}", algorithmUri, libDir);
        }

        /// <summary>
        /// (algorithm URI, "name value") sets a parameter of that algorithm; (name, value) sets it for all.
        /// minFileSize (bytes) is the one the algorithms read: smaller files are skipped.
        /// </summary>
        public void SetAlgorithmParameter(string first, string second)
        {
            if (mAlgorithms.ContainsKey(first))
            {
                string[] nameValue = second.Split(new[] { ' ' }, 2);
                mParameters[first + " " + nameValue[0]] = nameValue.Length > 1 ? nameValue[1] : "";
            }
            else
            {
                mParameters[first] = second;
            }
        }

        /// <summary>Runs every registered algorithm over the assets not yet indexed.</summary>
        public void GenerateAllMetadata()
        {
            List<AssetNode> pending = mAssets.Where(a => !a.Done).ToList();
            ParallelOptions options = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, mNumThreads) };
            Parallel.ForEach(pending, options, asset =>
            {
                List<Triple> found = new List<Triple>();
                foreach (KeyValuePair<string, List<string>> algorithm in mAlgorithms)
                {
                    found.AddRange(RunAlgorithm(algorithm.Key, algorithm.Value, asset));
                }
                lock (mTriples)
                {
                    mTriples.AddRange(found);
                }
                asset.Done = true;
            });
            Log(3, "indexed {0} assets", pending.Count);
        }

        private List<Triple> RunAlgorithm(string algorithmUri, List<string> computes, AssetNode asset)
        {
            List<Triple> found = new List<Triple>();
            try
            {
                long size = new FileInfo(asset.MediaPath).Length;
                string minSize;
                if ((mParameters.TryGetValue(algorithmUri + " minFileSize", out minSize) || mParameters.TryGetValue("minFileSize", out minSize))
                    && size < long.Parse(minSize, CultureInfo.InvariantCulture))
                {
                    Log(4, "{0} skips {1}: {2} bytes", algorithmUri, asset.OriginalUri, size);
                    return found;
                }
                Size? dimensions = null;
                foreach (string property in computes)
                {
                    string name = LocalName(property);
                    if (name != "FileSize" && dimensions == null)
                    {
                        dimensions = ImageSize(asset.MediaPath);
                    }
                    int value = name == "FileSize" ? (int)size : name == "ImageWidth" ? dimensions.Value.Width : dimensions.Value.Height;
                    found.Add(new Triple(asset.Subject, property, value));
                }
                found.Add(new Triple(asset.Subject, algorithmUri, computes.Count));
            }
            catch (Exception e)
            {
                Error("{0} failed on {1}: {2}", algorithmUri, asset.OriginalUri, e.Message);
                found.Clear();
            }
            return found;
        }

        private static Size ImageSize(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            using (Image image = Image.FromStream(stream, false, false))
            {
                return image.Size;
            }
        }

        private static string LocalName(string uri)
        {
            return uri.Substring(uri.LastIndexOfAny(new[] { '/', '#' }) + 1);
        }

        #endregion

        #region Store

        public string LoadAsset(string originalUri, string mediaPath)
        {
            return LoadAssetWithId(null, originalUri, mediaPath);
        }

        /// <summary>
        /// Adds the asset node (its original URI and media path) and returns its subject, or null when the file is missing.
        /// </summary>
        public string LoadAssetWithId(string id, string originalUri, string mediaPath)
        {
            if (!File.Exists(mediaPath))
            {
                Error("no media file {0} for {1}", mediaPath, originalUri);
                return null;
            }
            string subject = id ?? (mHashAsGuid ? "urn:md5:" + AdditionalMetaData.Md5Hex(mediaPath) : NewUuid());
            if (mAssets.Any(a => a.OriginalUri == originalUri || a.Subject == subject))
            {
                throw new DuplicateAssetDetectedException("asset already loaded: " + originalUri + " as " + subject);
            }
            mAssets.Add(new AssetNode { Subject = subject, OriginalUri = originalUri, MediaPath = mediaPath });
            mTriples.Add(new Triple(subject, Ns + "OriginalURI", originalUri));
            mTriples.Add(new Triple(subject, Ns + "MediaPath", Path.GetFullPath(mediaPath)));
            return subject;
        }

        public void LoadStoredTriples(List<Triple> triples)
        {
            mTriples.AddRange(triples);
        }

        /// <summary>Replaces the session-level triples; a "" subject stands for the session node.</summary>
        public void SetSessionData(List<Triple> triples)
        {
            mSessionData.Clear();
            mSessionData.AddRange(triples);
        }

        /// <summary>Stored triples matching any of the patterns ("" matches anything).</summary>
        public List<ITriple> GetStoredTriples(List<ITriple> patterns)
        {
            return mTriples.Where(t => patterns.Any(p => Matches(p.Subject, t.Subject) && Matches(p.Predicate, t.Predicate)
                && ("".Equals(p.Object) || Equals(p.Object, t.Object)))).Cast<ITriple>().ToList();
        }

        private static bool Matches(string pattern, string value)
        {
            return pattern == "" || pattern == value;
        }

        public int NumTriples { get { return mTriples.Count; } }

        public int CountPredicateInstances(string predicateUri)
        {
            return mTriples.Count(t => t.Predicate == predicateUri);
        }

        public int GetNumObservedErrors()
        {
            return mErrors;
        }

        /// <summary>Deletes triples, assets, session data and errors; algorithms and parameters stay.</summary>
        public void ClearDatabase()
        {
            mTriples.Clear();
            mSessionData.Clear();
            mAssets.Clear();
            mErrors = 0;
            mSequence = 0;
        }

        #endregion

        #region Turtle and triplestore

        /// <summary>Writes the store (and the session data when includeSession) as Turtle; returns the triple count.</summary>
        public int WriteTurtle(string path, bool includeSession)
        {
            int count;
            File.WriteAllText(path, ToTurtle(includeSession, out count));
            return count;
        }

        /// <summary>Adds the triples of a Turtle file written by WriteTurtle; returns their count.</summary>
        public int ReadTurtle(string path)
        {
            return AddTurtle(File.ReadAllText(path, Encoding.UTF8));
        }

        /// <summary>POSTs the store as Turtle to the triplestore's graph; returns the triple count.</summary>
        public int PostRDF(string uri, string credentials, bool includeSession)
        {
            int count;
            byte[] body = Encoding.UTF8.GetBytes(ToTurtle(includeSession, out count));
            HttpWebRequest request = CreateRequest(uri, credentials, "POST");
            request.ContentType = "text/turtle";
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }
            using (request.GetResponse())
            {
            }
            Log(3, "posted {0} triples to {1}", count, uri);
            return count;
        }

        /// <summary>GETs the triplestore's graph as Turtle and adds its triples; returns their count.</summary>
        public int LoadRDF(string uri, string credentials)
        {
            HttpWebRequest request = CreateRequest(uri, credentials, "GET");
            request.Accept = "text/turtle";
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return AddTurtle(reader.ReadToEnd());
            }
        }

        private HttpWebRequest CreateRequest(string uri, string credentials, string method)
        {
            string url = mGraph == null ? uri : uri + (uri.Contains("?") ? "&" : "?") + "graph=" + Uri.EscapeDataString(mGraph);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            if (mTimeout > 0)
            {
                request.Timeout = mTimeout;
                request.ReadWriteTimeout = mTimeout;
            }
            if (!string.IsNullOrEmpty(credentials))
            {
                request.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials));
            }
            return request;
        }

        /// <summary>One triple a line: &lt;s&gt; &lt;p&gt; then an integer, a double literal or a string literal.</summary>
        private string ToTurtle(bool includeSession, out int count)
        {
            List<Triple> triples = includeSession
                ? mTriples.Concat(mSessionData.Select(t => t.Subject == "" ? new Triple(SessionId, t.Predicate, t.Object) : t)).ToList()
                : mTriples;
            StringBuilder sb = new StringBuilder();
            foreach (Triple t in triples)
            {
                sb.Append('<').Append(t.Subject).Append("> <").Append(t.Predicate).Append("> ");
                if (t.Object is int)
                {
                    sb.Append(((int)t.Object).ToString(CultureInfo.InvariantCulture));
                }
                else if (t.Object is double)
                {
                    sb.Append('"').Append(((double)t.Object).ToString("R", CultureInfo.InvariantCulture)).Append("\"^^<").Append(XsdDouble).Append('>');
                }
                else
                {
                    sb.Append('"').Append(((string)t.Object).Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r")).Append('"');
                }
                sb.Append(" .\n");
            }
            count = triples.Count;
            return sb.ToString();
        }

        private int AddTurtle(string turtle)
        {
            List<Triple> triples = new List<Triple>();
            foreach (string raw in turtle.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                Match m = TurtleLine.Match(line);
                if (!m.Success)
                {
                    throw new FormatException("unsupported Turtle line: " + line);
                }
                string s = m.Groups[1].Value, p = m.Groups[2].Value;
                if (m.Groups[5].Success)
                {
                    triples.Add(new Triple(s, p, int.Parse(m.Groups[5].Value, CultureInfo.InvariantCulture)));
                }
                else if (m.Groups[4].Value == XsdDouble)
                {
                    triples.Add(new Triple(s, p, double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture)));
                }
                else
                {
                    triples.Add(new Triple(s, p, Regex.Replace(m.Groups[3].Value, "\\\\(.)", c => c.Groups[1].Value == "n" ? "\n" : c.Groups[1].Value == "r" ? "\r" : c.Groups[1].Value)));
                }
            }
            mTriples.AddRange(triples);
            return triples.Count;
        }

        #endregion
    }
}
