/*
 * Reads and sets properties by name, builds an object from a name-to-value map and tests a type
 * for a property.
 */
using System;
using System.Collections.Generic;

namespace FENBEVO.IDBModel.Abstractions
{
    public interface IObjectReflection
    {
        object GetValue(object obj, string propName);

        bool SetValue(object obj, string propName, object val);

        object NewObject(Type t, IDictionary<string, object> objProps);

        bool HasProperty(Type t, string propName, bool exactMatch);
    }
}
