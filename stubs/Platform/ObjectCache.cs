// Stand-in for the platform's object caches (RPCommonDefs, VelnetoRSSWebServices.Caching): the AppFabric/Cumulus caches kept in process memory.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace RPCommonDefs
{
    /// <summary>
    /// A named cache of objects by string key.
    /// </summary>
    public interface IObjectCache
    {
        string Name();
        object Get(string key);
        void Save(string key, object value);
        List<string> AllKeys();
        void Remove(string key);
        bool RemoveAll();
        bool RemoveAll(string pattern);
    }
}

namespace VelnetoRSSWebServices.Caching
{
    using RPCommonDefs;

    /// <summary>
    /// Names of the platform's caches (also the subkeys of Cfg ObjectServices\CacheSettings).
    /// </summary>
    public static class CumulusCacheNames
    {
        public const string ContentSearchStarterCollections = "ContentSearchStarterCollections";
    }

    /// <summary>
    /// In place of an AppFabric cache: entries live in process memory, and every instance made with
    /// the same cache name (any case) shares them. Entries stay until removed. Like the real cache, an
    /// entry is a serialized copy (DataContractSerializer) and each Get returns a new object.
    /// </summary>
    public class ObjectCacheAppFabric : IObjectCache
    {
        private static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, KeyValuePair<System.Type, byte[]>>> mCaches =
            new ConcurrentDictionary<string, ConcurrentDictionary<string, KeyValuePair<System.Type, byte[]>>>(System.StringComparer.OrdinalIgnoreCase);

        private readonly string mName;
        private readonly ConcurrentDictionary<string, KeyValuePair<System.Type, byte[]>> mEntries;

        public ObjectCacheAppFabric(string cacheName)
        {
            mName = cacheName;
            mEntries = mCaches.GetOrAdd(cacheName, n => new ConcurrentDictionary<string, KeyValuePair<System.Type, byte[]>>());
        }

        #region IObjectCache
        public string Name()
        {
            return mName;
        }

        /// <summary>A copy of the stored object, or null when the key is not in the cache.</summary>
        public object Get(string key)
        {
            KeyValuePair<System.Type, byte[]> entry;
            if (!mEntries.TryGetValue(key, out entry))
            {
                return null;
            }
            using (MemoryStream stream = new MemoryStream(entry.Value))
            {
                return new DataContractSerializer(entry.Key).ReadObject(stream);
            }
        }

        public void Save(string key, object value)
        {
            System.Type type = value == null ? typeof(object) : value.GetType();
            using (MemoryStream stream = new MemoryStream())
            {
                new DataContractSerializer(type).WriteObject(stream, value);
                mEntries[key] = new KeyValuePair<System.Type, byte[]>(type, stream.ToArray());
            }
        }

        public List<string> AllKeys()
        {
            return mEntries.Keys.ToList();
        }

        public void Remove(string key)
        {
            KeyValuePair<System.Type, byte[]> entry;
            mEntries.TryRemove(key, out entry);
        }

        public bool RemoveAll()
        {
            mEntries.Clear();
            return true;
        }

        /// <summary>Removes the keys matching a glob pattern ('*' any run, '?' one character).</summary>
        public bool RemoveAll(string pattern)
        {
            Regex match = new Regex("^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.Singleline);
            foreach (string key in mEntries.Keys.Where(k => match.IsMatch(k)))
            {
                Remove(key);
            }
            return true;
        }
        #endregion
    }

    /// <summary>
    /// In place of a Cumulus (Redis) cache: the same in-process store as ObjectCacheAppFabric, by cache name.
    /// </summary>
    public class ObjectCacheCmls : ObjectCacheAppFabric
    {
        public ObjectCacheCmls(string cacheName) : base(cacheName)
        {
        }
    }

    /// <summary>
    /// A cache that keeps nothing, used when caching is turned off.
    /// </summary>
    public class NullObjectCache : IObjectCache
    {
        private readonly string mName;

        public NullObjectCache(string name)
        {
            mName = name;
        }

        #region IObjectCache
        public string Name()
        {
            return mName;
        }

        public object Get(string key)
        {
            return null;
        }

        public void Save(string key, object value)
        {
        }

        public List<string> AllKeys()
        {
            return new List<string>();
        }

        public void Remove(string key)
        {
        }

        public bool RemoveAll()
        {
            return true;
        }

        public bool RemoveAll(string pattern)
        {
            return true;
        }
        #endregion
    }
}
