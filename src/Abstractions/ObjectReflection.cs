using System;
using System.Collections.Generic;
using System.Linq;

namespace FENBEVO.IDBModel.Abstractions
{
    /// <summary>
    /// Plain System.Reflection helper, behaving as the emit-based one: null values and names
    /// without a property are skipped, and values are converted to the property's type.
    /// </summary>
    public class ObjectReflection : ObjectReflectionBase
    {
        public override object GetValue(object obj, string propName)
        {
            return obj.GetType().GetProperty(propName).GetValue(obj);
        }

        public override bool SetValue(object obj, string propName, object val)
        {
            var prop = obj.GetType().GetProperty(propName);
            if (val == null || prop == null)
                return false;
            prop.SetValue(obj, ConvertType(prop.PropertyType, val));
            return true;
        }

        public override object NewObject(Type t, IDictionary<string, object> objProps)
        {
            var obj = Activator.CreateInstance(t);
            foreach (var item in objProps)
                SetValue(obj, item.Key, item.Value);
            return obj;
        }

        /// <summary>
        /// Non-exact matching accepts a property when either name contains the other.
        /// </summary>
        public override bool HasProperty(Type t, string propName, bool exactMatch)
        {
            return t.GetProperties().Any(p => p.Name == propName
                || !exactMatch && (p.Name.Contains(propName) || propName.Contains(p.Name)));
        }
    }
}
