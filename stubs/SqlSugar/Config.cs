// Stand-in for SqlSugar, written from this project's calls: the settings and result types that
// SqlAdapter names.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace SqlSugar
{
    /// <summary>
    /// Only SQLite is listed here, while the DbType enum of SqlSugar names many databases.
    /// </summary>
    public enum DbType { Sqlite }

    public enum InitKeyType { Attribute }

    public enum DbObjectType { Table, View }

    public class ConnectionConfig
    {
        public DbType DbType { get; set; }
        public string ConnectionString { get; set; }
        public InitKeyType InitKeyType { get; set; }
        public bool IsAutoCloseConnection { get; set; }
        public ConfigureExternalServices ConfigureExternalServices { get; set; }
    }

    public class ConfigureExternalServices
    {
        public Action<PropertyInfo, EntityColumnInfo> EntityService { get; set; }
    }

    public class EntityColumnInfo
    {
        public PropertyInfo PropertyInfo { get; set; }
        public bool IsNullable { get; set; }
        public bool IsIgnore { get; set; }
    }

    /// <summary>
    /// key: entity type name, value: table name.
    /// </summary>
    public class MappingTableList : Dictionary<string, string>
    {
    }

    public class DbTableInfo
    {
        public string Name { get; set; }
        public DbObjectType DbObjectType { get; set; }
    }

    public class DbColumnInfo
    {
        public string DbColumnName { get; set; }
    }

    public class DbResult<T>
    {
        public bool IsSuccess { get; set; }
        public T Data { get; set; }
        public Exception ErrorException { get; set; }
        public string ErrorMessage { get; set; }
    }
}
