using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Windows.Threading;
using GaltaVan.Diagnostics;
using GaltaVan.Threading;


namespace GaltaVan.Profiler.VsIntegration
{
	/// <summary>
	/// Synchronization context that handles reentrant COM calls.
	/// </summary>
	/// <remarks>
	/// <para>
	/// The implementation used to be based on the DispatcherSynchronizationContext, but the Invoke method was replaced due to the to the race
	/// condition described below.
	/// </para>
	/// <para>
	/// <para>
	/// This implementation ensures reentrant COM calls using a separate (ThreadPool) thread for "invokes" instead of the UI dispatcher thread.
	/// The UI thread will temporarily switch to become the dispatcher thread when such calls are invoked.
	/// <para>
	/// <para>
	/// For this to work it's essential that all COM-calls are routed through one of this syncContext's Invoke methods.
	/// </para>
	/// <para>
	/// The main implication is that updates to the UI thread won't be disabled during reentrant COM calls, which undermines the IVsAppContainerController's idea
	/// of how reentrant COM calls work, but this shouldn't be a problem in our case. The biggest advantage of this approach is that we avoid some race
	/// conditions when several reentrant COM calls are invoked in "rapid succession", which seems to happens at startup. This race condition could lead
	/// to a deadlock, if one reentrant COM Invoke didn't wait for the previous Invoke operation to finish, but instead started invoking the being process.
	/// </para>
	/// <para>
	/// The implementation doesn't use a reentrant-specific dispatcher, but uses the same loop as is used by the standard dispatcher,
	/// but with an easier-modifiable queue instead of the existing dispatchers queue. This allows us to supported the BlockingOperations
	/// described below.
	/// </para>
	/// <para>
	/// BlockingOperations and non-blocking actions - currently mostly handled in the DebugeeTarget class, but conceptually part of this ReentrantSyncContext.
	/// A blocking operation is essentially an operation that modifies the debugee process and should not happen while the editor is waiting for profiling
	/// results from the debugee. The reasoning is loosely similar to the reasoning performing reentrant COM calls in an object that has a reentrant COM block,
	/// for details see http://msdn.microsoft.com/en-us/library/windows/desktop/ms680112(v=vs.85).aspx.
	/// </para>
	/// </para>
	/// </remarks>
	internal class ReentrantSyncContext : SynchronizationContext, IReentrantSyncContext, ISyncContextEx
	{
		/// <summary>
		/// Guards nBlockingOperations and pendingNonBlockingActions, and is the monitor that
		/// TryInvokeNonBlocking waits and pulses on.
		/// </summary>
		private readonly object blockingMonitor = new object();

		private readonly Action handleQueuedAction;

		private readonly SendOrPostCallback invokeCallback;

		private readonly IExceptionHandler reentrantCallExceptionHandler;

		/// <summary>
		/// Actions queued while a blocking operation is active; they are drained in FIFO order once
		/// the count drops back to zero.
		/// </summary>
		Queue<ReentrantAction> pendingNonBlockingActions = new Queue<ReentrantAction>();

		/// <summary>
		/// Actions that must run on the dispatcher thread. They are guarded by syncRoot and
		/// dequeued by whichever of HandleQueuedAction, CheckReentrantCall or the RunReentrant loop
		/// gets there first.
		/// </summary>
		Queue<ReentrantAction> pendingReentranceActions = new Queue<ReentrantAction>();

		private Dispatcher dispatcher;

		/// <summary>
		/// Signalled while pendingReentranceActions is non-empty and reset when the last entry is
		/// dequeued. This is what wakes the RunReentrant wait loop.
		/// </summary>
		private ManualResetEvent pendingReentrantActionsEvent = new ManualResetEvent(false);

        private SynchronizationContext baseSyncContext;

		private int nBlockingOperations;

		private object syncRoot = new object();

		internal ReentrantSyncContext(Dispatcher dispatcher, IExceptionHandler reentrantCallExceptionHandler)
		{
			this.dispatcher = dispatcher;
            baseSyncContext = new DispatcherSynchronizationContext(this.dispatcher);
			this.reentrantCallExceptionHandler = reentrantCallExceptionHandler;
			this.handleQueuedAction = HandleQueuedAction;
			// Cached so that every Post to the base context reuses one delegate instead of
			// allocating a closure each time.
			this.invokeCallback = s => HandleQueuedAction();
		}

