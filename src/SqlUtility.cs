/*
 * Builds SqlAdapter instances from a file path and an entity type provider, and holds the
 * process-wide IObjectReflection that adapters use to turn rows into objects. The default
 * reflection is created lazily from EnableObjectEmit on first request and kept until
 * RemoveDefaultObjectReflection clears it, so changing EnableObjectEmit affects only the next
 * creation. It also converts adapter DbResult values into ModelResult.
 */
using FENBEVO.IDBModel.Abstractions;
using System;
using System.Reflection;

namespace FENBEVO.IDBModel.Storage
{
    public class SqlUtility
    {
        #region Member

        public static bool EnableObjectEmit { get; set; } = true;
        /// <summary>
        /// This is shared by every adapter created while it is set, and null means it has not been
        /// created yet.
        /// </summary>
        private static IObjectReflection m_default = null;

        #endregion

        #region Method

        public static void RemoveDefaultObjectReflection()
        {
            m_default = null;
        }

        public static IObjectReflection GetDefaultObjectReflection()
        {
            if (m_default == null)
            {
                m_default = CreateObjectReflection(EnableObjectEmit);
            }
            return m_default;
        }

        public static IObjectReflection CreateObjectReflection(bool tryEmit)
        {
            // If constructing the emit version throws, the exception is swallowed and plain
            // ObjectReflection is returned instead.
            if (tryEmit)
            {
                try
                {
                    return new ObjectReflectionEmit();
                }
                catch
                {
                }
            }
            return new ObjectReflection();
        }

        public static void GCCollect()
        {
            GC.Collect();
            // Waiting after the collection means finalizers of unreachable objects have run before
            // this returns.
            GC.WaitForPendingFinalizers();
        }

        public static SqlAdapter CreateAdapter(string idbFile, bool createDB, IEntityTypeProvider entityProvider, bool useTypeCache = false)
        {
            // Reading may go without a provider. Types and ignoreProps then stay null, and the
            // adapter resolves tables by name only.
            if (createDB && entityProvider == null)
                throw new ArgumentException("must provide EntityTypeProvider if creating db file");
            Type[] types = null;
            Func<PropertyInfo, bool> ignoreProps = null;
            if (entityProvider != null)
            {
                types = entityProvider.GetTypes();
                // The provider's IgnoreProperty method is taken as a delegate and later called for
                // each property checked.
                ignoreProps = entityProvider.IgnoreProperty;
            }
            return SqlAdapter.Create(idbFile, createDB, types, ignoreProps, useTypeCache);
        }

        internal static ModelResult FromBoolResult(SqlAdapter.DbResult<bool> res)
        {
            if (res.Success)
                return ModelResult.Succeed();
            return ModelResult.Fail(res.Error, res.ErrMsg);
        }

        internal static ModelResult<T> FromDbResult<T>(SqlAdapter.DbResult<T> res)
        {
            if (res.Success)
                return ModelResult<T>.Succeed(res.Data);
            return ModelResult<T>.Fail(res.Error, res.ErrMsg);
        }

        #endregion
    }
}
