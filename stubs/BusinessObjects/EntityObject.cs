// Stand-in for Entity Framework 4's entity classes (System.Data.Objects.DataClasses) (Stubs.Dlx): entities, navigation ends and their table mapping.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Linq.Mapping;
using System.Linq;
using System.Reflection;

namespace Stubs.Dlx
{
    internal enum EntityState
    {
        Detached,
        Unchanged,
        Added,
        Deleted
    }

    /// <summary>
    /// Base of every DLX entity: the context that tracks it, its state and its navigation ends.
    /// </summary>
    public abstract class EntityObject
    {
        internal ObjectContext mContext;
        internal EntityState mState;
        internal object[] mOriginal;
        readonly Dictionary<string, RelatedEnd> mEnds = new Dictionary<string, RelatedEnd>();

        /// <summary>
        /// The reference navigation with the given name (the property X of XReference).
        /// </summary>
        protected EntityReference<T> Reference<T>(string name) where T : EntityObject
        {
            return (EntityReference<T>)GetEnd(name, () => new EntityReference<T>());
        }

        /// <summary>
        /// The collection navigation with the given name.
        /// </summary>
        protected EntityCollection<T> Collection<T>(string name) where T : EntityObject
        {
            return (EntityCollection<T>)GetEnd(name, () => new EntityCollection<T>());
        }

        RelatedEnd GetEnd(string name, Func<RelatedEnd> create)
        {
            RelatedEnd end;
            if (!mEnds.TryGetValue(name, out end))
            {
                end = create();
                end.mOwner = this;
                end.mNav = EntityMap.Get(GetType()).Navigation(name);
                mEnds.Add(name, end);
            }
            return end;
        }

        /// <summary>
        /// The navigation end of a mapped navigation, created on first use.
        /// </summary>
        internal RelatedEnd End(NavMap nav)
        {
            return (RelatedEnd)nav.EndProperty.GetValue(this, null);
        }
    }

    /// <summary>
    /// One end of a relationship, loaded from the database on demand.
    /// </summary>
    public abstract class RelatedEnd
    {
        internal EntityObject mOwner;
        internal NavMap mNav;
        internal EntityObject mValue;
        internal object mKey;
        internal readonly List<EntityObject> mItems = new List<EntityObject>();

        /// <summary>
        /// Whether the related entities have been read (or set) in this context.
        /// </summary>
        public bool IsLoaded { get; internal set; }

        /// <summary>
        /// Reads the related entities from the database.
        /// </summary>
        public abstract void Load();

        internal bool CanLoad
        {
            get { return !IsLoaded && mOwner.mContext != null && mOwner.mState != EntityState.Added; }
        }

        internal ObjectContext Context
        {
            get
            {
                if (mOwner.mContext == null)
                {
                    throw new InvalidOperationException("The entity is not attached to a context, so '" + mNav.Name + "' cannot be loaded.");
                }
                return mOwner.mContext;
            }
        }
    }

    /// <summary>
    /// A reference navigation (many-to-one) of an entity.
    /// </summary>
    public abstract class EntityReference : RelatedEnd
    {
        /// <summary>
        /// Key of the related entity, or null when there is none.
        /// </summary>
        public EntityKey EntityKey
        {
            get
            {
                object key = IsLoaded ? ObjectContext.KeyOf(mValue) : mKey;
                return key == null ? null : new EntityKey(key);
            }
        }

        public override void Load()
        {
            mValue = mKey == null ? null : Context.Find(mNav.Target, mKey);
            IsLoaded = true;
        }
    }

    /// <summary>
    /// A reference navigation to an entity of type T.
    /// </summary>
    public sealed class EntityReference<T> : EntityReference where T : EntityObject
    {
        /// <summary>
        /// The related entity; loaded on first read when the owner is tracked.
        /// </summary>
        public T Value
        {
            get
            {
                if (CanLoad)
                {
                    Load();
                }
                return (T)mValue;
            }
            set { ObjectContext.SetReference(mOwner, mNav, value); }
        }
    }

    /// <summary>
    /// A collection navigation (one-to-many) of an entity.
    /// </summary>
    public sealed class EntityCollection<T> : RelatedEnd, IEnumerable<T> where T : EntityObject
    {
        /// <summary>
        /// Number of related entities.
        /// </summary>
        public int Count
        {
            get
            {
                EnsureLoaded();
                return mItems.Count;
            }
        }

        /// <summary>
        /// Relates the entity to the owner; a new entity joins the owner's context as added.
        /// </summary>
        public void Add(T entity)
        {
            ObjectContext.Relate(mOwner, mNav, entity);
        }