		/// <summary>
		/// Gets a value indicating whether an Invoke is required.
		/// </summary>
		public bool InvokeRequired
		{
			get
			{
				return dispatcher != Dispatcher.CurrentDispatcher;
			}
		}

		/// <summary>
		/// Gets a wait handle whose state is signalled when a reentrant call is made.
		/// </summary>
		/// <remarks>
		/// The event is primarily used for internal testability.
		/// </remarks>
		public WaitHandle PendingReentrantCallEvent
		{
			get { return this.pendingReentrantActionsEvent; }
		}

		/// <summary>
		/// Does nothing when service is null. Exceptions from the action go to the handler and are
		/// not rethrown.
		/// </summary>
		internal void CallReentrant<T>(T service, Action<T> action)
        {
			if (service != null)
			{
				try
				{
                    RunReentrant(() => action(service));
				}
				catch (Exception ex)
				{
					this.reentrantCallExceptionHandler.HandleException(ex);
				}
			}
		}

        /// <summary>
        /// Returns null if service is null or the call throws, so a caller cannot tell that apart
        /// from func returning null.
        /// </summary>
        internal TResult CallReentrant<T, TResult>(T service, Func<T, TResult> func)
            where TResult : class
        {
            if (service != null)
            {
                try
                {
                    TResult? res = default;
                    RunReentrant(() => res = func(service));
                    return res;
                }
                catch (Exception ex)
                {
                    reentrantCallExceptionHandler.HandleException(ex);
                }
            }

            return default;
        }

        /// <summary>
        /// Returns null when service is null or on failure, otherwise the wrapped value.
        /// </summary>
        internal TResult? CallReentrantValue<T, TResult>(T service, Func<T, TResult> func)
            where TResult : struct
        {
            if (service != null)
            {
                try
                {
                    TResult? res = null;
                    RunReentrant(() => res = func(service));
                    return res;
                }
                catch (Exception ex)
                {
                    reentrantCallExceptionHandler.HandleException(ex);
                }
            }

            return null;
        }

        internal TResult? CallReentrantValue<T, TResult>(T service, Func<T, TResult?> func)
            where TResult : struct
        {
            if (service != null)
            {
                try
                {
                    TResult? res = null;
                    RunReentrant(() => res = func(service));
                    return res;
                }
                catch (Exception ex)
                {
                    reentrantCallExceptionHandler.HandleException(ex);
                }
            }

            return null;
        }

        /// <summary>
        /// Starts a blocking operation that blocks reentrant non-blocking actions from being performed.
        /// </summary>
        public BlockingOperation BeginBlockingOperation()
		{
			// PulseAll wakes a TryInvokeNonBlocking waiter so it sees the new count and requests
			// cancellation of its still-unstarted action.
			lock (blockingMonitor)
			{
				nBlockingOperations++;
				Monitor.PulseAll(blockingMonitor);
			}
			return new BlockingOperation(this);
		}

		public void BeginInvokeAlways(Action action)
		{
			dispatcher.BeginInvoke(action);
		}

		public void BeginInvokeReentrant(Action action)
		{
			// Disposing the entry here is harmless because needCompletedEvent is false, so it
			// holds no event. The queued entry outlives this block.
			using (ReentrantAction queueEntry = new ReentrantAction(action, needCompletedEvent: false))
			{
                lock (syncRoot)
				{
					pendingReentranceActions.Enqueue(queueEntry);
					// The event is set only on the empty-to-one transition, since it is already
					// signalled for any later entry.
					if (pendingReentranceActions.Count == 1)
						pendingReentrantActionsEvent.Set();
				}
                // The post guarantees the entry runs even if no RunReentrant loop is active.
                // Whichever path dequeues first runs it, and the other finds the queue empty.
                baseSyncContext.Post(invokeCallback, null);
            }
        }

		public void BeginInvokeIfRequired(Action action)
		{
			if (this.dispatcher.Thread == Thread.CurrentThread)
				action();
			else
				BeginInvokeAlways(action);
		}

