/*
 * Builds OutOfProcVsService over the single shared package instance and drives it with a sync
 * context that either runs each action inline or throws OperationCanceledException from Invoke.
 * The tests check that results, profiler exceptions and cancellations come back as typed WCF
 * faults. They also check that the cancellation helper cancels only the token registered under the
 * given Guid.
 */
using System;
using System.ServiceModel;
using System.Threading.Tasks;

using GaltaVan.Profiler.VsIntegration;
using GaltaVan.Profiler.VsIntegration.OutOfProc;
using GaltaVan.Threading;
using Xunit;

namespace GaltaVan.Tests
{
    /// <summary>
    /// The IDE's side of the out-of-process connection, without the profiler process: the
    /// cancellation helper and OutOfProcVsService over a plain package instance.
    /// </summary>
    public class OutOfProcTests
    {
        /// <summary>
        /// Runs every call inline (Mono has no working WPF dispatcher).
        /// </summary>
        private class InlineSyncContext : ISyncContextEx
        {
            public bool InvokeRequired => false;

            public virtual void BeginInvokeAlways(Action action) => action();

            public virtual void BeginInvokeIfRequired(Action action) => action();

            public virtual void Invoke(Action action) => action();
        }

        /// <summary>
        /// A context whose calls are cancelled.
        /// </summary>
        private sealed class CancellingSyncContext : InlineSyncContext
        {
            /// <summary>
            /// Only Invoke throws; both BeginInvoke variants still run their action inline.
            /// </summary>
            public override void Invoke(Action action) => throw new OperationCanceledException();
        }

        /// <summary>
        /// The package allows one instance per process.
        /// </summary>
        private static MemProfilerVsPackage Package => MemProfilerVsPackage.Instance ?? new MemProfilerVsPackage();

        private static OutOfProcVsService CreateService(ISyncContextEx syncContext)
        {
            // The same context is passed for both sync-context parameters, so every call in a test
            // runs inline or is cancelled in the same way.
            return new OutOfProcVsService(Package, null, syncContext, syncContext);
        }

        [Fact]
        public void CancellationHelperCancelsByIdAndIgnoresUnknownAndRemovedIds()
        {
            var helper = new OutOfProcCancellationHelper();
            Guid first = Guid.NewGuid(), second = Guid.NewGuid(), removed = Guid.NewGuid();
            var firstToken = helper.CreateCancellationToken(first);
            var secondToken = helper.CreateCancellationToken(second);
            var removedToken = helper.CreateCancellationToken(removed);
            // The token is created and then removed, so cancelling its id later must leave it
            // untouched.
            helper.RemoveCancellationToken(removed);

            // This Guid was never registered; cancelling it must neither throw nor affect the
            // other tokens.
            helper.CancelAsync(Guid.NewGuid());
            helper.CancelAsync(removed);
            helper.CancelAsync(first);

            Assert.True(firstToken.IsCancellationRequested);
            Assert.False(secondToken.IsCancellationRequested);
            Assert.False(removedToken.IsCancellationRequested);
        }

        [Fact]
        public async Task ExtractProcessStartInfoOfNoProjectIsEmpty()
        {
            // With no project, the result is still a non-null object, only with no program path.
            var startInfo = await CreateService(new InlineSyncContext()).ExtractProcessStartInfoAsync(null);

            Assert.NotNull(startInfo);
            Assert.Null(startInfo.ProgramPath);
        }

        [Fact]
        public async Task ProfilerExceptionComesBackAsOutOfProcFault()
        {
            // With no IDE (no DTE) the package can't read the debugger state.
            var fault = await Assert.ThrowsAsync<FaultException<OutOfProcFault>>(
                () => CreateService(new InlineSyncContext()).BeginCollectSnapshotAsync(1, false));

            // The message is compared exactly, so rewording it in the package breaks this test.
            Assert.Equal("Failed to retrieve information about debugged processes.", fault.Detail.Message);
        }

        [Fact]
        public void CancellationComesBackAsOperationCancelledFault()
        {
            // Invoke throws OperationCanceledException here, and the service must turn that into
            // an OperationCancelledFault.
            var service = CreateService(new CancellingSyncContext());

            Assert.Throws<FaultException<OperationCancelledFault>>(() => service.GetIsSolutionLoaded());
        }
    }
}
