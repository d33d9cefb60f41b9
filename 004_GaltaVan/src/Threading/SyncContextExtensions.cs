using System;
using System.Threading.Tasks;
using GaltaVan.Profiler.VsIntegration;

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

        /// <summary>
        /// The InvokeAsync overloads go through the reentrant queue when the context is a
        /// ReentrantSyncContext, so they also run while its thread waits in a reentrant call.
        /// </summary>
        public static Task InvokeAsync( this ISyncContextEx syncContext, Action action )
        {
            if( syncContext is ReentrantSyncContext reentrant )
                return reentrant.InvokeAsync( () =>
                {
                    action();
                    return Task.CompletedTask;
                } );
            return Run( syncContext, () =>
            {
                action();
                return true;
            } );
        }

        public static Task<T> InvokeAsync<T>( this ISyncContextEx syncContext, Func<T> func )
        {
            if( syncContext is ReentrantSyncContext reentrant )
                return reentrant.InvokeAsync( () => Task.FromResult( func() ) );
            return Run( syncContext, func );
        }

        /// <summary>
        /// Starts func on the context; the task ends when the task func returns has ended.
        /// </summary>
        public static Task InvokeAsync( this ISyncContextEx syncContext, Func<Task> func )
        {
            if( syncContext is ReentrantSyncContext reentrant )
                return reentrant.InvokeAsync( func );
            return Run( syncContext, func ).Unwrap();
        }

        public static Task<T> InvokeAsync<T>( this ISyncContextEx syncContext, Func<Task<T>> func )
        {
            if( syncContext is ReentrantSyncContext reentrant )
                return reentrant.InvokeAsync( func );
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
