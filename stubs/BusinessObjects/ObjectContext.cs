// Stand-in for Entity Framework 4's ObjectContext, ObjectSet and ObjectQuery (System.Data.Objects) (Stubs.Dlx): tracks DLX entities and reads and writes their rows in the SQLite DLX database.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Mono.Data.Sqlite;

namespace Stubs.Dlx
{
    /// <summary>
    /// A unit of work over the DLX database: every row read becomes one tracked entity per key
    /// (identity map), navigations load on first use, and SaveChanges writes the added, changed and
    /// deleted entities in one transaction.
    /// </summary>
    public abstract class ObjectContext : IDisposable
    {
        readonly SqliteConnection mConnection;
        SqliteTransaction mTransaction;
        readonly Dictionary<string, EntityObject> mIdentity = new Dictionary<string, EntityObject>();
        readonly List<EntityObject> mEntities = new List<EntityObject>();

        protected ObjectContext()
        {
            mConnection = DlxDatabase.Open();
        }

        #region Public members
        /// <summary>
        /// Marks a tracked entity to be deleted by SaveChanges and takes it out of its related
        /// collections.
        /// </summary>
        public void DeleteObject(object entity)
        {
            var deleted = (EntityObject)entity;
            if (deleted.mContext != this)
            {
                throw new InvalidOperationException("The object cannot be deleted because it was not found in the ObjectStateManager.");
            }
            foreach (NavMap nav in EntityMap.Get(deleted.GetType()).References.Where(r => r.Inverse != null))
            {
                EntityObject related = deleted.End(nav).mValue;
                if (related != null)
                {
                    related.End(nav.Inverse).mItems.Remove(deleted);
                }
            }
            if (deleted.mState == EntityState.Added)
            {
                Detach(deleted);
            }
            else
            {
                deleted.mState = EntityState.Deleted;
            }
        }

        /// <summary>
        /// Copies the scalar values of currentEntity onto the tracked entity with the same key and
        /// returns the tracked entity.
        /// </summary>
        public T ApplyCurrentValues<T>(string entitySetName, T currentEntity) where T : EntityObject
        {
            EntityMap map = EntityMap.Get(currentEntity.GetType());
            EntityObject tracked;
            if (!mIdentity.TryGetValue(IdentityOf(map, KeyOf(currentEntity)), out tracked))
            {
                throw new InvalidOperationException("An object with a key that matches the key of the supplied object could not be found in the ObjectStateManager.");
            }
            foreach (PropertyInfo scalar in map.Scalars)
            {
                scalar.SetValue(tracked, scalar.GetValue(currentEntity, null), null);
            }
            return (T)tracked;
        }

        /// <summary>
        /// Inserts the added entities (referenced ones first, writing back their keys), updates
        /// changed columns and deletes the deleted rows; returns the number of entities written.
        /// </summary>
        public int SaveChanges()
        {
            int count = 0;
            try
            {
                using (mTransaction = mConnection.BeginTransaction())
                {
                    List<EntityObject> added = mEntities.Where(e => e.mState == EntityState.Added).ToList();
                    while (added.Count > 0)
                    {
                        EntityObject next = added.FirstOrDefault(e => EntityMap.Get(e.GetType()).References
                            .Select(r => e.End(r).mValue)
                            .All(v => v == null || v == e || v.mState != EntityState.Added));
                        if (next == null)
                        {
                            throw new InvalidOperationException("Unable to determine a valid ordering for dependent operations.");
                        }
                        Insert(next);
                        added.Remove(next);
                        count++;
                    }
                    foreach (EntityObject changed in mEntities.Where(e => e.mState == EntityState.Unchanged).ToList())
                    {
                        count += Update(changed) ? 1 : 0;
                    }
                    foreach (EntityObject deleted in mEntities.Where(e => e.mState == EntityState.Deleted).ToList())
                    {
                        EntityMap map = EntityMap.Get(deleted.GetType());
                        Execute("DELETE FROM \"" + map.Table + "\" WHERE \"" + map.Key.Name + "\" = @p0", KeyOf(deleted));
                        Detach(deleted);
                        count++;
                    }
                    mTransaction.Commit();
                }
            }
            finally
            {
                mTransaction = null;
            }
            return count;
        }

