/*
 * Declares the write side: explicit or wrapped transactions, and list or single-object writes that
 * return a row count, with ModelResult reporting how a wrapped transaction ended.
 */
using FENBEVO.IDBModel.DataDefinition;
using System;
using System.Collections.Generic;

namespace FENBEVO.IDBModel.Abstractions
{
    public interface IModelWriter
    {
        void StartTrans();

        void CommitTrans();

        void RollbackTrans();

        ModelResult UseTrans(Action action, Action<Exception> errCallback);

        ModelResult<T> UseTrans<T>(Func<T> action, Action<Exception> errCallback);

        int Write<T>(IList<T> objs) where T : class, IDBEntity, new();

        int WriteSingle<T>(T obj) where T : class, IDBEntity, new();

        void Close();
    }
}