		public void BeginInvokeNonBlocking(Action action)
		{
			bool startPendingNonBlocking;
			lock (blockingMonitor)
			{
				pendingNonBlockingActions.Enqueue(new ReentrantAction(action, false));
				// Starting a drain is only requested when nothing is blocking. Otherwise
				// EndBlockingOperation drains the queue when the count returns to zero.
				startPendingNonBlocking = nBlockingOperations == 0;
			}
			if (startPendingNonBlocking)
				BeginInvokeAlways(InvokePendingNonBlockingActions);
		}

		public void CheckReentrantCall()
		{
			// Must be called on the dispatcher thread, because the dequeued action runs inline
			// here.
			if (dispatcher.Thread != Thread.CurrentThread)
				throw new InvalidOperationException();

			ReentrantAction queueEntry = null;
			lock (syncRoot)
			{
				if (pendingReentranceActions.Count > 0)
				{
					queueEntry = pendingReentranceActions.Dequeue();
					if (pendingReentranceActions.Count == 0)
						pendingReentrantActionsEvent.Reset();
				}
			}
			if (queueEntry != null)
			{
				PerformAction(queueEntry);
			}
		}



		public override SynchronizationContext CreateCopy()
		{
			// The same instance is returned because all callers must share one set of queues and
			// one blocking count.
			return this;
		}

		public void EndBlockingOperation()
		{
			// Only the transition to zero triggers the drain. Nested blocking operations therefore
			// defer it until the outermost one ends.
			if (Interlocked.Decrement(ref nBlockingOperations) == 0)
			{
				// We perform the non-blocking actions the dispatcher thread, since the operations may very well modify or read objects maintained by the dispatcher thread,
				// It just has to be made safe during reentrant calls.
				if (!this.InvokeRequired)
					InvokePendingNonBlockingActions();
				else
					BeginInvokeAlways(InvokePendingNonBlockingActions);
			}
		}

		/// <summary>
		/// Executes the specified action on the dispatcher thread in a reentrant manner
		/// </summary>
		public void Invoke(Action action)
		{
			if (this.dispatcher.Thread == Thread.CurrentThread)
			{
				action();
			}
			else
			{
				using (ReentrantAction queueEntry = new ReentrantAction(action, needCompletedEvent: true))
				{
                    lock (syncRoot)
					{
                        pendingReentranceActions.Enqueue(queueEntry);
						if (pendingReentranceActions.Count == 1)
							pendingReentrantActionsEvent.Set();
					}

                    // We need to schedule the invokation to the dispatcher thread immediately, 
                    // because WaitHandle.WaitAny doesn't seem to guarantee that it checks to wait handle state before dispatching the message.
                    // This would mean that the action fail to be performed if the first invocation of the action isn't the Reentrant one.
                    baseSyncContext.Post(s => HandleQueuedAction(), null);

					// Blocks the calling thread until the dispatcher runs the entry. An exception
					// raised by the action is rethrown here on the caller's thread.
					WaitHandle.WaitAny(new WaitHandle[] { queueEntry.completedEvent });
					// return the exception, if any
					if (queueEntry.exception != null)
						throw queueEntry.exception;
				}
			}
		}

		/// <summary>
		/// Runs the task function on the dispatcher thread in a reentrant manner; the returned task
		/// ends when the function's task has ended, with its exception or cancellation.
		/// </summary>
		internal Task InvokeAsync(Func<Task> func)
		{
			ReentrantAction queueEntry = new ReentrantAction(func);
			if (this.dispatcher.Thread == Thread.CurrentThread)
			{
				PerformAction(queueEntry);
			}
			else
			{
				lock (syncRoot)
				{
					pendingReentranceActions.Enqueue(queueEntry);
					if (pendingReentranceActions.Count == 1)
						pendingReentrantActionsEvent.Set();
				}
				baseSyncContext.Post(invokeCallback, null);
			}
			return queueEntry.completionSource.Task;
		}

		internal async Task<T> InvokeAsync<T>(Func<Task<T>> func)
		{
			Task<T> task = null;
			await InvokeAsync(() => task = func()).ConfigureAwait(false);
			return task.Result;
		}