        public void Dispose()
        {
            mConnection.Dispose();
        }
        #endregion

        #region Sets
        /// <summary>
        /// The entity set of T, for the derived context's set properties.
        /// </summary>
        protected ObjectSet<T> CreateObjectSet<T>() where T : EntityObject
        {
            return new ObjectSet<T>(this);
        }

        /// <summary>
        /// Adds the entity, and every new entity reachable from it, to be inserted by SaveChanges.
        /// </summary>
        protected void AddObject(string entitySetName, object entity)
        {
            Attach((EntityObject)entity);
        }

        /// <summary>
        /// Every row of T's table, with the given navigations loaded.
        /// </summary>
        internal IEnumerable<T> ReadAll<T>(string[] includes) where T : EntityObject
        {
            List<EntityObject> entities = Read(EntityMap.Get(typeof(T)), null, null);
            foreach (string path in includes)
            {
                Include(entities, path.Split('.'), 0);
            }
            return entities.Cast<T>();
        }

        static void Include(List<EntityObject> entities, string[] path, int depth)
        {
            if (depth == path.Length)
            {
                return;
            }
            var next = new List<EntityObject>();
            foreach (EntityObject entity in entities)
            {
                RelatedEnd end = entity.End(EntityMap.Get(entity.GetType()).Navigation(path[depth]));
                if (!end.IsLoaded)
                {
                    end.Load();
                }
                next.AddRange(end.mItems);
                if (end.mValue != null)
                {
                    next.Add(end.mValue);
                }
            }
            Include(next, path, depth + 1);
        }
        #endregion

        #region Tracking
        /// <summary>
        /// The tracked entity of the type with the key, read from the database if needed.
        /// </summary>
        internal EntityObject Find(Type type, object key)
        {
            EntityMap map = EntityMap.Get(type);
            EntityObject found;
            return mIdentity.TryGetValue(IdentityOf(map, key), out found) ? found : Read(map, map.Key.Name, key).FirstOrDefault();
        }

        /// <summary>
        /// Reads the rows of the map's table (all, or those whose column equals value) as tracked
        /// entities; an entity already tracked keeps its current values.
        /// </summary>
        internal List<EntityObject> Read(EntityMap map, string column, object value)
        {
            string sql = "SELECT * FROM \"" + map.Table + "\"" + (column == null ? "" : " WHERE \"" + column + "\" = @p0");
            var rows = new List<object[]>();
            using (SqliteCommand command = column == null ? Command(sql) : Command(sql, value))
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                int[] ordinals = map.Columns.Select(c => reader.GetOrdinal(c)).ToArray();
                while (reader.Read())
                {
                    rows.Add(ordinals.Select(o => reader.GetValue(o)).ToArray());
                }
            }
            return rows.Select(row => Materialize(map, row)).ToList();
        }

        EntityObject Materialize(EntityMap map, object[] row)
        {
            string identity = IdentityOf(map, row[Array.IndexOf(map.Scalars, map.Key)]);
            EntityObject entity;
            if (mIdentity.TryGetValue(identity, out entity))
            {
                return entity;
            }
            entity = (EntityObject)Activator.CreateInstance(map.Type);
            for (int i = 0; i < map.Scalars.Length; i++)
            {
                map.Scalars[i].SetValue(entity, FromDb(row[i], map.Scalars[i].PropertyType), null);
            }
            for (int i = 0; i < map.References.Length; i++)
            {
                entity.End(map.References[i]).mKey = FromDb(row[map.Scalars.Length + i], typeof(long?));
            }
            entity.mContext = this;
            entity.mState = EntityState.Unchanged;
            entity.mOriginal = Values(entity);
            mEntities.Add(entity);
            mIdentity.Add(identity, entity);
            return entity;
        }

