/*
 * Exercises shared helpers: which exceptions ExceptionManager counts as fatal or remoting, the
 * result and exception paths of the Invoke and InvokeAsync extensions on ISyncContextEx, the fault
 * handler of Forget, the marshalling of AsyncOp callbacks to the starting thread's dispatcher, and
 * TemporaryFileManager carrying on past an entry it cannot delete. The inline context lets the
 * extensions run with no dispatcher at all. The AsyncOp test instead pumps a real WPF dispatcher
 * frame on the test thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

using GaltaVan.Diagnostics;
using GaltaVan.Profiler;
using GaltaVan.Threading;
using Xunit;

namespace GaltaVan.Tests
{
    /// <summary>
    /// The package's common helpers: exception rules, the context and task extensions, and the
    /// temporary files.
    /// </summary>
    public class CommonTests
    {
        /// <summary>
        /// Runs every call inline (Mono has no working WPF dispatcher).
        /// </summary>
        private sealed class InlineSyncContext : ISyncContextEx
        {
            /// <summary>
            /// Every member runs the action at once on the calling thread, so a thrown exception
            /// reaches the caller directly and any task built around it is complete when the call
            /// returns.
            /// </summary>
            public bool InvokeRequired => false;

            public void BeginInvokeAlways(Action action) => action();

            public void BeginInvokeIfRequired(Action action) => action();

            public void Invoke(Action action) => action();
        }

        [Fact]
        public void FatalAndRemotingExceptionsAreTold()
        {
            Assert.True(ExceptionManager.IsFatalException(new OutOfMemoryException()));
            Assert.True(ExceptionManager.IsFatalException(new StackOverflowException()));
            Assert.True(ExceptionManager.IsFatalException(new AccessViolationException()));
            Assert.False(ExceptionManager.IsFatalException(new InvalidOperationException()));

            Assert.True(ExceptionManager.IsRemotingException(new CommunicationException()));
            Assert.True(ExceptionManager.IsRemotingException(new FaultException("fault")));
            Assert.True(ExceptionManager.IsRemotingException(new TimeoutException()));
            Assert.False(ExceptionManager.IsRemotingException(new ProfilerException("profiler")));
        }

        [Fact]
        public async Task InvokeAndInvokeAsyncReturnValueOrException()
        {
            ISyncContextEx context = new InlineSyncContext();

            Assert.Equal(3, context.Invoke(() => 3));
            // The generic Invoke passes the delegate's exception straight out instead of wrapping
            // it.
            Assert.Throws<InvalidOperationException>(() => context.Invoke<int>(() => throw new InvalidOperationException()));

            Assert.Equal(4, await context.InvokeAsync(() => 4));
            Assert.Equal(5, await context.InvokeAsync(() => Task.FromResult(5)));

            // The inline context runs the delegate before InvokeAsync returns, so the task is
            // already faulted here. Its error sits inside the AggregateException of
            // Task.Exception, hence InnerException and no await.
            Task failedAction = context.InvokeAsync(new Action(() => throw new InvalidOperationException()));
            Assert.IsType<InvalidOperationException>(failedAction.Exception.InnerException);
            // A delegate that returns a faulted task gives a faulted result task rather than a
            // throw at the call.
            Task failedTask = context.InvokeAsync(() => Task.FromException(new TimeoutException()));
            Assert.IsType<TimeoutException>(failedTask.Exception.InnerException);
        }

        [Fact]
        public async Task ForgetReportsFaultToHandler()
        {
            var reported = new TaskCompletionSource<Exception>();
            var failing = new TaskCompletionSource<bool>();
            // The handler completes a TaskCompletionSource, so the test can wait for it even if
            // Forget calls it on another thread.
            failing.Task.Forget(ex => reported.SetResult(ex));
            bool calledOnSuccess = false;
            // An already successful task must never call the handler; the flag checks this.
            Task.FromResult(true).Forget(ex => calledOnSuccess = true);

            failing.SetException(new TimeoutException());

            // Racing against a 5-second delay bounds the wait. A handler that never fires then
            // fails this assertion instead of hanging the run.
            Assert.Same(reported.Task, await Task.WhenAny(reported.Task, Task.Delay(5000)));
            Assert.IsType<TimeoutException>(await reported.Task);
            Assert.False(calledOnSuccess);
        }

        [Fact]
        public void StartedOperationsCallBackOnTheAskingThreadsDispatcher()
        {
            // Both operations block on this gate until the handlers and GetResult callbacks are
            // attached, so no progress or completion can be missed.
            var release = new ManualResetEventSlim();
            AsyncOp<int> counted = AsyncOp.Start(op =>
            {
                release.Wait();
                // A nested progress report; the handler joins parent and child messages into
                // "Counting/step 1".
                op.ReportProgress(new OpProgress("Counting", new OpProgress("step 1")));
                return 42;
            });
            AsyncOp failed = AsyncOp.Start(op =>
            {
                release.Wait();
                throw new TimeoutException();
            });

            // Callbacks marshalled to this thread only run while PushFrame pumps this frame.
            var frame = new DispatcherFrame();
            var calls = new List<string>();
            var threads = new HashSet<int>();
            var errors = new List<Exception>();
            counted.ProgressChanged += (s, e) =>
            {
                threads.Add(Thread.CurrentThread.ManagedThreadId);
                calls.Add(e.Progress.Message + "/" + e.Progress.ChildProgress.Message);
            };
            Action<AsyncResult> finished = res =>
            {
                threads.Add(Thread.CurrentThread.ManagedThreadId);
                calls.Add("finished");
                errors.Add(res.Error);
                // One progress report and two completions are expected, so the callback that
                // brings the count to 3 stops the pump.
                frame.Continue = calls.Count < 3;
            };
            counted.GetResult(finished);
            failed.GetResult(finished);
            Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
            // A watchdog: after 10 seconds it posts a stop to this dispatcher. A missing callback
            // then shows up as failed assertions rather than an endless PushFrame.
            Task.Delay(10000).ContinueWith(t => dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => frame.Continue = false)));
            // Released only after every subscription is in place.
            release.Set();
            Dispatcher.PushFrame(frame);

            // The set holds a single id, the test thread's, so every progress and finish callback
            // ran on the thread that pushed the frame.
            Assert.Equal(new[] { Thread.CurrentThread.ManagedThreadId }, threads);
            Assert.Equal(3, calls.Count);
            Assert.True(calls.IndexOf("Counting/step 1") < calls.LastIndexOf("finished"));
            Assert.Equal(42, counted.Result);
            Assert.Contains(errors, e => e is TimeoutException);
            // The successful operation reports a null Error.
            Assert.Contains(errors, e => e == null);
        }

        [Fact]
        public void TemporaryFilesAreDeletedEvenWhenOneCannotBe()
        {
            // A directory is registered as a temporary file. The finally block deletes it with
            // Directory.Delete, which throws if it is missing, so the test also requires the
            // manager to leave it in place.
            string undeletable = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(undeletable);
            string first = Path.GetTempFileName(), second = Path.GetTempFileName();
            try
            {
                TemporaryFileManager.AddTemporaryFile(first);
                TemporaryFileManager.AddTemporaryFile(undeletable);
                TemporaryFileManager.AddTemporaryFile(second);

                // Deletion must carry on past the failing middle entry, so the file registered
                // after it must be gone too.
                TemporaryFileManager.DeleteTemporaryFiles();

                Assert.False(File.Exists(first));
                Assert.False(File.Exists(second));
            }
            finally
            {
                Directory.Delete(undeletable);
            }
        }
    }
}
