using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace GaltaVan.Threading
{
    public static class TaskExtensions
    {
        /// <summary>
        /// Awaits the task and continues on the captured context.
        /// </summary>
        public static ConfiguredTaskAwaitable WithContext( this Task task )
        {
            return task.ConfigureAwait( true );
        }

        public static ConfiguredTaskAwaitable<T> WithContext<T>( this Task<T> task )
        {
            return task.ConfigureAwait( true );
        }

        /// <summary>
        /// Awaits the task without returning to the captured context.
        /// </summary>
        public static ConfiguredTaskAwaitable ContextFree( this Task task )
        {
            return task.ConfigureAwait( false );
        }

        public static ConfiguredTaskAwaitable<T> ContextFree<T>( this Task<T> task )
        {
            return task.ConfigureAwait( false );
        }

        /// <summary>
        /// Lets the task run on without waiting for it. A failure is observed, so it is not
        /// reported as unobserved.
        /// </summary>
        public static void Forget( this Task task )
        {
            task.ContinueWith( t => t.Exception, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default );
        }

        /// <summary>
        /// Lets the task run on without waiting for it, and hands a failure to the handler.
        /// </summary>
        public static void Forget( this Task task, Action<Exception> exceptionHandler )
        {
            task.ContinueWith(
                t => exceptionHandler( t.Exception.InnerExceptions.Count == 1 ? t.Exception.InnerException : t.Exception ),
                CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default );
        }
    }
}
