// Stand-in for SqlSugar, written from this project's calls: one client on one SQLite file, handing
// every command on to Microsoft.Data.Sqlite.
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Reflection;

namespace SqlSugar
{
    public class SqlSugarClient : IDisposable
    {
        private readonly ConnectionConfig m_config;
        private SqliteConnection m_conn;
        private SqliteTransaction m_tran;

        public SqlSugarClient(ConnectionConfig config)
        {
            m_config = config;
            DbMaintenance = new DbMaintenance(this);
            CodeFirst = new CodeFirst(this);
        }

        public MappingTableList MappingTables { get; set; } = new MappingTableList();
        public DbMaintenance DbMaintenance { get; }
        public CodeFirst CodeFirst { get; }

        public void BeginTran()
        {
            m_tran = Open().BeginTransaction();
        }

        public void CommitTran()
        {
            m_tran.Commit();
            m_tran = null;
        }

        public void RollbackTran()
        {
            m_tran?.Rollback();
            m_tran = null;
        }

        public DbResult<bool> UseTran(Action action, Action<Exception> errorCallBack)
        {
            return UseTran(() => { action(); return true; }, errorCallBack);
        }

        public DbResult<T> UseTran<T>(Func<T> action, Action<Exception> errorCallBack)
        {
            try
            {
                BeginTran();
                var data = action();
                CommitTran();
                return new DbResult<T> { IsSuccess = true, Data = data };
            }
            catch (Exception ex)
            {
                RollbackTran();
                errorCallBack?.Invoke(ex);
                return new DbResult<T> { ErrorException = ex, ErrorMessage = ex.Message };
            }
        }

        public SugarInsertable<T> Insertable<T>(T entity) where T : class, new()
        {
            return new SugarInsertable<T>(this, new List<T> { entity });
        }

        public SugarInsertable<T> Insertable<T>(List<T> entities) where T : class, new()
        {
            return new SugarInsertable<T>(this, entities);
        }

        /// <summary>
        /// Selects the entity's columns from its mapped table.
        /// </summary>
        public SugarQueryable<T> Queryable<T>() where T : class, new()
        {
            return new SugarQueryable<T>(this, null, ToEntity<T>);
        }

        public SugarQueryable<T> SqlQueryable<T>(string sql) where T : class, new()
        {
            return new SugarQueryable<T>(this, sql, ToEntity<T>);
        }

        /// <summary>
        /// This stub ignores shortName. SqlSugar uses it as the table alias in the SQL it builds.
        /// </summary>
        public SugarQueryable<ExpandoObject> Queryable(string tableName, string shortName)
        {
            return new SugarQueryable<ExpandoObject>(this, "SELECT * FROM " + Quote(tableName), ToExpando);
        }

        public void Close()
        {
            RollbackTran();
            m_conn?.Close();
        }

        public void Dispose()
        {
            Close();
            m_conn?.Dispose();
        }

        internal SqliteConnection Open()
        {
            if (m_conn == null)
                m_conn = new SqliteConnection(m_config.ConnectionString);
            if (m_conn.State != System.Data.ConnectionState.Open)
                m_conn.Open();
            return m_conn;
        }

        internal SqliteCommand Command(string sql, params object[] args)
        {
            var cmd = Open().CreateCommand();
            cmd.CommandText = sql;
            cmd.Transaction = m_tran;
            for (int i = 0; i < args.Length; i++)
                cmd.Parameters.AddWithValue("$p" + i, args[i] ?? DBNull.Value);
            return cmd;
        }

        internal List<TRow> Read<TRow>(string sql, Func<SqliteDataReader, TRow> makeRow, params object[] args)
        {
            var rows = new List<TRow>();
            using (var cmd = Command(sql, args))
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                    rows.Add(makeRow(reader));
            }
            return rows;
        }

        /// <summary>
        /// An entity's columns are its public properties that EntityService does not ignore.
        /// </summary>
        internal List<EntityColumnInfo> Columns(Type type)
        {
            var res = new List<EntityColumnInfo>();
            foreach (var p in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                var column = new EntityColumnInfo { PropertyInfo = p };
                m_config.ConfigureExternalServices?.EntityService?.Invoke(p, column);
                if (!column.IsIgnore)
                    res.Add(column);
            }
            return res;
        }