        /// <summary>
        /// Tracks a new entity, and every new entity reachable from it, as added.
        /// </summary>
        internal void Attach(EntityObject entity)
        {
            if (entity == null || entity.mContext != null)
            {
                return;
            }
            entity.mContext = this;
            entity.mState = EntityState.Added;
            mEntities.Add(entity);
            EntityMap map = EntityMap.Get(entity.GetType());
            foreach (NavMap nav in map.References.Concat(map.Collections))
            {
                RelatedEnd end = entity.End(nav);
                Attach(end.mValue);
                foreach (EntityObject item in end.mItems.ToList())
                {
                    Attach(item);
                }
            }
        }

        void Detach(EntityObject entity)
        {
            mEntities.Remove(entity);
            if (entity.mState != EntityState.Added)
            {
                mIdentity.Remove(IdentityOf(EntityMap.Get(entity.GetType()), KeyOf(entity)));
            }
            entity.mContext = null;
            entity.mState = EntityState.Detached;
        }

        /// <summary>
        /// Sets a reference navigation and keeps the inverse collection in step; a new entity
        /// related to a tracked one becomes added.
        /// </summary>
        internal static void SetReference(EntityObject owner, NavMap nav, EntityObject value)
        {
            RelatedEnd end = owner.End(nav);
            if (end.CanLoad)
            {
                end.Load();
            }
            end.IsLoaded = true;
            EntityObject old = end.mValue;
            if (old == value)
            {
                return;
            }
            if (old != null && nav.Inverse != null)
            {
                old.End(nav.Inverse).mItems.Remove(owner);
            }
            end.mValue = value;
            if (value != null && nav.Inverse != null && !value.End(nav.Inverse).mItems.Contains(owner))
            {
                value.End(nav.Inverse).mItems.Add(owner);
            }
            Join(owner, value);
        }

        /// <summary>
        /// Adds an entity to a collection navigation (through its inverse reference when there is
        /// one).
        /// </summary>
        internal static void Relate(EntityObject owner, NavMap nav, EntityObject item)
        {
            if (nav.Inverse != null)
            {
                SetReference(item, nav.Inverse, owner);
                return;
            }
            if (!owner.End(nav).mItems.Contains(item))
            {
                owner.End(nav).mItems.Add(item);
            }
            Join(owner, item);
        }

        static void Join(EntityObject first, EntityObject second)
        {
            if (first == null || second == null)
            {
                return;
            }
            if (first.mContext != null)
            {
                first.mContext.Attach(second);
            }
            else if (second.mContext != null)
            {
                second.mContext.Attach(first);
            }
        }
        #endregion

        #region Rows
        void Insert(EntityObject entity)
        {
            EntityMap map = EntityMap.Get(entity.GetType());
            int keyIndex = Array.IndexOf(map.Scalars, map.Key);
            object[] values = Values(entity);
            int[] columns = Enumerable.Range(0, values.Length).Where(i => i != keyIndex).ToArray();
            string sql = "INSERT INTO \"" + map.Table + "\" (" + string.Join(", ", columns.Select(i => "\"" + map.Columns[i] + "\"")) + ") VALUES ("
                + string.Join(", ", columns.Select((i, n) => "@p" + n)) + "); SELECT last_insert_rowid();";
            object key;
            using (SqliteCommand command = Command(sql, columns.Select(i => values[i]).ToArray()))
            {
                key = command.ExecuteScalar();
            }
            map.Key.SetValue(entity, FromDb(key, map.Key.PropertyType), null);
            mIdentity[IdentityOf(map, key)] = entity;
            entity.mState = EntityState.Unchanged;
            entity.mOriginal = Values(entity);
        }

