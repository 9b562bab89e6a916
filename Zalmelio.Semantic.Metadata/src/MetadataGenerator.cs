/*
 * Wraps a pooled PythiaLite LiteSystem to load media assets, generate metadata for them, and read,
 * write, post or fetch the resulting RDF triples. Idle instances are kept in a static pool keyed
 * by the command script's file name, guarded by one lock. The constructor either reuses a pooled
 * instance or creates one and configures it by running the script's commands, then applies
 * per-session settings. The usual order is construct, Load, Index, then SaveRDF, PostRDF or
 * GetTriples, and finally Dispose, which clears the instance and returns it to the pool. The
 * static settings, above all LibDir and DefaultCmdFile, must be set before the first constructor
 * call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PythiaMixed;
using System.IO;
using System.Text.RegularExpressions;

using System.Collections.Specialized;
using Velneto.RetailPlatform.RpCommonCode;

namespace Zalmelio.Semantic.Metadata
{
    /// <summary>
    /// Index calls this only once, with 100, after generation has finished.
    /// </summary>
    public delegate void MetadataGeneratorProgressCallback(int percent);

    public enum MetadataLogVerbosityLevels
    {
        /// <summary>
        /// Values run from 0 (Nothing) to 9 (DebugAll); both log filters use "&gt;=" against them,
        /// and the same number is handed to LiteSystem.Verbosity, which the "-v" command also
        /// limits to 0–9.
        /// </summary>
        Nothing, Error, Basic, Summary, Detail, Debug, DebugLow, DebugMid, DebugHigh, DebugAll
    };

    public delegate void SystemLoggerDelegate(string format, params object[] args);

    public class MetadataGenerator : IDisposable
    {
        /// <summary>
        /// Property key that GetPredefinedId looks for among an asset's metadata with no subject.
        /// </summary>
        public const string MD5Hash = "http://ns.kodakalaris.com/sem/1.0/Hash_MD5";

        /// <summary>
        /// Prepended to the stored hash value to form the id passed to LoadAssetWithId.
        /// </summary>
        public const string MD5Prefix = "urn:md5:";

        /// <summary>
        /// Guards both sysStack and numPythiaInstances.
        /// </summary>
        private static object systemLock = new object();
        /// <summary>
        /// Maps a script file name without extension to a Stack&lt;LiteSystem&gt; of idle
        /// instances.
        /// </summary>
        private static ListDictionary sysStack = new ListDictionary();
        /// <summary>
        /// Counts instances created in this process; it is never decremented, not even by Expunge,
        /// and is used in start-up log names and to pick the first instance for stdout redirection.
        /// </summary>
        private static int numPythiaInstances = 0;

        /// <summary>
        /// Sets the threshold for start-up logging and the verbosity that every instance is reset
        /// to when it is handed out.
        /// </summary>
        public static MetadataLogVerbosityLevels DefaultLogLevel
        {
            get;
            set;
        }

        /// <summary>
        /// Must name an existing directory or no instance is created; it is also passed to
        /// RegisterAlgorithm.
        /// </summary>
        public static string LibDir { get; set; }
        public static string DefaultCmdFile { get; set; }

        /// <summary>
        /// May be a directory or a file path; for a file path, its directory is used for start-up
        /// logs.
        /// </summary>
        public static string LogPath { get; set; }

        public static bool DefaultUseSequentialGuids { get; set; }
        public static string DefaultAuthenticationCredentials { get; set; }
        /// <summary>
        /// Applied to every instance each time it is handed out, new or reused.
        /// </summary>
        public static int TriplestoreReceiveTimeout { get; set; }

        /// <summary>
        /// Thread count applied by the "-autothreads" command.
        /// </summary>
        public static int NumAutoThreads { get; set; }

        /// <summary>
        /// When true, "-threads" is still validated but neither thread command changes the
        /// instance.
        /// </summary>
        public static bool DisableMultiThreadedMode { get; set; }

        static int? pid;
        /// <summary>
        /// The process id is read once and cached for use in log file names.
        /// </summary>
        private static int PID
        {
            get
            {
                if (!pid.HasValue)
                {
                    using (var p = System.Diagnostics.Process.GetCurrentProcess())
                    {
                        pid = p.Id;
                    }
                }
                return pid.Value;
            }
        }

        /// <summary>
        /// Tab and space; splitting with RemoveEmptyEntries treats runs of them as one separator.
        /// </summary>
        static char[] separators = { '\t', ' ' };

        /// <summary>
        /// Clears the instance's database and log file before pooling it, so the next user starts
        /// empty. The key must match the one GetLiteSystemInstance looks up, the script name
        /// without extension, or the instance will never be reused. The stack for a key is created
        /// on the first release.
        /// </summary>
        static void ReleaseLiteSystem(LiteSystem ls, string scriptNameKey)
        {
            if (ls == null)
            {
                throw new ApplicationException("releasing null PythiaLite system instance!");
            }
            if (string.IsNullOrEmpty(scriptNameKey))
            {
                throw new ApplicationException("releasing PythiaLite system instance with a null/empty scriptNameKey!");
            }
            ls.ClearDatabase();
            ls.Logfile = "";
            lock (systemLock)
            {
                Stack<LiteSystem> sysList = (Stack<LiteSystem>)sysStack[scriptNameKey];
                if (sysList == null)
                {
                    sysList = new Stack<LiteSystem>();
                    sysStack[scriptNameKey] = sysList;
                }
                sysList.Push(ls);
            }
        }
        /// <summary>
        /// Empties every pool stack but keeps the keys; instances currently held by generators are
        /// not affected and will still be pushed back when those are disposed.
        /// </summary>
        public static void Expunge()
        {
            lock (systemLock)
            {
                foreach (Stack<LiteSystem> sysList in sysStack.Values)
                {
                    sysList.Clear();
                }
            }
        }

        /// <summary>
        /// Filters on the static DefaultLogLevel, because no instance level exists yet during
        /// start-up.
        /// </summary>
        private static void LogInitialization(SystemLoggerDelegate logger, MetadataLogVerbosityLevels severity, string format, params object[] args)
        {
            if (logger != null && ( DefaultLogLevel >= severity) )
            {
                logger(format, args);
            }
        }

        /// <summary>
        /// Reads the command file line by line and dispatches on the first token. Any malformed or
        /// unknown command throws ApplicationException, which propagates out of the constructor
        /// while the pool lock is held.
        /// </summary>
        private static void ExecuteCommandFile(LiteSystem sys, StreamReader cmdStream, SystemLoggerDelegate sysLogDelegate)
        {
            string line;

            while ((line = cmdStream.ReadLine()) != null)
            {
                LogInitialization(sysLogDelegate, MetadataLogVerbosityLevels.Detail, line);
                string[] tokens = line.Split(separators, StringSplitOptions.RemoveEmptyEntries);

                // Blank and whitespace-only lines produce no tokens and are skipped.
                if (tokens.Count() > 0)
                {
                    string prefix = tokens[0];

                    if (prefix.Equals("-v"))
                    {
                        int verbosityLevel;

                        // "-v 4" sets verbosity 4; "-v", "-v 12" or "-v 4 5" throw.
                        if (tokens.Count() == 2 && int.TryParse(tokens[1], out verbosityLevel) && verbosityLevel >= 0 && verbosityLevel <= 9)
                        {
                            sys.Verbosity = verbosityLevel;
                        }
                        else
                        {
                            throw new ApplicationException("Bad/missing type argument to -v command");
                        }
                    }
                    else if (prefix.Equals("-algorithm"))
                    {
                        // Exactly one argument is required; "-algorithm" alone or with two
                        // arguments throws.
                        string algorithmUri = tokens.Count() == 2 ? tokens[1] : null;

                        if (algorithmUri == null)
                        {
                            throw new ApplicationException("Bad/missing type argument to -algorithm command");
                        }

                        List<string> algorithmDependencies = new List<string>();

                        // Consumes the following lines as the algorithm's dependencies until a
                        // line that is exactly "--" or end of file; the "--" check runs before
                        // trimming. These lines are never dispatched as commands, and blank or "#"
                        // lines among them are skipped.
                        while ((line = cmdStream.ReadLine()) != null && !line.Equals("--"))
                        {
                            line = line.Trim();
                            if (line.Length > 0 && !line.StartsWith("#"))
                            {
                                algorithmDependencies.Add(line);
                                LogInitialization(sysLogDelegate, MetadataLogVerbosityLevels.Detail, "Computing " + line);
                            }
                        }
                        sys.RegisterAlgorithm(algorithmUri, algorithmDependencies, LibDir);
                        LogInitialization(sysLogDelegate, MetadataLogVerbosityLevels.Basic, "Registered algorithm " + algorithmUri);
                    }
                    else if (prefix.Equals("-parameter"))
                    {
                        char[] quotes = { '"' };
                        // Matches a word key, one whitespace character, then either a
                        // double-quoted string or a run of non-space characters; for example
                        // "-parameter alpha 3 label "a b"" yields (alpha, 3) and (label, a b) once
                        // the quotes are trimmed.
                        Regex paramRegEx = new Regex("(\\w+)\\s((?:\"[^\"]*\")|\\S+)");
                        // The line is trimmed first, so it starts with "-parameter" and the
                        // substring is everything after the command name.
                        string parameters = line.Trim().Substring("-parameter".Length);
                        for (Match m = paramRegEx.Match(parameters); m.Success; m = m.NextMatch())
                        {
                            string key = m.Groups[1].Value;
                            string val = m.Groups[2].Value.Trim(quotes);

                            sys.SetAlgorithmParameter(key, val);
                        }
                    }
                    else if (tokens[0].Equals("-threads"))
                    {
                        int numThreads;

                        // Zero is accepted; negative or non-numeric counts throw.
                        if (tokens.Count() == 2 && int.TryParse(tokens[1], out numThreads) && numThreads >= 0)
                        {
                            if (!DisableMultiThreadedMode)
                            {
                                sys.SetNumThreads(numThreads);
                            }
                        }
                        else
                        {
                            throw new ApplicationException("Bad/missing type argument to -threads command");
                        }
                    }
                    else if (tokens[0].Equals("-autothreads"))
                    {
                        if (!DisableMultiThreadedMode)
                        {
                            sys.SetNumThreads(NumAutoThreads);
                        }
                    }
                    else if (tokens[0].Equals("-runChunksConcurrently") || tokens[0].Equals("-maxChunkSize") || tokens[0].Equals("-clearSubjects") || tokens[0].Equals("-type"))
                    {
                        // ignore -- handled in PythiaLite DLL
                    }
                    else if (tokens[0].StartsWith("#"))
                    {
                        // ignore -- comment
                    }
                    else
                    {
                        throw new ApplicationException("Unsupported command: " + tokens[0]);
                    }
                }
            }
        }

        /// <summary>
        /// Returns null if LibDir is unset or missing, logging why through the given delegate. The
        /// pool key is the script's file name without extension, so two script paths with the same
        /// file name share one pool.
        /// </summary>
        private static LiteSystem GetLiteSystemInstance(string script, string custId, string sessionName, SystemLoggerDelegate sysLogDelegate, string instanceLogFile)
        {
            LiteSystem sys = null;

            string customScript = Path.GetFileNameWithoutExtension(script);
            LogInitialization(sysLogDelegate, MetadataLogVerbosityLevels.Detail, "GetLiteSystemInstance " + custId + " " + sessionName + " " + customScript);

            // Check that the library directory exists
            if (LibDir == null)
            {
                LogInitialization(sysLogDelegate, MetadataLogVerbosityLevels.Error, "GetLiteSystemInstance unable to initialize Pythia instance because MetadataGenerator.LibDir is null.");
                return null;
            }
            if (!Directory.Exists(LibDir))
            {
                LogInitialization(sysLogDelegate, MetadataLogVerbosityLevels.Error, "GetLiteSystemInstance unable to initialize Pythia instance because MetadataGenerator.LibDir, {0}, does not exist.", LibDir);
                return null;
            }
            // Pool lookup, instance creation and command-file execution all run under the lock, so
            // concurrent constructors wait for each other.
            lock (systemLock)
            {
                Stack<LiteSystem> sysList = (Stack<LiteSystem>)sysStack[customScript];
                if (sysList != null && sysList.Count() > 0)
                {
                    sys = sysList.Pop();
                    LogInitialization(sysLogDelegate, MetadataLogVerbosityLevels.Summary, "reusing instance of Pythia");
                }
                else
                {
                    // Incremented before creation, so the first instance is numbered 1.
                    ++numPythiaInstances;

                    LogInitialization(sysLogDelegate, MetadataLogVerbosityLevels.Summary, "initializing instance " + numPythiaInstances + " of Pythia");
                    sys = new LiteSystem();
                    if (sys == null)
                    {
                        LogInitialization(sysLogDelegate, MetadataLogVerbosityLevels.Error, "GetLiteSystemInstance unable to allocate a Pythia instance");
                        return null;
                    }
                    sys.Verbosity = (int)DefaultLogLevel;
                    sys.SetLogTime(true);

                    if (LogPath != null && LogPath.Length > 0)
                    {
                        // Start-up log names combine this timestamp with the process id, e.g.
                        // "<dir>/<timestamp>_PID_<pid>_pythia_startInstance_2.log" for the second
                        // instance.
                        string dt = DateTime.Now.ToString("yyyyMMddHHmmss");
                        string basePath;
                        if (Directory.Exists(LogPath))
                        {
                            basePath = LogPath;
                        }
                        else
                        {
                            basePath = Path.GetDirectoryName(LogPath);
                        }
                        basePath = basePath + System.IO.Path.DirectorySeparatorChar + dt + "_PID_" + PID;
                        string pythiaStdOut = basePath + "_pythia_stdout.log";
                        string pythiaVmStartLog = basePath + "_pythia_startInstance_" + numPythiaInstances + ".log";

                        // Only the first instance in the process redirects stdout to a file.
                        if (1 == numPythiaInstances)
                        {
                            // On the first instance only, redirect stdout to a file for diagnostics
                            sys.RedirectStdOut(pythiaStdOut);
                        }
                        sys.Logfile = pythiaVmStartLog;
                    }

                    // Only new instances run the command file; pooled ones are reused without
                    // running it again.
                    using (StreamReader cmdStream = new StreamReader(script))
                    {
                        ExecuteCommandFile(sys, cmdStream, sysLogDelegate);
                    }
                }
            }

            DateTime now = DateTime.Now;

            // Per-use settings are applied outside the lock, to reused and new instances alike.
            if (sys != null)
            {
                sys.SetSequentialGUIDs(DefaultUseSequentialGuids);
                sys.SetTriplestoreTimeout(TriplestoreReceiveTimeout);

                // reset all the defaults
                sys.Verbosity = (int)DefaultLogLevel;
                sys.SetLogTime(true);
                sys.SetSession(sessionName);
                // An explicit instanceLogFile wins. Otherwise a per-customer, per-session log is
                // set only when LogPath is an existing directory; if not, the log file stays as it
                // was, empty for a reused instance or the start-up log for a new one.
                if (instanceLogFile != null)
                {
                    sys.Logfile = instanceLogFile;
                }
                else
                {
                    if (LogPath != null && LogPath.Length > 0)
                    {
                        if (Directory.Exists(LogPath))
                        {
                            string sysLogFile = LogPath + System.IO.Path.DirectorySeparatorChar + "Pythia_" + custId + "_" + sessionName + "_" + now.ToString("yyyyMMddHHmmss") + ".log";
                            sys.Logfile = sysLogFile;
                        }
                    }
                }
            }

            return (sys);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private bool disposed = false;
        /// <summary>
        /// Returns the instance to the pool only on an explicit Dispose; the finalizer path leaves
        /// sys alone. Exceptions from the release are swallowed, and the object is marked disposed
        /// either way.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (sys != null)
                    {
                        try
                        {
                            ReleaseLiteSystem(sys, shortScriptName);
                            sys = null;
                        }
                        catch (Exception) { }
                    }
                }
                disposed = true;
            }
        }
        ~MetadataGenerator()
        {
            Dispose(false);
        }

        private LiteSystem sys;

        private string shortScriptName;
        private string custId;

        /// <summary>
        /// Log calls this delegate only when it is set and the message severity is at or below
        /// LogLevel.
        /// </summary>
        public SystemLoggerDelegate _logDelegate;
        public SystemLoggerDelegate LogDelegate
        {
            set { _logDelegate = value; }
        }

        private MetadataLogVerbosityLevels _logLevel;
        /// <summary>
        /// Sets both this object's Log threshold and the instance's verbosity, so it needs sys to
        /// be set; the constructor assigns it only after acquiring sys.
        /// </summary>
        public MetadataLogVerbosityLevels LogLevel
        {
            get { return _logLevel; }
            set
            {
                this.sys.Verbosity = (int)value;
                _logLevel = value;
            }
        }

        /// <summary>
        /// Write-only; the graph is passed to the instance as its string form.
        /// </summary>
        public Uri Graph
        {
            set { this.sys.SetDefaultTriplestoreGraph(value.ToString()); }
        }

        private string _authenticationCredentials;
        public string AuthenticationCredentials
        {
            get
            {
                // Falls back to the static default when the instance value is null or empty;
                // PostRDF and LoadRDF use this value.
                return string.IsNullOrEmpty(_authenticationCredentials) ? DefaultAuthenticationCredentials  : _authenticationCredentials;
            }
            set
            {
                _authenticationCredentials = value;
            }
        }
        private void Log(MetadataLogVerbosityLevels severity, string format, params object[] args)
        {
            if (_logDelegate != null && (LogLevel >= severity))
            {
                _logDelegate(format, args);
            }
        }
        public int NumberOfUsableAssets
        {
            get
            {
                // Returns -1 when there is no instance; otherwise counts instances of the
                // predicate named by this string.
                return (sys == null) ? -1 : sys.CountPredicateInstances("http://ns.velneto.com/sem/1.0/SceneContentAnalysisIviLite");
            }
        }
        public int NumberOfTriples
        {
            get
            {
                return sys == null ? -1 : sys.NumTriples;
            }
        }
        public int NumObservedErrors
        {
            get
            {
                return (sys == null) ? -1 : sys.GetNumObservedErrors();
            }
        }
        /// <summary>
        /// Throws instead of dereferencing when no instance is held.
        /// </summary>
        public bool UseHashAsGuid
        {
            set
            {
                if (sys == null)
                {
                    throw new ApplicationException("Unexpected null value for sys; should be initialized in constructor!");
                }
                sys.SetHashAsGUID(value);
            }
        }
        public bool UseSequentialGuids
        {
            set
            {
                this.sys.SetSequentialGUIDs(value);
            }
        }

        /// <summary>
        /// Null when no instance is held.
        /// </summary>
        public string SessionId { get { return sys?.SessionId; } }

        /// <summary>
        /// Factory for metadata generation using the default script.
        /// </summary>
        /// <param name="custId">Used for logging</param>
        /// <param name="sessionName">will be the namespace of the gnerated triples</param>
        public MetadataGenerator(string custId, string sessionName, SystemLoggerDelegate sysLogger, string instanceLogFile=null) : this(DefaultCmdFile, custId, sessionName, sysLogger, instanceLogFile)
        {}

        /// <summary>
        /// Null sessionName and custId become empty strings, and a null or empty script falls back
        /// to DefaultCmdFile; the script file must exist. Acquiring the instance must come before
        /// the LogLevel assignment, because that setter writes to sys.
        /// </summary>
        public MetadataGenerator(string script, string custId, string sessionName, SystemLoggerDelegate sysLogger, string instanceLogFile=null)
        {
            if (sessionName == null)
            {
                sessionName = "";
            }

            if (custId == null)
            {
                custId = "";
            }

            if (String.IsNullOrEmpty(script))
            {
                if (String.IsNullOrEmpty(DefaultCmdFile))
                {
                    throw new ArgumentNullException("script", "MetadataGenerator passed null/empty script and default script is null");
                }
                else
                {
                    script = DefaultCmdFile;
                }
            }
            if (!File.Exists(script))
            {
                throw new ArgumentException("MetadataGenerator passed nonexistent script path " + script);
            }

            sys = GetLiteSystemInstance(script, custId, sessionName, sysLogger, instanceLogFile);

            if (sys == null)
            {
                throw new ApplicationException("Unable to create PythiaLite System instance");
            }

            this.custId = custId;
            this.shortScriptName = Path.GetFileNameWithoutExtension(script);
            this.LogLevel = DefaultLogLevel;

            if (sysLogger != null)
            {
                this.LogDelegate = sysLogger;
            }
        }
 
        /// <summary>
        /// Searches only metadata groups with an empty subject, taking the first property keyed
        /// MD5Hash. If none is found, the default pair has a null value and null is returned; a
        /// hash "abc" yields MD5Prefix followed by "abc".
        /// </summary>
        public string GetPredefinedId( Asset a)
        {
            if (a.Metadata != null)
            {
                var md5 = a.Metadata.Where(x=>string.IsNullOrEmpty(x.Key)).SelectMany(x=>x.Value).FirstOrDefault(x=>x.Key.Equals(MD5Hash));
                string contentHash = (string)md5.Value;

                if (!string.IsNullOrEmpty(contentHash))
                {
                    return MD5Prefix + contentHash;
                }
            }
            return null;
        }

        /// <summary>
        /// Assets with a null MediaPath are only logged. Each other asset is loaded with a
        /// predefined id when GetPredefinedId finds one, and its metadata triples are added only if
        /// a subject came back. A duplicate asset is logged and its metadata skipped, and the loop
        /// continues.
        /// </summary>
        public void Load( List< Asset> assets)
        {
            Log(MetadataLogVerbosityLevels.Summary, "loading assets");

            foreach (Asset a in assets)
            {
                if (a.MediaPath != null)
                {
                    bool good;
                    string myid = GetPredefinedId(a);
                    string subject = null;

                    // The full path is used only in the duplicate-asset log message.
                    string fullpath = Path.GetFullPath(a.MediaPath);

                    good = true;

                    try
                    {
                        subject = (myid == null) ? sys.LoadAsset(a.OriginalURI, a.MediaPath) : sys.LoadAssetWithId(myid, a.OriginalURI, a.MediaPath);

                        good = subject != null;
                    }
                    catch (DuplicateAssetDetectedException)
                    {
                          good = false;
                          Log(MetadataLogVerbosityLevels.Error, "Duplicate URI: {0} {1} (full path {2}", a.OriginalURI, a.MediaPath, fullpath);
                    }

                    if (good && a.Metadata != null && a.Metadata.Count > 0)
                    {
                        List<Triple> triples = new List<Triple>();

                        foreach (var sm in a.Metadata)
                        {
                            // A group with an empty key describes the asset itself, so it takes
                            // the subject returned by the load.
                            AddMetadata(triples, sm.Key == string.Empty ? subject : sm.Key, sm.Value, a.OriginalURI);
                        }

                        // All of an asset's groups are loaded in one call.
                        sys.LoadStoredTriples(triples);
                    }
                }

                Log(MetadataLogVerbosityLevels.Detail, "URI: {0} {1}", a.OriginalURI, a.MediaPath);
            }
        }

        /// <summary>
        /// Converts each property into a typed triple based on its runtime type. An unsupported
        /// type throws NotSupportedException; that ends Load, so this asset's triples and any later
        /// assets are not loaded.
        /// </summary>
        private void AddMetadata(IList<Triple> triples, string subj, List<KeyValuePair<string, object>> meta, string orignalURI = null)
        {
            foreach (KeyValuePair<string, object> pred in meta)
            {
                Type t = pred.Value.GetType();

                // Both int and long are stored as Int32; a long such as a 5,000,000,000-byte file
                // size overflows and is logged and skipped, while the other properties still go
                // through.
                if (t == typeof(int) || t == typeof(long))    // Long can have file size,
                {
                    try
                    {
                        int v = Convert.ToInt32(pred.Value);
                        triples.Add(new Triple(subj, pred.Key, v));
                    }
                    catch (OverflowException)
                    {
                        Log(MetadataLogVerbosityLevels.Error, "Metadata in the file "+orignalURI+" for property "+pred.Key+" is outside of allowed range; skipping");
                    }
                }
                else if (t == typeof(Double) || t == typeof(Single))
                {
                    // float and double are both stored as double.
                    double v = Convert.ToDouble(pred.Value);
                    triples.Add(new Triple(subj, pred.Key, v));
                }
                else if (t == typeof(string) || t == typeof(Uri))
                {
                    string v = pred.Value.ToString();
                    triples.Add(new Triple(subj, pred.Key, v));
                }
                else if (t == typeof(DateTime))
                {
                    DateTime dt = (DateTime)pred.Value;
                    // Milliseconds are written only when non-zero: 12:30:05.250 gives "…
                    // 12:30:05.250", while 12:30:05.000 gives "… 12:30:05".
                    string obj = dt.ToString((dt.Millisecond > 0 ? "yyyy-MM-dd HH:mm:ss.fff" : "yyyy-MM-dd HH:mm:ss"));
                    triples.Add(new Triple(subj, pred.Key, obj));
                }
                else
                {
                    throw new NotSupportedException("Unsupported metadata type " + t + " for property " + pred.Key);
                }
            }
        }

        /// <summary>
        /// Generation runs synchronously; if it throws, the callback is never called.
        /// </summary>
        public void Index(MetadataGeneratorProgressCallback cb)
        {
            sys.GenerateAllMetadata();
            if (cb != null)
            {
                cb(100);
            }
        }

        /// <summary>
        /// GetStoredTriples is given a list holding one triple whose parts are all empty strings,
        /// and its return value is what this method returns.
        /// </summary>
        public List<ITriple> GetTriples()
        {
            var triples = new List<ITriple>();
            triples.Add(new Triple("", "", ""));
            return sys.GetStoredTriples(triples);
        }

        /// <summary>
        /// Exceptions are caught and logged, so failure shows only as a false return.
        /// </summary>
        public bool SaveRDF(string rdfPath)
        {
            bool rc = false;
            Log(MetadataLogVerbosityLevels.Basic, "writing RDF");
            try
            {
                int numTriples = this.sys.WriteTurtle(rdfPath, true);

                Log(MetadataLogVerbosityLevels.Basic, "MetadataGenerator.SaveRDF({0}) saved {1} triples", (rdfPath == null) ? "null" : rdfPath, numTriples);
                rc = true;
            }
            catch (Exception e)
            {
                Log(MetadataLogVerbosityLevels.Error, "MetadataGenerator.SaveRDF({0}) generated exception {1}. RDF was not saved.", (rdfPath == null) ? "null" : rdfPath, e.Message);
            }

            return rc;
        }

        /// <summary>
        /// Exceptions are caught and logged, so failure shows only as a false return.
        /// </summary>
        public bool ReadRDF(string rdfPath)
        {
            bool rc = false;
            Log(MetadataLogVerbosityLevels.Basic, "reading RDF");
            try
            {
                int numTriples = this.sys.ReadTurtle(rdfPath);

                Log(MetadataLogVerbosityLevels.Basic, "MetadataGenerator.ReadRDF({0}) saved {1} triples", (rdfPath == null) ? "null" : rdfPath, numTriples);
                rc = true;
            }
            catch (Exception e)
            {
                Log(MetadataLogVerbosityLevels.Error, "MetadataGenerator.ReadRDF({0}) generated exception {1}.", (rdfPath == null) ? "null" : rdfPath, e.Message);
            }
            return rc;
        }

        /// <summary>
        /// A null Uri is logged and returns false without touching the instance; the post uses the
        /// instance or default credentials.
        /// </summary>
        public bool PostRDF(Uri triplestore)
        {
            bool rc = false;

            if (triplestore == null)
            {
                Log(MetadataLogVerbosityLevels.Error, "MetadataGenerator.PostRDF was passed a null Uri value");
                return (false);
            }

            Log(MetadataLogVerbosityLevels.Summary, String.Format("posting RDF to {0}", triplestore));
            try
            {
                int numTriples = this.sys.PostRDF(triplestore.ToString(), AuthenticationCredentials, true);

                Log(MetadataLogVerbosityLevels.Summary, String.Format("RDF posted to {0} {1} triples", triplestore, numTriples));
                rc = true;
            }
            catch (Exception e)
            {
                Log(MetadataLogVerbosityLevels.Error, String.Format("MetadataGenerator.PostRDF({0}) generated exception {1}.", triplestore, e.Message));
            }
            return (rc);
        }

        /// <summary>
        /// A null Uri is logged and returns false; the load uses the same credentials as PostRDF.
        /// </summary>
        public bool LoadRDF(Uri triplestore)
        {
            bool rc = false;

            if (triplestore == null)
            {
                Log(MetadataLogVerbosityLevels.Error, "MetadataGenerator.LoadRDF was passed a null Uri value");
                return (false);
            }

            Log(MetadataLogVerbosityLevels.Basic, String.Format("loading RDF from {0}", triplestore));
            try
            {
                int numTriples = this.sys.LoadRDF(triplestore.ToString(), AuthenticationCredentials);

                Log(MetadataLogVerbosityLevels.Summary, String.Format("RDF loaded from {0} {1} triples", triplestore, numTriples));
                rc = true;
            }
            catch (Exception e)
            {
                Log(MetadataLogVerbosityLevels.Error, String.Format("MetadataGenerator.LoadRDF({0}) generated exception {1}.", triplestore, e.Message));
            }
            return (rc);
        }

        /// <summary>
        /// Joins the name and value with one space into a single argument, e.g. ("algo",
        /// "threshold", 0.5) becomes SetAlgorithmParameter("algo", "threshold 0.5").
        /// </summary>
        public void SetParameter(string algorithm, string parameterName, object val)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append(parameterName);
            sb.Append(" ");
            sb.Append(val.ToString());

            sys.SetAlgorithmParameter(algorithm, sb.ToString());
        }

        /// <summary>
        /// Each pair becomes a triple with an empty subject, and the whole list is handed to the
        /// instance in one call.
        /// </summary>
        public void LoadSessionData(IList<KeyValuePair<string, string>> metadata)
        {
            List<Triple> triples = new List<Triple>();

            foreach (KeyValuePair<string, string> kv in metadata)
            {
                triples.Add(new Triple("", kv.Key, kv.Value));
            }

            sys.SetSessionData(triples);
        }

    }
}
