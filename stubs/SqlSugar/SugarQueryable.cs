// Stand-in for SqlSugar, written from this project's calls: the insert and query commands that a
// SqlSugarClient hands out.
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SqlSugar
{
    public class SugarInsertable<T> where T : class, new()
    {
        private readonly SqlSugarClient m_client;
        private readonly List<T> m_entities;

        internal SugarInsertable(SqlSugarClient client, List<T> entities)
        {
            m_client = client;
            m_entities = entities;
        }

        /// <summary>
        /// Inserts each entity into its mapped table and returns the rows written.
        /// </summary>
        public int ExecuteCommand()
        {
            var columns = m_client.Columns(typeof(T)).Select(c => c.PropertyInfo).ToList();
            var sql = $"INSERT INTO {SqlSugarClient.Quote(m_client.TableName(typeof(T)))} "
                + $"({string.Join(", ", columns.Select(c => SqlSugarClient.Quote(c.Name)))}) "
                + $"VALUES ({string.Join(", ", columns.Select((c, i) => "$p" + i))})";
            var rows = 0;
            using (var cmd = m_client.Command(sql, new object[columns.Count]))
            {
                foreach (var entity in m_entities)
                {
                    for (int i = 0; i < columns.Count; i++)
                        cmd.Parameters[i].Value = columns[i].GetValue(entity) ?? DBNull.Value;
                    rows += cmd.ExecuteNonQuery();
                }
            }
            return rows;
        }
    }

    public class SugarQueryable<T>
    {
        private readonly SqlSugarClient m_client;
        // null: the entity's own columns from its mapped table
        private readonly string m_sql;
        private readonly Func<SqliteDataReader, T> m_makeRow;
        private readonly List<Func<T, bool>> m_filters = new List<Func<T, bool>>();
        private string[] m_ignoreColumns = new string[0];

        internal SugarQueryable(SqlSugarClient client, string sql, Func<SqliteDataReader, T> makeRow)
        {
            m_client = client;
            m_sql = sql;
            m_makeRow = makeRow;
        }

        /// <summary>
        /// Rows are filtered after they are read.
        /// </summary>
        public SugarQueryable<T> Where(Expression<Func<T, bool>> expression)
        {
            // The compiled delegate filters rows in memory. SqlSugar instead translates the
            // expression into the SQL WHERE clause.
            m_filters.Add(expression.Compile());
            return this;
        }

        public SugarQueryable<T> IgnoreColumns(params string[] columns)
        {
            m_ignoreColumns = columns;
            return this;
        }

        public List<T> ToList()
        {
            var sql = m_sql;
            if (sql == null)
            {
                var columns = m_client.Columns(typeof(T)).Select(c => c.PropertyInfo.Name).Except(m_ignoreColumns);
                sql = $"SELECT {string.Join(", ", columns.Select(SqlSugarClient.Quote))} FROM {SqlSugarClient.Quote(m_client.TableName(typeof(T)))}";
            }
            return m_client.Read(sql, m_makeRow).Where(row => m_filters.All(f => f(row))).ToList();
        }
    }
}