		public override void Post(SendOrPostCallback d, object state)
		{
			BeginInvokeAlways(() => d(state));
		}

		public override void Send(SendOrPostCallback d, object state)
		{
			Invoke(() => d(state));
		}

		/// <summary>
		/// Returns false immediately if a blocking operation is active, or later if one starts
		/// before the action begins. Once the action has begun, the call waits for it and returns
		/// true, or throws the action's exception.
		/// </summary>
		public bool TryInvokeNonBlocking(Action action)
		{
			lock (blockingMonitor)
			{
				if (nBlockingOperations > 0)
					return false;
			}

            // The code below is blocking waiting for the non-blocking task, 
            // but it keeps allowing normal dispatcher execution to avoid deadlocks.
			bool executed = false;
			bool executing = false;
			bool cancelRequested = false;
			bool cancelled = false;
			Exception actionException = null;
			Action entryAction = delegate
			{
				lock (blockingMonitor)
				{
					// A cancellation request is honoured only before the action starts. A running
					// action is never interrupted.
					if (cancelRequested)
					{
						cancelled = true;
						Monitor.PulseAll(blockingMonitor);
						return;
					}
					executing = true;
				}
				try
				{
					action();
				}
				catch (Exception ex)
				{
					// Rethrown below on the waiting caller's thread, as Invoke does.
					actionException = ex;
				}
				lock (blockingMonitor)
				{
					executing = false;
					executed = true;
					Monitor.PulseAll(blockingMonitor);
				}
			};
            lock (syncRoot)
			{
				ReentrantAction queueEntry = new ReentrantAction(entryAction, needCompletedEvent: false);
				pendingReentranceActions.Enqueue(queueEntry);
				// The event is set unconditionally, unlike the other enqueue paths; setting an
				// already-set event has no effect.
				pendingReentrantActionsEvent.Set();
			}
			dispatcher.BeginInvoke(handleQueuedAction);
			lock (blockingMonitor)
				while (true)
				{
					// While executing is true, blocking operations are ignored and the method just
					// waits for completion.
					if (executing)
						Monitor.Wait(blockingMonitor);
					else if (executed)
					{
						if (actionException != null)
							throw actionException;
						return true;
					}
					else if (cancelled)
						return false;
					else if (nBlockingOperations > 0)
					{
						// This flag is read by entryAction when it finally runs. The waiter then
						// wakes on the cancelled pulse and returns false.
						cancelRequested = true;
						Monitor.Wait(blockingMonitor);
					}
					else
						Monitor.Wait(blockingMonitor);
				}
		}

		private void HandleQueuedAction()
		{
			ReentrantAction queueEntry = null;
			lock (syncRoot)
			{
				if (pendingReentranceActions.Count > 0)
				{
					queueEntry = pendingReentranceActions.Dequeue();
					if (pendingReentranceActions.Count == 0)
						pendingReentrantActionsEvent.Reset();
				}
			}
			if (queueEntry != null)
			{
				PerformAction(queueEntry);
			}
		}

		private void InvokePendingNonBlockingActions()
		{
			while (true)
			{
				ReentrantAction queueEntry;
				lock (blockingMonitor)
				{
					// The drain is rechecked on every iteration, so a blocking operation that
					// starts mid-drain stops it and leaves the rest queued.
					if (nBlockingOperations > 0)
						break;
					if (pendingNonBlockingActions.Count > 0)
						queueEntry = pendingNonBlockingActions.Dequeue();
					else
						break;
				}

                // This runs outside the lock so the action may itself begin blocking operations or
                // queue more non-blocking work. An exception here ends the drain.
                queueEntry.action();
			}
		}

