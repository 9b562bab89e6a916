// Stand-in for the platform's object caches (RPCommonDefs, VelnetoRSSWebServices.Caching): the AppFabric/Cumulus caches kept in process memory.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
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
    /// the same cache name (any case) shares them. Entries stay until removed.
    /// </summary>
    public class ObjectCacheAppFabric : IObjectCache
    {
        private static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, object>> mCaches =
            new ConcurrentDictionary<string, ConcurrentDictionary<string, object>>(System.StringComparer.OrdinalIgnoreCase);

        private readonly string mName;
        private readonly ConcurrentDictionary<string, object> mEntries;

        public ObjectCacheAppFabric(string cacheName)
        {
            mName = cacheName;
            mEntries = mCaches.GetOrAdd(cacheName, n => new ConcurrentDictionary<string, object>());
        }

        #region IObjectCache
        public string Name()
        {
            return mName;
        }

        /// <summary>The stored object, or null when the key is not in the cache.</summary>
        public object Get(string key)
        {
            object value;
            return mEntries.TryGetValue(key, out value) ? value : null;
        }

        public void Save(string key, object value)
        {
            mEntries[key] = value;
        }

        public List<string> AllKeys()
        {
            return mEntries.Keys.ToList();
        }

        public void Remove(string key)
        {
            object value;
            mEntries.TryRemove(key, out value);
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
