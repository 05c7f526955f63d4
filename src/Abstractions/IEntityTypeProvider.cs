using System;
using System.Reflection;

namespace FENBEVO.IDBModel.Abstractions
{
    /// <summary>
    /// Implemented by the library's caller: the entity types of a model file, one table each, and
    /// the properties that get no column.
    /// </summary>
    public interface IEntityTypeProvider
    {
        Type[] GetTypes();

        bool IgnoreProperty(PropertyInfo property);
    }
}
