// Stand-in for the platform's DocumentDB client (VelnetoRSSWebServicesStorage): documents are JSON files in a folder.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using RPCommonDefs;
using Velneto.RetailPlatform.Config;
using Velneto.RetailPlatform.Instrumentation;
using Velneto.RetailPlatform.SOA.Common;
using VelnetoRSSWebServices.Caching;

namespace VelnetoRSSWebServicesStorage
{
    /// <summary>
    /// Outcome of a document read.
    /// </summary>
    public enum KADocumentDBClientStatus
    {
        Success,
        NotExists
    }

    /// <summary>
    /// A caller's cached copy of a document: the entity id it holds and when it was fetched.
    /// </summary>
    public class CumulusETag
    {
        private readonly DateTime mLastModified;

        public CumulusETag(string entityId, DateTime lastModified)
        {
            EntityId = entityId;
            mLastModified = lastModified;
        }

        public string EntityId { get; private set; }

        /// <summary>
        /// True when the document has not changed since the cached copy's time.
        /// </summary>
        public bool CachedResourceIsValid(DateTime documentLastModified)
        {
            return documentLastModified.ToUniversalTime() <= mLastModified.ToUniversalTime();
        }
    }

    /// <summary>
    /// A stored document as read: its JSON and the store's ETag and last-modified time.
    /// </summary>
    public class KASerializableDocument
    {
        public KADocumentDBClientStatus Status { get; set; }

        /// <summary>
        /// The document's UTF-8 JSON.
        /// </summary>
        public byte[] JSON { get; set; }

        /// <summary>
        /// Quoted version tag; changes whenever the stored JSON changes.
        /// </summary>
        public string ETag { get; set; }

        public DateTime? LastModifiedDT { get; set; }

        public T DeserializeDocument<T>()
        {
            return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(JSON));
        }
    }

    /// <summary>
    /// One document returned by a query.
    /// </summary>
    public class KAQueryResult<T>
    {
        public T Obj { get; set; }
    }

    public interface IKADocumentDBClient
    {
        void Init();

        KASerializableDocument GetSerializableDocumentFromCache(string id, string partitionKey, string caller, bool useCache);

        IEnumerable<KAQueryResult<T>> QueryDocuments<T>(string sql, string partitionKey);
    }

    /// <summary>
    /// Reads documents kept as &lt;DocumentDBFolder&gt;/&lt;collection&gt;/&lt;partition key&gt;/&lt;id&gt;.json.
    /// The folder is the appSetting DocumentDBFolder (relative to the application folder); the
    /// collection is the value CollectionId under the Cfg key the PlatformConfig names.
    /// </summary>
    public class KADocumentDBClient : IKADocumentDBClient
    {
        static readonly Regex sIdQuery = new Regex(@"^\s*SELECT\s+\*\s+FROM\s+c\s+WHERE\s+c\.id\s*=\s*'([^']*)'\s*$",
                                                   RegexOptions.IgnoreCase);

        readonly PlatformConfig mConfig;
        readonly ITraceLoggingHelper mLog;
        string mCollectionFolder;

        /// <summary>
        /// Cache of documents read with useCache, keyed "&lt;id&gt;_&lt;partition key&gt;".
        /// </summary>
        public static IObjectCache DocumentDBCache { get; } = new ObjectCacheCmls("DocumentDB");

        public KADocumentDBClient(PlatformConfig config, ITraceLoggingHelper log)
        {
            mConfig = config;
            mLog = log;
        }

        /// <summary>
        /// Finds the collection folder; throws when it does not exist.
        /// </summary>
        void IKADocumentDBClient.Init()
        {
            string root = ConfigurationManager.AppSettings["DocumentDBFolder"];
            if (string.IsNullOrEmpty(root))
            {
                throw new ConfigurationErrorsException("appSetting DocumentDBFolder is not set");
            }

            string collection = Cfg.GetString(mConfig.ConfigKeyPath, "CollectionId");
            mCollectionFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, root, collection);
            if (!Directory.Exists(mCollectionFolder))
            {
                throw new DirectoryNotFoundException("DocumentDB collection folder not found: " + mCollectionFolder);
            }
            mLog.LogInfo("DocumentDB collection {0} at {1}", collection, mCollectionFolder);
        }

        public KASerializableDocument GetSerializableDocumentFromCache(string id, string partitionKey, string caller, bool useCache)
        {
            string key = id + "_" + partitionKey;
            if (useCache && DocumentDBCache.Get(key) is KASerializableDocument cached)
            {
                return cached;
            }

            string path = DocumentPath(partitionKey, id);
            if (path == null || !File.Exists(path))
            {
                mLog.LogDebug("{0}: document {1} in partition {2} not found", caller, id, partitionKey);
                return new KASerializableDocument { Status = KADocumentDBClientStatus.NotExists };
            }

            byte[] json = File.ReadAllBytes(path);
            var document = new KASerializableDocument
            {
                Status = KADocumentDBClientStatus.Success,
                JSON = json,
                LastModifiedDT = File.GetLastWriteTimeUtc(path)
            };
            using (var sha = SHA1.Create())
            {
                document.ETag = "\"" + BitConverter.ToString(sha.ComputeHash(json)).Replace("-", "").ToLowerInvariant() + "\"";
            }

            if (useCache)
            {
                DocumentDBCache.Save(key, document);
            }
            return document;
        }

        /// <summary>
        /// Answers only "SELECT * FROM c WHERE c.id = '&lt;id&gt;'", over one partition or, when
        /// partitionKey is null, over all of them.
        /// </summary>
        public IEnumerable<KAQueryResult<T>> QueryDocuments<T>(string sql, string partitionKey)
        {
            Match match = sIdQuery.Match(sql ?? "");
            if (!match.Success)
            {
                mLog.LogErr("Query not supported by the DocumentDB stand-in: {0}", sql);
                throw new NotSupportedException("Only SELECT * FROM c WHERE c.id = '<id>' is supported");
            }

            string id = match.Groups[1].Value;
            IEnumerable<string> partitions = partitionKey != null
                ? new[] { partitionKey }
                : Array.ConvertAll(Directory.GetDirectories(mCollectionFolder), Path.GetFileName);

            var results = new List<KAQueryResult<T>>();
            foreach (string partition in partitions)
            {
                string path = DocumentPath(partition, id);
                if (path != null && File.Exists(path))
                {
                    results.Add(new KAQueryResult<T> { Obj = JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) });
                }
            }
            return results;
        }

        /// <summary>
        /// The file of a document, or null when the id or partition key is not a plain file name.
        /// </summary>
        string DocumentPath(string partitionKey, string id)
        {
            if (!IsPlainName(partitionKey) || !IsPlainName(id))
            {
                return null;
            }
            return Path.Combine(mCollectionFolder, partitionKey, id + ".json");
        }

        static bool IsPlainName(string name)
        {
            return !string.IsNullOrEmpty(name) && name != "." && name != ".."
                   && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && name.IndexOf('\\') < 0;
        }
    }
}
