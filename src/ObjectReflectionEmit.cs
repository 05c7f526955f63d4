/*
 * Gets, sets and creates objects by property name through FastMember TypeAccessor instead of plain
 * reflection. Each type's members are looked up once and kept in a process-wide synchronized
 * Hashtable keyed by Type, which SetValue, NewObject and GetMember share. NewObject builds an
 * instance with the parameterless constructor, then copies each dictionary entry whose key names a
 * member, converting the value to that member's type. Entries with no matching member, and entries
 * with null values, are skipped.
 */
using FastMember;
using FENBEVO.IDBModel.Abstractions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace FENBEVO.IDBModel.Storage
{
    public class ObjectReflectionEmit : ObjectReflectionBase
    {
        /// <summary>
        /// Key is a Type and value is a member-name-to-Member dictionary. Entries are added but
        /// never removed.
        /// </summary>
        private static readonly Hashtable m_memberCache = Hashtable.Synchronized(new Hashtable());

        private static Dictionary<string, Member> GetMemberDict(TypeAccessor accessor, Type t)
        {
            var res = (Dictionary<string, Member>)m_memberCache[t];
            if (res == null)
            {
                // ToDictionary uses the default string comparer, so member names are matched
                // case-sensitively.
                res = accessor.GetMembers().ToDictionary(c => c.Name);
                // Another thread may have cached the same type since the lookup; its list is equal.
                m_memberCache[t] = res;
            }
            return res;
        }

        public override object GetValue(object obj, string propName)
        {
            var accessor = TypeAccessor.Create(obj.GetType());
            // The accessor indexer reads by exact member name and does not consult the member
            // cache.
            return accessor[obj, propName];
        }

        public override bool SetValue(object obj, string propName, object val)
        {
            var type = obj.GetType();
            var accessor = TypeAccessor.Create(type);
            var members = GetMemberDict(accessor, type);
            return SetValue(obj, accessor, members, propName, val);
        }

        public override object NewObject(Type t, IDictionary<string, object> objProps)
        {
            var accessor = TypeAccessor.Create(t);
            var obj = accessor.CreateNew();
            var members = GetMemberDict(accessor, t);
            foreach (var item in objProps)
            {
                SetValue(obj, accessor, members, item.Key, item.Value);
            }
            return obj;
        }

        private static bool SetValue(object obj, TypeAccessor accessor, Dictionary<string, Member> members, string key, object val)
        {
            // A null value leaves the member at its current value and reports false, the same as
            // an unknown key.
            if (val == null)
                return false;

            if (members.TryGetValue(key, out var mem))
            {
                // ConvertType converts the raw value to the member's declared type before the
                // value is assigned.
                accessor[obj, key] = ConvertType(mem.Type, val);
                return true;
            }
            return false;
        }

        public override bool HasProperty(Type t, string propName, bool exactMatch)
        {
            return GetMember(t, propName, exactMatch) != null;
        }

        internal static Member GetMember(Type t, string propName, bool exactMatch)
        {
            var accessor = TypeAccessor.Create(t);
            var members = GetMemberDict(accessor, t);
            // The exact name is tried first. The substring scan then returns the first hit in
            // dictionary order. For example, propName "Id" matches key "ElementId", and propName
            // "BeamLength" matches key "Length".
            if (members.TryGetValue(propName, out var res))
                return res;
            // Non-exact matching accepts a key when either name contains the other.
            if (!exactMatch)
            {
                foreach (var item in members)
                {
                    var key = item.Key;
                    if (key.Contains(propName) || propName.Contains(key))
                    {
                        return item.Value;
                    }
                }
            }
            return null;
        }
    }
}
