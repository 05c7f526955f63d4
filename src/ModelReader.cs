/*
 * Reads entity objects from an existing SQLite database through a SqlAdapter opened in read mode.
 * Each query method forwards to that adapter, and GetFromType first rejects abstract types. Close
 * disposes the adapter, and Dispose reaches Close at most once because of the disposedValue flag.
 */
using FENBEVO.IDBModel.Abstractions;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace FENBEVO.IDBModel.Storage
{
    public class ModelReader : IModelReader, IDisposable
    {
        public ModelReader(string idbFile, IEntityTypeProvider entityProvider, bool useTypeCache = false)
        {
            // createDB is false, so the adapter reads table and column names from the file instead
            // of creating tables. A null entityProvider is allowed, and reads then fall back to
            // plain SELECTs by table name.
            m_sql = SqlUtility.CreateAdapter(idbFile, false, entityProvider, useTypeCache);
        }

        public IReadOnlyList<Type> GetEntityTypes()
        {
            // Without a provider the adapter's type array is null, so an empty array is returned
            // instead.
            return m_sql.GetEntityTypes() ?? new Type[0];
        }

        public List<T> Get<T>(Expression<Func<T, bool>> predicate = null) where T : class, new()
        {
            return m_sql.GetAll<T>(predicate);
        }

        public IEnumerable<T> GetEnumerable<T>(Expression<Func<T, bool>> predicate = null) where T : class, new()
        {
            // This returns the same fully loaded list as Get, so nothing is deferred.
            return m_sql.GetAll<T>(predicate);
        }

        public List<T> GetFromBaseType<T>(Func<T, bool> predicate) where T : class
        {
            return m_sql.GetFromBaseType(predicate);
        }

        public object GetFromType(Type type, Func<object, bool> predicate = null)
        {
            // Abstract types are refused because the adapter builds every row as a new instance of
            // the given type.
            if (type.IsAbstract)
                throw new ArgumentException("must be a concrete type");
            return m_sql.GetFromType(type, predicate);
        }

        public Dictionary<string, List<IDictionary<string, object>>> GetFromBaseType(Type type)
        {
            // The result is the raw rows, keyed by table name, for each table whose columns cover
            // the type's public non-ignored properties.
            return m_sql.GetFromBaseType(type);
        }

        public void Close()
        {
            m_sql.Dispose();
        }

        #region IDisposable Support

        private readonly SqlAdapter m_sql;
        private bool disposedValue;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                    Close();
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
