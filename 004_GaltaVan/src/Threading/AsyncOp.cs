using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace GaltaVan.Threading
{
    /// <summary>
    /// An operation that reports its progress and tells when it has finished. Progress handlers
    /// and result callbacks run on the dispatcher of the thread that added them.
    /// </summary>
    public class AsyncOp
    {
        private readonly object syncRoot = new object();
        private readonly List<KeyValuePair<OpProgressChangedEventHandler, Dispatcher>> progressHandlers = new List<KeyValuePair<OpProgressChangedEventHandler, Dispatcher>>();
        private AsyncResult result;
        private Action<AsyncResult> resultCallbacks;

        public event OpProgressChangedEventHandler ProgressChanged
        {
            add
            {
                lock( this.syncRoot )
                    this.progressHandlers.Add( new KeyValuePair<OpProgressChangedEventHandler, Dispatcher>( value, Dispatcher.CurrentDispatcher ) );
            }
            remove
            {
                lock( this.syncRoot )
                {
                    int index = this.progressHandlers.FindLastIndex( handler => handler.Key == value );
                    if( index >= 0 )
                        this.progressHandlers.RemoveAt( index );
                }
            }
        }

        /// <summary>
        /// Starts an operation that runs the invoker on a pool thread and finishes when it
        /// returns, or with its exception as the error.
        /// </summary>
        public static AsyncOp Start( OpInfoMethodInvoker invoker )
        {
            return Start( opInfo =>
            {
                invoker( opInfo );
                return true;
            } );
        }

        /// <summary>
        /// Starts an operation whose Result is the invoker's return value.
        /// </summary>
        public static AsyncOp<TResult> Start<TResult>( OpInfoMethodInvoker<TResult> invoker )
        {
            AsyncOp<TResult> operation = new AsyncOp<TResult>();
            Task.Run( () => invoker( new OpInfoToken( operation ) ) ).ContinueWith( task =>
            {
                if( task.IsFaulted )
                    operation.Finish( task.Exception.InnerException );
                else
                    operation.Finish( task.Result );
            }, TaskContinuationOptions.ExecuteSynchronously );
            return operation;
        }

        /// <summary>
        /// Calls back once the operation has finished: through the calling thread's dispatcher,
        /// or at once if it already has finished.
        /// </summary>
        public void GetResult( Action<AsyncResult> callback )
        {
            AsyncResult finishedResult;
            lock( this.syncRoot )
            {
                finishedResult = this.result;
                if( finishedResult == null )
                {
                    Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
                    this.resultCallbacks += res => dispatcher.BeginInvoke( DispatcherPriority.Normal, callback, res );
                    return;
                }
            }

            callback( finishedResult );
        }

        internal void ReportProgress( OpProgress progress )
        {
            OpProgressChangedEventArgs e = new OpProgressChangedEventArgs( progress );
            KeyValuePair<OpProgressChangedEventHandler, Dispatcher>[] handlers;
            lock( this.syncRoot )
                handlers = this.progressHandlers.ToArray();
            foreach( var handler in handlers )
                handler.Value.BeginInvoke( DispatcherPriority.Normal, handler.Key, this, e );
        }

        /// <summary>
        /// Finishes the operation, with the error it failed with or null, and calls back the
        /// waiting callers. Only the first call finishes it.
        /// </summary>
        internal void Finish( Exception error )
        {
            Action<AsyncResult> callbacks;
            AsyncResult finishedResult = new AsyncResult( error );
            lock( this.syncRoot )
            {
                if( this.result != null )
                    return;
                this.result = finishedResult;
                callbacks = this.resultCallbacks;
                this.resultCallbacks = null;
            }

            callbacks?.Invoke( finishedResult );
        }
    }

    /// <summary>
    /// An operation that produces a result.
    /// </summary>
    public class AsyncOp<TResult> : AsyncOp
    {
        public TResult Result { get; private set; }

        internal void Finish( TResult result )
        {
            this.Result = result;
            this.Finish( (Exception)null );
        }
    }

    /// <summary>
    /// How an operation ended; Error is null when it succeeded.
    /// </summary>
    public class AsyncResult
    {
        internal AsyncResult( Exception error )
        {
            this.Error = error;
        }

        public Exception Error { get; }
    }

    /// <summary>
    /// Handed to the code that runs an operation, so it can report the operation's progress.
    /// </summary>
    public class OpInfoToken
    {
        private readonly AsyncOp operation;

        internal OpInfoToken( AsyncOp operation )
        {
            this.operation = operation;
        }

        public void ReportProgress( OpProgress progress )
        {
            this.operation.ReportProgress( progress );
        }
    }

    /// <summary>
    /// The progress of an operation, with the progress of its current step as ChildProgress.
    /// </summary>
    public class OpProgress
    {
        public OpProgress( string message, OpProgress childProgress = null )
        {
            this.Message = message;
            this.ChildProgress = childProgress;
        }

        public string Message { get; }

        public OpProgress ChildProgress { get; }
    }

    public class OpProgressChangedEventArgs : EventArgs
    {
        public OpProgressChangedEventArgs( OpProgress progress )
        {
            this.Progress = progress;
        }

        public OpProgress Progress { get; }
    }

    public class OperationCompletedEventArgs : EventArgs
    {
        public OperationCompletedEventArgs( Exception error )
        {
            this.Error = error;
        }

        public Exception Error { get; }
    }

    public class OperationCompletedEventArgs<T> : OperationCompletedEventArgs
    {
        public OperationCompletedEventArgs( T result, Exception error )
            : base( error )
        {
            this.Result = result;
        }

        public T Result { get; }
    }
}
