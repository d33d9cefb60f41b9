/*
 * Waits for a group of asynchronous operations by pumping a Win32 message loop on the calling
 * thread, and logs their progress meanwhile. WaitForOperations attaches a progress handler to each
 * operation, blocks in MessageLoopWait until every operation has delivered its result, then
 * detaches the handlers. Repeated progress messages are suppressed by remembering the last
 * top-level and child message, and this memory is shared across all operations.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Threading;
using System.Collections;
using System.Runtime.CompilerServices;

using GaltaVan.Diagnostics;
using GaltaVan.WinInterop;
using GaltaVan.WinInterop.User;
using KernelMethods = GaltaVan.WinInterop.Kernel.UnsafeNativeMethods;
using UserMethods = GaltaVan.WinInterop.User.UnsafeNativeMethods;

namespace GaltaVan.Threading
{
	public class ConsoleAsyncOpWaiter : IAsyncOpWaiter
	{
		private ILogger m_stdLogger;
		/// <summary>
		/// Last top-level message logged. It is reset to null when a wait ends, so the first
		/// message of the next wait is always logged.
		/// </summary>
		private string m_lastWorkDescription;
		private string m_lastStepDescription;

		public ConsoleAsyncOpWaiter(ILogger stdLogger)
		{
			m_stdLogger = stdLogger;
		}
		#region IAsyncOpWaiter Members

		public virtual void WaitForOperations(IEnumerable<AsyncOp> operations, WaitBehavior cancelBehavior, TimeSpan timeOut,
			ManualResetEvent continueEvent)
		{
			foreach (AsyncOp asyncOp in operations)
			{
				asyncOp.ProgressChanged += new OpProgressChangedEventHandler(asyncOp_ProgressChanged);
			}
			MessageLoopWait(operations, continueEvent);

			foreach (AsyncOp asyncOp in operations)
			{
				asyncOp.ProgressChanged -= new OpProgressChangedEventHandler(asyncOp_ProgressChanged);
			}
		}

		protected void MessageLoopWait(IEnumerable<AsyncOp> operations, ManualResetEvent continueEvent)
		{
			// The event is set before any waiting begins, so whoever holds it can go on while this
			// thread pumps messages.
			if (continueEvent != null)
				continueEvent.Set();

			bool done = false;
			// Copy operations, so that they cannot be changed during the loop.
			List<AsyncOp> operationList = new List<AsyncOp>();

			operationList.AddRange(operations);
			AsyncOp[] activeOperationsArray = operationList.ToArray();
			int nActiveOps = activeOperationsArray.Length;

			if (nActiveOps == 0)
			{
				m_lastWorkDescription = null;
				done = true;
			}
			else
			{
				// Store the current thread ID, to be used when posting the no-op message.
				int threadId = KernelMethods.GetCurrentThreadId();

				foreach (AsyncOp operation in activeOperationsArray)
				{
					operation.GetResult(
						delegate(AsyncResult res)
						{
							// The counter starts at the number of operations. With three
							// operations, the third result brings it to zero, and only that
							// callback ends the loop.
							if (--nActiveOps == 0)
							{
								m_lastWorkDescription = null;
								done = true;

								// Wake up the message loop, by posting a dummy message (WM_USER).
								UserMethods.PostThreadMessage(threadId, 1024, IntPtr.Zero, IntPtr.Zero);
							}
						});
				}
			}

			while (!done)
			{
				MSG msg;
				int getMessageResult = UserMethods.GetMessage(out msg, IntPtr.Zero, 0, 0);
				if (getMessageResult == 0 || getMessageResult == -1)
				{
					// If 0 the WM_QUIT message was fetched, if -1 we don't have any message queue here. 
					// Both situations should be okay, simply terminate the loop for security...
					break;
				}

				// Dispatching messages that arrive during the wait keeps this thread's windows and
				// posted work responsive; the posted wake-up message passes through here too.
				UserMethods.TranslateMessage(ref msg);
				UserMethods.DispatchMessage(ref msg);
			}
		}

		private void asyncOp_ProgressChanged(object source, OpProgressChangedEventArgs e)
		{
			AsyncOp asyncOp = (AsyncOp)source;
			if (m_stdLogger != null)
			{
				// A new top-level message clears the remembered step, so a child message under it
				// is logged again even if it matches the previous one.
				if (m_lastWorkDescription != e.Progress.Message)
				{
					m_lastStepDescription = null;
					m_stdLogger.Info(e.Progress.Message);
				}
				OpProgress childProgress = e.Progress.ChildProgress;
				// Empty child messages are skipped, and a child message that repeats is logged
				// only once.
				if (childProgress != null && childProgress.Message.Length > 0 && childProgress.Message != m_lastStepDescription)
				{
					m_stdLogger.Info("\t" + childProgress.Message);
				}

				m_lastWorkDescription = e.Progress.Message;
				// When there is no child progress, an empty string is remembered.
				m_lastStepDescription = childProgress != null ? childProgress.Message : "";
			}
		}

		public virtual void ShowOperationError(Exception error)
		{
			if (m_stdLogger != null)
			{
				// Only the exception's Message text is logged.
				string message = "The operation failed with the following error: " + error.Message;
				m_stdLogger.Error(message);
			}
		}
		#endregion
	}
}
