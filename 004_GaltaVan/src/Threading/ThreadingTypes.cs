/*
 * Declares the shared vocabulary of the threading layer: delegates that run an operation given its
 * AsyncOp or OpInfoToken and return nothing, a result or a Task, enums describing operation flags,
 * state, progress and wait behavior, and interfaces for waiting on operations and for sending
 * actions to a synchronization context. IBlockingAsyncOpWaiter and IReentrantSyncContext each
 * extend a base interface, so an implementation of either must also provide every base member.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace GaltaVan.Threading
{
    public delegate void AsyncOpMethodInvoker( AsyncOp opInfo );

    public delegate TResult AsyncOpMethodInvoker<TResult>( AsyncOp<TResult> opInfo );

    public delegate void CancelCallback();

    public delegate object ObjectFunc();

    public delegate void OpInfoMethodInvoker( OpInfoToken opInfo );

    public delegate TResult OpInfoMethodInvoker<TResult>( OpInfoToken opInfo );

    public delegate void OpProgressChangedEventHandler( object source, OpProgressChangedEventArgs e );

    public delegate void OperationCompletedEventHandler( object source, OperationCompletedEventArgs e );

    public delegate void OperationCompletedEventHandler<T>( object source, OperationCompletedEventArgs<T> e );

    public delegate Task TaskMethodInvoker( OpInfoToken opInfo );

    public delegate Task<T> TaskMethodInvoker<T>( OpInfoToken opInfo );

    public enum ErrorAction
    {
        None = 0,
        Throw = 1,
        ShowMessage = 2
    }

    /// <summary>
    /// Powers of two, so values combine with |; AllowCancel | KnownProgress is 3.
    /// </summary>
    [Flags]
    public enum OpFlags
    {
        None = 0,
        AllowCancel = 1,
        KnownProgress = 2
    }

    public enum OpState
    {
        NotStarted = 0,
        Started = 1,
        Finished = 2
    }

    public enum ProgressType
    {
        Unknown = 0,
        Known = 1,
        Estimated = 2,
        WaitingForUser = 3
    }

    /// <summary>
    /// Bit flags where Default, 0, means none set; AlwaysShowCancel | SynchronousWait gives 36, and
    /// (b &amp; SynchronousWait) != 0 tests for one flag.
    /// </summary>
    [Flags]
    public enum WaitBehavior
    {
        Default = 0,
        ShowAvailableCancel = 1,
        AlwaysShowCancel = 4,
        AlwaysEnableCancel = 8,
        AllowLimitedUi = 16,
        SynchronousWait = 32
    }

    public interface IAsyncOpWaiter
    {
        void WaitForOperations( IEnumerable<AsyncOp> operations, WaitBehavior cancelBehavior, TimeSpan timeout, ManualResetEvent continueEvent );

        void ShowOperationError( Exception error );
    }

    public interface IBlockingAsyncOpWaiter : IAsyncOpWaiter
    {
        void WaitForBlockingOperation( AsyncOp operation, ManualResetEvent continueEvent );
    }

    public interface ISyncContextEx
    {
        void BeginInvokeAlways( Action action );

        void BeginInvokeIfRequired( Action action );

        void Invoke( Action action );

        bool InvokeRequired
        {
            get;
        }
    }

    public interface IReentrantSyncContext : ISyncContextEx
    {
        bool TryInvokeNonBlocking( Action action );

        void BeginInvokeNonBlocking( Action action );

        void BeginInvokeReentrant( Action action );

        /// <summary>
        /// Being a WaitHandle, it can be passed to WaitHandle.WaitAny alongside other handles.
        /// </summary>
        WaitHandle PendingReentrantCallEvent
        {
            get;
        }

        void CheckReentrantCall();
    }
}