        bool Update(EntityObject entity)
        {
            EntityMap map = EntityMap.Get(entity.GetType());
            object[] values = Values(entity);
            int[] changed = Enumerable.Range(0, values.Length).Where(i => !Equals(values[i], entity.mOriginal[i])).ToArray();
            if (changed.Length == 0)
            {
                return false;
            }
            string sql = "UPDATE \"" + map.Table + "\" SET " + string.Join(", ", changed.Select((i, n) => "\"" + map.Columns[i] + "\" = @p" + n))
                + " WHERE \"" + map.Key.Name + "\" = @p" + changed.Length;
            Execute(sql, changed.Select(i => values[i]).Concat(new[] { KeyOf(entity) }).ToArray());
            entity.mOriginal = values;
            return true;
        }

        /// <summary>
        /// The entity's column values: its scalars, then the key of each reference.
        /// </summary>
        static object[] Values(EntityObject entity)
        {
            EntityMap map = EntityMap.Get(entity.GetType());
            return map.Scalars.Select(p => p.GetValue(entity, null))
                .Concat(map.References.Select(r => entity.End(r)).Select(end => end.IsLoaded ? KeyOf(end.mValue) : end.mKey))
                .ToArray();
        }

        /// <summary>
        /// The key of an entity as a long, or null for no entity.
        /// </summary>
        internal static object KeyOf(EntityObject entity)
        {
            return entity == null ? null : (object)Convert.ToInt64(EntityMap.Get(entity.GetType()).Key.GetValue(entity, null));
        }

        static string IdentityOf(EntityMap map, object key)
        {
            return map.Table + "#" + Convert.ToInt64(key);
        }

        void Execute(string sql, params object[] values)
        {
            using (SqliteCommand command = Command(sql, values))
            {
                command.ExecuteNonQuery();
            }
        }

        SqliteCommand Command(string sql, params object[] values)
        {
            var command = new SqliteCommand(sql, mConnection, mTransaction);
            for (int i = 0; i < values.Length; i++)
            {
                object value = values[i];
                command.Parameters.AddWithValue("@p" + i, value is bool ? ((bool)value ? 1L : 0L) : value ?? DBNull.Value);
            }
            return command;
        }

