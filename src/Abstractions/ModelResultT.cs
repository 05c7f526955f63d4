/*
 * Adds the call's return value as Data, which stays default(T) on failure. Fail hides the base
 * Fail so that the result stays typed.
 */
using System;

namespace FENBEVO.IDBModel.Abstractions
{
    public class ModelResult<T> : ModelResult
    {
        public static ModelResult<T> Succeed(T data)
        {
            return new ModelResult<T>() { Success = true, Data = data };
        }

        public static new ModelResult<T> Fail(Exception ex, string errMsg)
        {
            return new ModelResult<T>() { Success = false, ErrMsg = errMsg, Error = ex };
        }

        public T Data { get; private set; }
    }
}
