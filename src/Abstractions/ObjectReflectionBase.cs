using System;
using System.Collections.Generic;
using System.Globalization;

namespace FENBEVO.IDBModel.Abstractions
{
    public abstract class ObjectReflectionBase : IObjectReflection
    {
        public abstract object GetValue(object obj, string propName);

        public abstract bool SetValue(object obj, string propName, object val);

        public abstract object NewObject(Type t, IDictionary<string, object> objProps);

        public abstract bool HasProperty(Type t, string propName, bool exactMatch);

        /// <summary>
        /// Turns a value as SQLite gives it (long, double, string, byte[]) into the member's
        /// declared type; a value already of that type passes unchanged.
        /// </summary>
        public static object ConvertType(Type type, object val)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (val == null || type.IsInstanceOfType(val))
                return val;
            if (type.IsEnum)
                return val is string name ? Enum.Parse(type, name) : Enum.ToObject(type, val);
            if (type == typeof(Guid))
                return val is byte[] bytes ? new Guid(bytes) : Guid.Parse(val.ToString());
            return Convert.ChangeType(val, type, CultureInfo.InvariantCulture);
        }
    }
}