        internal string TableName(Type type)
        {
            return MappingTables.TryGetValue(type.Name, out var name) ? name : type.Name;
        }

        internal static string Quote(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        private static readonly MethodInfo s_getFieldValue = typeof(SqliteDataReader).GetMethod("GetFieldValue");

        // Columns are matched to properties by name; Microsoft.Data.Sqlite converts each value to
        // the property's type, and NULL leaves the property's default.
        private static T ToEntity<T>(SqliteDataReader reader) where T : class, new()
        {
            var obj = new T();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                var prop = typeof(T).GetProperty(reader.GetName(i), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (prop == null || !prop.CanWrite || reader.IsDBNull(i))
                    continue;
                prop.SetValue(obj, s_getFieldValue.MakeGenericMethod(prop.PropertyType).Invoke(reader, new object[] { i }));
            }
            return obj;
        }

        private static ExpandoObject ToExpando(SqliteDataReader reader)
        {
            IDictionary<string, object> row = new ExpandoObject();
            for (int i = 0; i < reader.FieldCount; i++)
                row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            return (ExpandoObject)row;
        }
    }

    public class DbMaintenance
    {
        private readonly SqlSugarClient m_client;

        internal DbMaintenance(SqlSugarClient client)
        {
            m_client = client;
        }

        /// <summary>
        /// Opening the connection creates the SQLite file.
        /// </summary>
        public void CreateDatabase()
        {
            m_client.Open();
        }

        /// <summary>
        /// This stub ignores isCache and queries sqlite_master each time. SqlSugar caches the list
        /// when isCache is true.
        /// </summary>
        public List<DbTableInfo> GetTableInfoList(bool isCache)
        {
            return m_client.Read("SELECT name, type FROM sqlite_master WHERE type IN ('table', 'view') AND name NOT LIKE 'sqlite_%'",
                r => new DbTableInfo { Name = r.GetString(0), DbObjectType = r.GetString(1) == "view" ? DbObjectType.View : DbObjectType.Table });
        }

        public List<DbColumnInfo> GetColumnInfosByTableName(string tableName, bool isCache)
        {
            return m_client.Read("SELECT name FROM pragma_table_info($p0)", r => new DbColumnInfo { DbColumnName = r.GetString(0) }, tableName);
        }
    }

    public class CodeFirst
    {
        private readonly SqlSugarClient m_client;

        internal CodeFirst(SqlSugarClient client)
        {
            m_client = client;
        }

        /// <summary>
        /// Creates each type's table where it is missing, one column a property.
        /// </summary>
        public void InitTables(params Type[] entityTypes)
        {
            // CREATE TABLE IF NOT EXISTS leaves an existing table as it is, so a property added
            // later gets no column. SqlSugar's InitTables also adds the columns that an existing
            // table lacks.
            foreach (var type in entityTypes)
            {
                var columns = m_client.Columns(type).Select(c => SqlSugarClient.Quote(c.PropertyInfo.Name) + " "
                    + ColumnType(c.PropertyInfo.PropertyType) + (c.IsNullable ? "" : " NOT NULL"));
                var sql = $"CREATE TABLE IF NOT EXISTS {SqlSugarClient.Quote(m_client.TableName(type))} ({string.Join(", ", columns)})";
                using (var cmd = m_client.Command(sql))
                    cmd.ExecuteNonQuery();
            }
        }

        // Enums count as their underlying integer type; Guid and byte[] are stored as blobs, as
        // Microsoft.Data.Sqlite binds them.
        private static string ColumnType(Type type)
        {
            switch (Type.GetTypeCode(Nullable.GetUnderlyingType(type) ?? type))
            {
                case TypeCode.Single:
                case TypeCode.Double:
                    return "REAL";
                case TypeCode.String:
                case TypeCode.Char:
                case TypeCode.DateTime:
                case TypeCode.Decimal:
                    return "TEXT";
                case TypeCode.Object:
                    return "BLOB";
                default:
                    return "INTEGER";
            }
        }
    }
}