        public override void Load()
        {
            foreach (EntityObject item in Context.Read(EntityMap.Get(mNav.Target), mNav.Column, ObjectContext.KeyOf(mOwner)))
            {
                RelatedEnd back = mNav.Inverse == null ? null : item.End(mNav.Inverse);
                if (item.mState == EntityState.Deleted || mItems.Contains(item) || (back != null && back.IsLoaded && back.mValue != mOwner))
                {
                    continue;
                }
                if (back != null)
                {
                    back.mValue = mOwner;
                    back.IsLoaded = true;
                }
                mItems.Add(item);
            }
            IsLoaded = true;
        }

        public IEnumerator<T> GetEnumerator()
        {
            EnsureLoaded();
            return mItems.Cast<T>().ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        void EnsureLoaded()
        {
            if (CanLoad)
            {
                Load();
            }
        }
    }

    /// <summary>
    /// Identifies an entity by its key value.
    /// </summary>
    public sealed class EntityKey
    {
        internal EntityKey(object key)
        {
            EntityKeyValues = new[] { new EntityKeyMember { Value = key } };
        }

        /// <summary>
        /// The key's members (one: the Id column).
        /// </summary>
        public EntityKeyMember[] EntityKeyValues { get; private set; }
    }

    /// <summary>
    /// The value of one key column.
    /// </summary>
    public sealed class EntityKeyMember
    {
        public object Value { get; set; }
    }

    /// <summary>
    /// A navigation of an entity type: its end property, target type, foreign-key column and the
    /// navigation on the other side, if the model has one.
    /// </summary>
    internal sealed class NavMap
    {
        public string Name;
        public PropertyInfo EndProperty;
        public Type Target;
        public bool IsCollection;
        public string Column;
        public NavMap Inverse;
    }

    /// <summary>
    /// How an entity type maps to its table: table = type name (or its [Table] name), key Id
    /// (RecordId where there is no Id), one column per scalar property, and column XId for a
    /// reference navigation X.
    /// </summary>
    internal sealed class EntityMap
    {
        public Type Type;
        public string Table;
        public PropertyInfo Key;
        public PropertyInfo[] Scalars;
        public NavMap[] References;
        public NavMap[] Collections;
        public string[] Columns;

        static readonly Dictionary<Type, EntityMap> mMaps = new Dictionary<Type, EntityMap>();

        public static EntityMap Get(Type type)
        {
            lock (mMaps)
            {
                EntityMap map;
                if (mMaps.TryGetValue(type, out map))
                {
                    return map;
                }
                map = new EntityMap { Type = type };
                var table = (TableAttribute)Attribute.GetCustomAttribute(type, typeof(TableAttribute));
                map.Table = table != null && table.Name != null ? table.Name : type.Name;
                map.Key = type.GetProperty("Id") ?? type.GetProperty("RecordId");
                var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
                map.Scalars = properties.Where(p => p.CanWrite && !typeof(EntityObject).IsAssignableFrom(p.PropertyType)).ToArray();
                map.References = properties
                    .Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(EntityReference<>))
                    .Select(p => new NavMap { EndProperty = p, Name = p.Name.Substring(0, p.Name.Length - "Reference".Length), Target = p.PropertyType.GetGenericArguments()[0] })
                    .ToArray();
                foreach (NavMap reference in map.References)
                {
                    reference.Column = reference.Name + "Id";
                }
                map.Columns = map.Scalars.Select(p => p.Name).Concat(map.References.Select(r => r.Column)).ToArray();
                map.Collections = properties
                    .Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(EntityCollection<>))
                    .Select(p => new NavMap { EndProperty = p, Name = p.Name, Target = p.PropertyType.GetGenericArguments()[0], IsCollection = true })
                    .ToArray();
                mMaps.Add(type, map);

                // A navigation's inverse is the only navigation of the other type that points back.
                foreach (NavMap reference in map.References)
                {
                    NavMap[] back = Get(reference.Target).Collections.Where(c => c.Target == type).ToArray();
                    reference.Inverse = back.Length == 1 ? back[0] : null;
                }
                foreach (NavMap collection in map.Collections)
                {
                    NavMap[] back = Get(collection.Target).References.Where(r => r.Target == type).ToArray();
                    collection.Inverse = back.Length == 1 ? back[0] : null;
                    collection.Column = collection.Inverse != null ? collection.Inverse.Name + "Id" : type.Name + "Id";
                }
                return map;
            }
        }

        public NavMap Navigation(string name)
        {
            NavMap nav = References.Concat(Collections).FirstOrDefault(n => n.Name == name);
            if (nav == null)
            {
                throw new InvalidOperationException("'" + name + "' is not a navigation of " + Type.Name + ".");
            }
            return nav;
        }
    }
}
