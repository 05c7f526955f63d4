/*
 * Writes entity objects into a SQLite database through a SqlAdapter opened in create mode, which
 * creates the database and one table per provided entity type. Transactions are either driven by
 * hand with StartTrans, CommitTrans and RollbackTrans, or wrapped by UseTrans, whose adapter
 * result is converted to ModelResult. Write and WriteSingle return inserted row counts, and they
 * return 0 for types without a table.
 */
using FENBEVO.IDBModel.Abstractions;
using FENBEVO.IDBModel.DataDefinition;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FENBEVO.IDBModel.Storage
{
    public class ModelWriter : IModelWriter, IDisposable
    {
        public ModelWriter(string idbFile, IEntityTypeProvider entityProvider, bool useTypeCache = false)
        {
            // createDB is true here, so CreateAdapter throws ArgumentException when entityProvider
            // is null.
            m_sql = SqlUtility.CreateAdapter(idbFile, true, entityProvider, useTypeCache);
        }

        public void CommitTrans()
        {
            m_sql.CommitTrans();
        }

        public void RollbackTrans()
        {
            m_sql.RollbackTrans();
        }

        public void StartTrans()
        {
            m_sql.StartTrans();
        }

        public ModelResult UseTrans(Action action, Action<Exception> errCallback)
        {
            var res = m_sql.UseTrans(action, errCallback);
            // Only success or failure with its exception and message is passed on, and the bool
            // data from the adapter is dropped.
            return SqlUtility.FromBoolResult(res);
        }

        public ModelResult<T> UseTrans<T>(Func<T> action, Action<Exception> errCallback)
        {
            var res = m_sql.UseTrans(action, errCallback);
            return SqlUtility.FromDbResult(res);
        }

        public int Write<T>(IList<T> objs) where T : class, IDBEntity, new()
        {
            // The adapter's insert takes a List<T>, so any other IList is copied into a new list,
            // while a List is passed through unchanged.
            return m_sql.WriteMany(objs is List<T> lst ? lst : objs.ToList());
        }

        public int WriteSingle<T>(T obj) where T : class, IDBEntity, new()
        {
            return m_sql.WriteSingle(obj);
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