		private void PerformAction(ReentrantAction reentrantAction)
		{
			if (reentrantAction.action != null)
			{
				try
				{
					reentrantAction.action();
				}
				catch (Exception ex)
				{
					// The exception is captured rather than thrown so that Invoke can rethrow it
					// on the waiting caller's thread. An entry nobody waits for reports it.
					reentrantAction.exception = ex;
					if (reentrantAction.completedEvent == null)
						reentrantCallExceptionHandler.HandleException(ex);
				}
				finally
				{
					if (reentrantAction.completedEvent != null)
						reentrantAction.completedEvent.Set();
				}
			}
			else
			{
				// Task-based entries complete through completionSource; a faulted task passes its
				// own exceptions on, and a cancelled one its cancellation.
				Task task;
				try
				{
					task = reentrantAction.taskAction();
				}
				catch (Exception ex)
				{
					task = Task.FromException(ex);
				}
				task.ContinueWith(t =>
				    {
						if (t.IsFaulted)
                        {
							reentrantAction.completionSource.SetException(t.Exception.InnerExceptions);
                        }
						else if (t.IsCanceled)
                        {
							reentrantAction.completionSource.SetCanceled();
                        }
						else
                        {
							reentrantAction.completionSource.SetResult(true);
                        }
				 });
			}
		}

        /// <summary>
        /// Tracks reentrant invokation requests.
        /// </summary>
        public event EventHandler BeginReentrantCall;

        /// <summary>
        /// Runs the delegate action on a separate thread, calling action's reentrant calls on the current message loop thread.
        /// </summary>
        internal void RunReentrant(Action action)
        {
            BeginReentrantCall?.Invoke(this, EventArgs.Empty);

            bool actionFinished = false;
            Exception? actionException = null;
            // Using an event to signal that the action has completed allows us to use wait on multiple events without polling.
            // The only other alternative seems to be to use Application.DoEvents, which I'd like to avoid.
            using (ManualResetEvent actionEvent = new ManualResetEvent(false))
            {
                // The action runs on a pool thread while this thread keeps servicing queued
                // entries. COM calls the action routes back here therefore run without
                // deadlocking.
                Task.Run(() =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception ex)
                    {
                        actionException = ex;
                    }
                    finally
                    {
                        // actionFinished is set under syncRoot, so the loop below checks it and
                        // the queue together and cannot miss the completion.
                        lock (syncRoot)
                        {
                            actionFinished = true;
                            actionEvent.Set();
                        }
                    }
                });

                var waitHandles = new WaitHandle[] { actionEvent, pendingReentrantActionsEvent };

                while (true)
                {
                    ReentrantAction? actionToPerform = null;
                    lock (syncRoot)
                    {
                        // Completion is checked before the queue. Entries still pending when the
                        // action finishes are left for HandleQueuedAction or CheckReentrantCall to
                        // run.
                        if (actionFinished)
                        {
                            break;
                        }
                        if (pendingReentranceActions.Count > 0)
                        {
                            actionToPerform = pendingReentranceActions.Dequeue();
                            if (pendingReentranceActions.Count == 0)
                                pendingReentrantActionsEvent.Reset();
                        }
                    }

                    if (actionToPerform != null)
                    {
                        PerformAction(actionToPerform);
                    }
                    else
                    {
                        // This waits on both events. Either the action finishing or a new
                        // reentrant entry wakes the loop without polling.
                        WaitHandle.WaitAny(waitHandles);
                    }
                }
            }

            if (actionException != null)
                throw actionException;
        }

        public struct BlockingOperation : IDisposable
		{
			internal BlockingOperation(ReentrantSyncContext syncContext)
			{
				this.syncContext = syncContext;
			}

			public void Dispose()
			{
				// Nulling syncContext makes a second Dispose a no-op, so the count is decremented
				// once per instance. A default-constructed instance does nothing.
				if (this.syncContext != null)
				{
					this.syncContext.EndBlockingOperation();
					this.syncContext = null;
				}
			}

			private ReentrantSyncContext syncContext;
		}

		private class ReentrantAction : IDisposable
		{
			internal readonly Action action;

			internal readonly Func<Task> taskAction;

			internal TaskCompletionSource<bool> completionSource;
		    internal ManualResetEvent completedEvent;
			internal Exception exception;

			internal ReentrantAction(Action action, bool needCompletedEvent)
			{
				this.action = action;
				if (needCompletedEvent)
					completedEvent = new ManualResetEvent(false);
			}

			internal ReentrantAction(Func<Task> taskAction)
			{
				this.taskAction = taskAction;
				this.completionSource = new TaskCompletionSource<bool>();
			}

			public void Dispose()
			{
				if (completedEvent != null)
					completedEvent.Dispose();
			}
		}
	}
}