        static object FromDb(object value, Type type)
        {
            if (value == null || value is DBNull)
            {
                return null;
            }
            Type target = Nullable.GetUnderlyingType(type) ?? type;
            if (target == typeof(bool))
            {
                return value is bool ? value : Convert.ToInt64(value) != 0;
            }
            if (target == typeof(DateTime) && !(value is DateTime))
            {
                return DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
            }
            return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }
        #endregion
    }

    /// <summary>
    /// A query over one entity table; Include names navigations loaded with each row.
    /// </summary>
    public class ObjectQuery<T> : IQueryable<T>, IRowSource where T : EntityObject
    {
        internal readonly ObjectContext mContext;
        readonly string[] mIncludes;

        internal ObjectQuery(ObjectContext context, string[] includes)
        {
            mContext = context;
            mIncludes = includes;
        }

        /// <summary>
        /// The same query with the navigation path (e.g. "ContentCategory") loaded too.
        /// </summary>
        public ObjectQuery<T> Include(string path)
        {
            return new ObjectQuery<T>(mContext, mIncludes.Concat(new[] { path }).ToArray());
        }

        public IEnumerator<T> GetEnumerator()
        {
            return mContext.ReadAll<T>(mIncludes).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        IQueryable IRowSource.ToLinqToObjects()
        {
            return new EnumerableQuery<T>(Rows());
        }

        IEnumerable<T> Rows()
        {
            foreach (T entity in mContext.ReadAll<T>(mIncludes))
            {
                yield return entity;
            }
        }

        public Type ElementType
        {
            get { return typeof(T); }
        }

        public Expression Expression
        {
            get { return Expression.Constant(this); }
        }

        public IQueryProvider Provider
        {
            get { return DlxQueryProvider.Instance; }
        }
    }

    /// <summary>
    /// A table query as LINQ to Objects sees it: a plain sequence of rows.
    /// </summary>
    internal interface IRowSource
    {
        IQueryable ToLinqToObjects();
    }

    /// <summary>
    /// An entity set of the context.
    /// </summary>
    public sealed class ObjectSet<T> : ObjectQuery<T> where T : EntityObject
    {
        internal ObjectSet(ObjectContext context) : base(context, new string[0])
        {
        }

        /// <summary>
        /// Adds the entity, and every new entity reachable from it, to be inserted by SaveChanges.
        /// </summary>
        public void AddObject(T entity)
        {
            mContext.Attach(entity);
        }
    }

    /// <summary>
    /// A query composed over entity sets, run by LINQ to Objects over the rows.
    /// </summary>
    internal sealed class DlxQuery<T> : IOrderedQueryable<T>
    {
        readonly Expression mExpression;

        public DlxQuery(Expression expression)
        {
            mExpression = expression;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return DlxQueryProvider.Instance.Execute<IEnumerable<T>>(mExpression).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public Type ElementType
        {
            get { return typeof(T); }
        }

        public Expression Expression
        {
            get { return mExpression; }
        }

        public IQueryProvider Provider
        {
            get { return DlxQueryProvider.Instance; }
        }
    }

    /// <summary>
    /// Runs queries with LINQ to Objects after making navigation and string member access
    /// null-safe, as a database query would be.
    /// </summary>
    internal sealed class DlxQueryProvider : IQueryProvider
    {
        public static readonly DlxQueryProvider Instance = new DlxQueryProvider();
        static readonly IQueryProvider mLinqToObjects = new EnumerableQuery<object>(new object[0]);

        public IQueryable<TElement> CreateQuery<TElement>(Expression expression)
        {
            return new DlxQuery<TElement>(expression);
        }

        public IQueryable CreateQuery(Expression expression)
        {
            Type element = new[] { expression.Type }.Concat(expression.Type.GetInterfaces())
                .First(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IEnumerable<>)).GetGenericArguments()[0];
            return (IQueryable)Activator.CreateInstance(typeof(DlxQuery<>).MakeGenericType(element), expression);
        }

        public TResult Execute<TResult>(Expression expression)
        {
            return mLinqToObjects.Execute<TResult>(new NullSafeRewriter().Visit(expression));
        }

        public object Execute(Expression expression)
        {
            return mLinqToObjects.Execute(new NullSafeRewriter().Visit(expression));
        }

        /// <summary>
        /// Turns a.B into (a == null ? default : a.B) where a is an entity, and s.M(...) into
        /// (s == null ? default : s.M(...)) where s is a string; table queries become row
        /// sequences, so LINQ to Objects runs the whole query.
        /// </summary>
        sealed class NullSafeRewriter : ExpressionVisitor
        {
            protected override Expression VisitConstant(ConstantExpression node)
            {
                var source = node.Value as IRowSource;
                return source == null ? node : Expression.Constant(source.ToLinqToObjects());
            }

            protected override Expression VisitMember(MemberExpression node)
            {
                Expression target = Visit(node.Expression);
                return Guard(target, node.Update(target), typeof(EntityObject));
            }

            protected override Expression VisitMethodCall(MethodCallExpression node)
            {
                Expression target = Visit(node.Object);
                return Guard(target, node.Update(target, Visit(node.Arguments)), typeof(string));
            }

            static Expression Guard(Expression target, Expression access, Type guarded)
            {
                if (target == null || !guarded.IsAssignableFrom(target.Type) || access.Type == typeof(void))
                {
                    return access;
                }
                return Expression.Condition(Expression.Equal(target, Expression.Constant(null, target.Type)), Expression.Default(access.Type), access);
            }
        }
    }
}
