/*
 * Reports whether a writer call succeeded, and on failure gives the exception and a separate
 * message that need not match the exception's own. The constructor and setters are protected, so
 * only Succeed, Fail or a subclass can build one.
 */
using System;

namespace FENBEVO.IDBModel.Abstractions
{
    /// <summary>
    /// Outcome of a writer call, carrying over SqlAdapter.DbResult.
    /// </summary>
    public class ModelResult
    {
        protected ModelResult()
        {
        }

        public static ModelResult Succeed()
        {
            return new ModelResult() { Success = true };
        }

        public static ModelResult Fail(Exception ex, string errMsg)
        {
            return new ModelResult() { Success = false, ErrMsg = errMsg, Error = ex };
        }

        public bool Success { get; protected set; }
        public Exception Error { get; protected set; }
        public string ErrMsg { get; protected set; }
    }
}
