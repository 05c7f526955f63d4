/*
 * Declares the read side of a model file: the known entity types, typed lists or a lazy sequence
 * with an optional filter, reads through a base type or a runtime Type, and closing.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace FENBEVO.IDBModel.Abstractions
{
    public interface IModelReader
    {
        IReadOnlyList<Type> GetEntityTypes();

        List<T> Get<T>(Expression<Func<T, bool>> predicate = null) where T : class, new();

        IEnumerable<T> GetEnumerable<T>(Expression<Func<T, bool>> predicate = null) where T : class, new();

        List<T> GetFromBaseType<T>(Func<T, bool> predicate) where T : class;

        object GetFromType(Type type, Func<object, bool> predicate = null);

        Dictionary<string, List<IDictionary<string, object>>> GetFromBaseType(Type type);

        void Close();
    }
}
