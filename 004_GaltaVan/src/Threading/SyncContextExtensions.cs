using System;
using System.Threading.Tasks;

namespace GaltaVan.Threading
{
    public static class SyncContextExtensions
    {
        /// <summary>
        /// Runs func through the context's Invoke and returns its value.
        /// </summary>
        public static T Invoke<T>( this ISyncContextEx syncContext, Func<T> func )
        {
            T result = default( T );
            syncContext.Invoke( () => { result = func(); } );
            return result;
        }

        public static Task InvokeAsync( this ISyncContextEx syncContext, Action action )
        {
            return Run( syncContext, () =>
            {
                action();
                return true;
            } );
        }

        public static Task<T> InvokeAsync<T>( this ISyncContextEx syncContext, Func<T> func )
        {
            return Run( syncContext, func );
        }

        /// <summary>
        /// Starts func on the context; the task ends when the task func returns has ended.
        /// </summary>
        public static Task InvokeAsync( this ISyncContextEx syncContext, Func<Task> func )
        {
            return Run( syncContext, func ).Unwrap();
        }

        public static Task<T> InvokeAsync<T>( this ISyncContextEx syncContext, Func<Task<T>> func )
        {
            return Run( syncContext, func ).Unwrap();
        }

        /// <summary>
        /// Runs func on the context, at once if already there, and returns a task that carries
        /// its value or its exception.
        /// </summary>
        private static Task<T> Run<T>( ISyncContextEx syncContext, Func<T> func )
        {
            var completion = new TaskCompletionSource<T>();
            syncContext.BeginInvokeIfRequired( () =>
            {
                try
                {
                    completion.SetResult( func() );
                }
                catch( Exception ex )
                {
                    completion.SetException( ex );
                }
            } );
            return completion.Task;
        }
    }
}
