/*
 * Wraps a SqlSugar client over a SQLite file and maps each entity type to a table named after the
 * type plus "s". Create builds the adapter and then runs InitDatabase. In create mode,
 * InitDatabase makes tables from the given types and fills m_tableMapping. In read mode, it loads
 * the file's tables and columns into m_dbTables, maps only the types whose table exists, and
 * records the properties a table lacks as ignored columns. Typed reads go through GetAll, while
 * base-type and runtime-type reads turn GetFromTable rows into objects with the shared
 * IObjectReflection. Writes insert only when HasTable accepts the type, and transaction calls pass
 * straight to the client.
 */
using FENBEVO.IDBModel.Abstractions;
using SqlSugar;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace FENBEVO.IDBModel.Storage
{
    public class SqlAdapter : IDisposable
    {
        /// <summary>
        /// This is the provider's predicate: true keeps a property out of created tables, selected
        /// columns and base-type matching. A null predicate ignores nothing.
        /// </summary>
        private readonly Func<PropertyInfo, bool> m_ignoreProps;
        /// <summary>
        /// This may be null or empty when reading without a provider, and HasEntityTypes guards
        /// each loop over it.
        /// </summary>
        private readonly Type[] m_types;
        /// <summary>
        /// It is assigned only after InitDatabase succeeds, and Dispose closes and disposes it.
        /// </summary>
        private SqlSugarClient m_sql;
        /// <summary>
        /// Passed as the cache flag to SqlSugar's table and column info lookups when the schema is
        /// read.
        /// </summary>
        private readonly bool m_useTypeCache;
        private IObjectReflection m_objReflection;

        // key: table name, value: columns
        private Dictionary<string, List<string>> m_dbTables;

        // key: type name, value: ignore columns
        private readonly Dictionary<string, List<string>> m_typeIgnoreColumns = new Dictionary<string, List<string>>();
        /// <summary>
        /// Maps a Type to a table that exists (read mode) or was created (create mode). When it is
        /// non-empty, HasTable looks only here.
        /// </summary>
        private readonly Dictionary<Type, string> m_tableMapping = new Dictionary<Type, string>();

        /// <summary>
        /// The constructor is private, so Create is the only way to build an adapter, and it always
        /// initializes the database.
        /// </summary>
        private SqlAdapter(Type[] types, Func<PropertyInfo, bool> ignoreProps, bool useTypeCache)
        {
            m_types = types;
            m_ignoreProps = ignoreProps;
            m_useTypeCache = useTypeCache;
        }

        public Type[] GetEntityTypes() => m_types;

        public static SqlAdapter Create(string dbFile, bool createDB, Type[] types, Func<PropertyInfo, bool> ignoreProps, bool useTypeCache)
        {
            var adapter = new SqlAdapter(types, ignoreProps, useTypeCache);
            // InitDatabase runs before m_objReflection is set. If it throws, the client has
            // already been disposed inside it, and no adapter is returned.
            adapter.InitDatabase(dbFile, createDB);
            adapter.m_objReflection = SqlUtility.GetDefaultObjectReflection();
            return adapter;
        }

        /// <summary>
        /// Opens a separate short-lived client only to list tables and their column names, without
        /// building an adapter.
        /// </summary>
        public static Dictionary<string, List<string>> GetTableSchema(string dbFile, bool useCache = false)
        {
            Dictionary<string, List<string>> tables = null;
            using (var sql = GetSqlClient(dbFile))
            {
                tables = GetTableDefsFromDB(sql, useCache);
                sql.Close();
            }
            return tables;
        }

        /// <summary>
        /// Data is set only on success, and Error and ErrMsg are set only on failure. The private
        /// constructor forces use of Succeed and Fail.
        /// </summary>
        public class DbResult<T>
        {
            private DbResult()
            {
            }

            public static DbResult<T> Succeed(T data)
            {
                return new DbResult<T>()
                {
                    Success = true,
                    Data = data,
                };
            }

            public static DbResult<T> Fail(Exception ex, string errMsg)
            {
                return new DbResult<T>()
                {
                    Success = false,
                    ErrMsg = errMsg,
                    Error = ex
                };
            }

            public bool Success { get; private set; }
            public Exception Error { get; private set; }
            public string ErrMsg { get; private set; }
            public T Data { get; private set; }
        }

        public DbResult<bool> UseTrans(Action action, Action<Exception> errCallback = null)
        {
            // The SqlSugar result is repacked into DbResult so callers don't handle SqlSugar
            // types. Here Data is the library's bool outcome.
            var sqlRes = m_sql.UseTran(action, errCallback);
            if (sqlRes.IsSuccess)
                return DbResult<bool>.Succeed(sqlRes.Data);
            else
                return DbResult<bool>.Fail(sqlRes.ErrorException, sqlRes.ErrorMessage);
        }

        public DbResult<T> UseTrans<T>(Func<T> func, Action<Exception> errCallback = null)
        {
            var sqlRes = m_sql.UseTran(func, errCallback);
            if (sqlRes.IsSuccess)
                return DbResult<T>.Succeed(sqlRes.Data);
            else
                return DbResult<T>.Fail(sqlRes.ErrorException, sqlRes.ErrorMessage);
        }

        public void StartTrans()
        {
            m_sql.BeginTran();
        }

        public void CommitTrans()
        {
            m_sql.CommitTran();
        }

        public void RollbackTrans()
        {
            m_sql.RollbackTran();
        }

        public int WriteMany<T>(List<T> entities) where T : class, new()
        {
            // A type with no table yields 0 and no error. In create mode, only the provider's
            // types have tables.
            if (!HasTable(typeof(T)))
                return 0;
            // An empty list returns 0 without sending an insert.
            if (entities.Count > 0)
            {
                return m_sql.Insertable(entities).ExecuteCommand();
            }
            return 0;
        }

        public int WriteSingle<T>(T entity) where T : class, new()
        {
            if (!HasTable(typeof(T)))
                return 0;
            return m_sql.Insertable(entity).ExecuteCommand();
        }

        private bool HasEntityTypes()
        {
            // Null and empty both count as having no entity types.
            return m_types != null && m_types.Length > 0;
        }

        public List<T> GetAll<T>(Expression<Func<T, bool>> expression = null) where T : class, new()
        {
            var type = typeof(T);
            if (!HasTable(type))
                return new List<T>();

            // if the database file is dumped from sqlalchemy, we can't use entity types to read tables
            if (!HasEntityTypes())
            {
                var tableName = GetTableName(type);
                // The table name comes from GetTableName, so type Beam is read from "Beams".
                var sql = $"SELECT * FROM {tableName}";
                var sqlable = m_sql.SqlQueryable<T>(sql);
                if (expression == null)
                    return sqlable.ToList();
                // The predicate is applied on top of the raw SELECT through SqlSugar's queryable
                // wrapper.
                return sqlable.Where(expression).ToList();
            }

            var sugarable = expression == null ? m_sql.Queryable<T>()
                                               : m_sql.Queryable<T>().Where(expression);

            // Ignored columns are provider-ignored properties plus properties the table lacks, so
            // SqlSugar doesn't select missing columns. For example, for a type with Id, Name and
            // Color over a table with Id and Name, Color is ignored.
            if (m_typeIgnoreColumns.TryGetValue(type.Name, out var ignoreColumns))
            {
                if (ignoreColumns.Count > 0)
                    return sugarable.IgnoreColumns(ignoreColumns.ToArray()).ToList();
            }
            return sugarable.ToList();
        }

        private bool ShouldIgnore(PropertyInfo p)
        {
            // With no predicate, every property counts.
            if (m_ignoreProps == null)
                return false;
            return m_ignoreProps.Invoke(p);
        }

        /// <summary>
        /// 由于读取到的数据表格式是最基本的类型，无法生成自定义类型的值，因此当希望读取某个类型时，可以从其可能对应的表中获取
        /// 例如： 如果文件中包含 BaseBeam 和 BaseElement 的类型的值，要获取BaseBeam类型的值时，可以从父类里查询，这里将对应的结果返回
        /// </summary>
        public Dictionary<string, List<IDictionary<string, object>>> GetFromBaseType(Type baseType)
        {
            // m_dbTables is filled only in read mode, so an adapter that created its database
            // throws here.
            if (m_dbTables == null)
                throw new Exception("Please use generic Version of GetFromBaseType");

            var res = new Dictionary<string, List<IDictionary<string, object>>>();

            // get the non ignored props of base type
            var props = baseType.GetProperties(BindingFlags.Instance | BindingFlags.Public);
            // These are the base type's public instance property names that the provider doesn't
            // ignore, and they are what each table must cover.
            var nonIgnoreProps = new List<string>();
            foreach (var item in props)
            {
                if (ShouldIgnore(item))
                    continue;
                nonIgnoreProps.Add(item.Name);
            }

            foreach (var tableItem in m_dbTables)
            {
                var tableName = tableItem.Key;
                var tableProps = tableItem.Value;
                var hasAllColumns = true;
                foreach (var prop in nonIgnoreProps)
                {
                    // The comparison ignores case, so property "Name" matches column "NAME". The
                    // ignore-column logic in InitTablesFromDB compares case-sensitively instead.
                    if (!tableProps.Contains(prop, StringComparer.OrdinalIgnoreCase))
                    {
                        hasAllColumns = false;
                        break;
                    }
                }
                // Every covering table is included, so a base type with few properties matches
                // many tables, and one with no remaining properties matches every table.
                if (hasAllColumns)
                {
                    // Rows arrive as ExpandoObject, which implements IDictionary<string, object>,
                    // so the cast keeps column names as keys.
                    var rows = GetFromTable(tableName)
                        .Select(c => (IDictionary<string, object>)c).ToList();
                    res.Add(tableName, rows);
                }
            }
            return res;
        }

        public List<T> GetFromBaseType<T>(Func<T, bool> predicate)
        {
            // The candidates are the entity types assignable to T, including T itself if it is
            // listed. Without entity types the result is empty.
            var types = GetTypesFromBaseType(typeof(T));
            var res = new List<T>();
            foreach (var item in types)
            {
                if (!TryGetTable(item, out var table))
                    continue;
                var rows = GetFromTable(table);
                foreach (var row in rows)
                {
                    // NewObject fills an instance of the concrete type from the row by column
                    // name. The test against T also drops a null result.
                    var val = m_objReflection.NewObject(item, row);
                    if (val is T t)
                    {
                        if (predicate == null || predicate.Invoke(t))
                            res.Add(t);
                    }
                }
            }
            return res;
        }

        public object GetFromType(Type t, Func<object, bool> predicate = null)
        {
            if (!TryGetTable(t, out var table))
                return null;

            // The list type is built at run time and returned as object, so callers must cast it.
            // An unmapped type returns null rather than an empty list.
            var listType = typeof(List<>).MakeGenericType(t);
            var listRes = Activator.CreateInstance(listType);
            var rows = GetFromTable(table);
            if (rows.Count > 0)
            {
                // Add is looked up by reflection because the element type is known only at run
                // time. The lookup is skipped when the table is empty.
                var listAddMethod = listType.GetMethod("Add");
                foreach (var row in rows)
                {
                    var val = m_objReflection.NewObject(t, row);
                    if (predicate == null || predicate.Invoke(val))
                        listAddMethod.Invoke(listRes, new[] { val });
                }
            }
            return listRes;
        }

        private List<Type> GetTypesFromBaseType(Type baseType)
        {
            var res = new List<Type>();
            if (!HasEntityTypes())
                return res;
            foreach (var item in m_types)
            {
                // IsAssignableFrom also matches the type itself and any type implementing baseType
                // when baseType is an interface.
                if (baseType.IsAssignableFrom(item)) // issubclass
                    res.Add(item);
            }
            return res;
        }

        public List<ExpandoObject> GetFromTable(string tableName, string shortTableName = null)
        {
            // Querying by table name yields untyped ExpandoObject rows, and shortTableName is
            // passed through as the table alias.
            return m_sql.Queryable(tableName, shortTableName).ToList();
        }

        internal static SqlSugarClient GetSqlClient(string dbFile, Action<PropertyInfo, EntityColumnInfo> configService = null)
        {
            // IsAutoCloseConnection is false, so one connection stays open across calls until
            // Dispose closes it, which lets StartTrans and CommitTrans span separate calls.
            var config = new ConnectionConfig
            {
                DbType = DbType.Sqlite,
                ConnectionString = "Data Source= " + dbFile,
                InitKeyType = InitKeyType.Attribute,
                IsAutoCloseConnection = false
            };
            // The callback is hooked into SqlSugar's entity mapping so each property's column info
            // can be adjusted.
            if (configService != null)
            {
                config.ConfigureExternalServices = new ConfigureExternalServices()
                {
                    EntityService = configService
                };
            }
            return new SqlSugarClient(config);
        }

        private void InitDatabase(string dbFile, bool createDB)
        {
            Action<PropertyInfo, EntityColumnInfo> configSvr = null;
            if (createDB)
            {
                // In create mode every created column is nullable, and provider-ignored properties
                // get no column.
                configSvr = (property, column) =>
                {
                    column.IsNullable = true;
                    if (ShouldIgnore(column.PropertyInfo))
                    {
                        column.IsIgnore = true;
                    }
                };
            }
            var db = GetSqlClient(dbFile, configSvr);
            try
            {
                // Table mappings are set before CreateDatabase and InitTables so that SqlSugar
                // creates tables under the mapped names.
                SetTables(db, createDB);
                if (createDB)
                {
                    db.DbMaintenance.CreateDatabase();
                    if (HasEntityTypes())
                    {
                        db.CodeFirst.InitTables(m_types);
                    }
                }
            }
            catch
            {
                // No adapter is returned on failure, so its client would never be disposed.
                db.Dispose();
                throw;
            }
            // The client is stored only after every step has succeeded.
            m_sql = db;
        }

        public bool HasTable(Type entityType)
        {
            // Once any type is mapped, an unmapped type is reported as tableless, even if
            // m_dbTables holds a table with its name.
            if (m_tableMapping.Count > 0)
                return m_tableMapping.ContainsKey(entityType);
            if (m_dbTables != null)
            {
                // This fallback applies when no type was mapped, for example when reading without
                // types: type Beam is checked against table "Beams".
                var tableName = GetTableName(entityType);
                return m_dbTables.ContainsKey(tableName);
            }
            return false;
        }

        public bool TryGetTable(Type t, out string tableName)
        {
            // In the fallback, tableName is set even when false is returned, so callers use it
            // only on true.
            if (m_tableMapping.TryGetValue(t, out tableName))
                return true;
            if (m_dbTables != null)
            {
                tableName = GetTableName(t);
                return m_dbTables.ContainsKey(tableName);
            }
            return false;
        }

        /// <summary>
        /// Only an "s" is appended, with no plural rules, so type Box maps to "Boxs".
        /// </summary>
        public string GetTableName(Type type) => type.Name + "s";

        private void SetTables(SqlSugarClient db, bool createDB)
        {
            if (createDB)
                CreateDBTables(db);
            else
                InitTablesFromDB(db);
        }

        private void CreateDBTables(SqlSugarClient db)
        {
            // Tables can only come from entity types, so create mode refuses to run without them.
            if (!HasEntityTypes())
                throw new ArgumentException("must provide entity types to create db", nameof(m_types));
            var tableMapping = new MappingTableList();
            foreach (var item in m_types)
            {
                var tableName = GetTableName(item);
                // SqlSugar's mapping is keyed by class name, while m_tableMapping is keyed by
                // Type.
                tableMapping.Add(item.Name, tableName);
                m_tableMapping.Add(item, tableName);
            }
            db.MappingTables = tableMapping;
        }

        private void InitTablesFromDB(SqlSugarClient db)
        {
            // These are the tables that actually exist in the file, each with its column names.
            m_dbTables = GetTableDefsFromDB(db, m_useTypeCache);
            var typeTables = GetTableDefsFromTypes();
            if (typeTables.Count > 0)
            {
                db.MappingTables = new MappingTableList();
                foreach (var item in typeTables)
                {
                    var typeName = item.Key.Name;
                    var tableName = GetTableName(item.Key);
                    // Types whose table is absent stay unmapped, so HasTable and TryGetTable
                    // report false for them.
                    if (m_dbTables.TryGetValue(tableName, out var columns))
                    {
                        db.MappingTables.Add(typeName, tableName);
                        m_tableMapping.Add(item.Key, tableName);
                        // These are the type's columns that the table lacks, compared
                        // case-sensitively.
                        var ignoreColumns = item.Value.Where(c => !columns.Contains(c)).ToList();
                        if (ignoreColumns.Count > 0)
                        {
                            // GetTableDefsFromTypes may already have added provider-ignored names
                            // for this type, so new names are merged in without duplicates.
                            if (!m_typeIgnoreColumns.TryGetValue(typeName, out var currIgnore))
                            {
                                m_typeIgnoreColumns.Add(typeName, ignoreColumns);
                            }
                            else
                            {
                                foreach (var col in ignoreColumns)
                                {
                                    if (!currIgnore.Contains(col))
                                        currIgnore.Add(col);
                                }
                            }
                        }
                    }
                }
            }
        }

        private Dictionary<Type, List<string>> GetTableDefsFromTypes()
        {
            // key: entity type, value: columns
            var res = new Dictionary<Type, List<string>>();
            if (!HasEntityTypes())
                return res;
            foreach (var item in m_types)
            {
                var typeName = item.Name;
                var columns = new List<string>();
                // GetProperties with no flags returns the public properties.
                var props = item.GetProperties();
                foreach (var p in props)
                {
                    // Provider-ignored properties are recorded in m_typeIgnoreColumns as a side
                    // effect and are left out of the returned columns.
                    if (ShouldIgnore(p))
                    {
                        if (!m_typeIgnoreColumns.TryGetValue(typeName, out var currIgnore))
                        {
                            currIgnore = new List<string>();
                            m_typeIgnoreColumns.Add(typeName, currIgnore);
                        }
                        currIgnore.Add(p.Name);
                    }
                    else
                    {
                        columns.Add(p.Name);
                    }
                }
                res.Add(item, columns);
            }
            return res;
        }

        internal static Dictionary<string, List<string>> GetTableDefsFromDB(SqlSugarClient sql, bool isCache)
        {
            var res = new Dictionary<string, List<string>>();
            var tool = sql.DbMaintenance;
            // Only tables enter the result, so views and other database objects are skipped.
            foreach (var item in tool.GetTableInfoList(isCache))
            {
                if (item.DbObjectType == DbObjectType.Table)
                {
                    var columns = tool.GetColumnInfosByTableName(item.Name, isCache)
                        .Select(c => c.DbColumnName).ToList();
                    res.Add(item.Name, columns);
                }
            }
            return res;
        }

        #region IDisposable Support

        private bool disposedValue;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // The connection is closed explicitly before the client is disposed, because
                    // auto-close is off.
                    m_sql.Close();
                    m_sql.Dispose();
                }
                disposedValue = true;
            }
        }

        // 添加此代码以正确实现可处置模式。
        public void Dispose()
        {
            // 不要更改此代码。在上面的 Dispose(bool disposing) 中输入清理代码。
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
