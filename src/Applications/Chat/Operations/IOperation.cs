/*
 * Defines an asynchronously executed command operation bound to an OperationContext, plus helpers
 * that read typed items back from that context's result.
 */
using DORLERIA;
using CFS.Commands;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Applications.Chat.Operations
{
    public interface IOperation
    {
        OperationContext Context { get; }

        Task Execute();
    }

    public static class IOperationExtensions
    {
        public static IEnumerable<T> GetResults<T>(this IOperation op)
        {
            return op.Context.Result.Items.OfType<T>();
        }

        /// <summary>
        /// OfType skips nulls, so true always means a non-null item of type T was found.
        /// </summary>
        public static bool TryGetResult<T>(this IOperation op, out T result)
            where T : class
        {
            result = op.GetResults<T>().FirstOrDefault();

            return result != null;
        }
    }
}
