using System;
using System.IO;
using System.ServiceModel;
using System.Threading.Tasks;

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
            Assert.Throws<InvalidOperationException>(() => context.Invoke<int>(() => throw new InvalidOperationException()));

            Assert.Equal(4, await context.InvokeAsync(() => 4));
            Assert.Equal(5, await context.InvokeAsync(() => Task.FromResult(5)));

            Task failedAction = context.InvokeAsync(new Action(() => throw new InvalidOperationException()));
            Assert.IsType<InvalidOperationException>(failedAction.Exception.InnerException);
            Task failedTask = context.InvokeAsync(() => Task.FromException(new TimeoutException()));
            Assert.IsType<TimeoutException>(failedTask.Exception.InnerException);
        }

        [Fact]
        public async Task ForgetReportsFaultToHandler()
        {
            var reported = new TaskCompletionSource<Exception>();
            var failing = new TaskCompletionSource<bool>();
            failing.Task.Forget(ex => reported.SetResult(ex));
            bool calledOnSuccess = false;
            Task.FromResult(true).Forget(ex => calledOnSuccess = true);

            failing.SetException(new TimeoutException());

            Assert.Same(reported.Task, await Task.WhenAny(reported.Task, Task.Delay(5000)));
            Assert.IsType<TimeoutException>(await reported.Task);
            Assert.False(calledOnSuccess);
        }

        [Fact]
        public void TemporaryFilesAreDeletedEvenWhenOneCannotBe()
        {
            string undeletable = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(undeletable);
            string first = Path.GetTempFileName(), second = Path.GetTempFileName();
            try
            {
                TemporaryFileManager.AddTemporaryFile(first);
                TemporaryFileManager.AddTemporaryFile(undeletable);
                TemporaryFileManager.AddTemporaryFile(second);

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
