using System;
using System.Collections.Generic;
using System.Threading;

namespace GaltaVan.Profiler.VsIntegration.OutOfProc
{
    /// <summary>
    /// Cancellation tokens for calls from the profiler. A token can't cross the pipe, so the
    /// profiler passes an id, and cancels the call with a separate CancelAsync(id) call.
    /// </summary>
    internal class OutOfProcCancellationHelper
    {
        private readonly Dictionary<Guid, CancellationTokenSource> sources = new Dictionary<Guid, CancellationTokenSource>();

        /// <summary>
        /// Creates the token for the id, replacing any earlier one with the same id.
        /// </summary>
        internal CancellationToken CreateCancellationToken(Guid id)
        {
            var source = new CancellationTokenSource();
            lock (this.sources)
            {
                this.sources[id] = source;
            }

            return source.Token;
        }

        internal void RemoveCancellationToken(Guid id)
        {
            CancellationTokenSource source;
            lock (this.sources)
            {
                if (!this.sources.TryGetValue(id, out source))
                    return;
                this.sources.Remove(id);
            }

            source.Dispose();
        }

        /// <summary>
        /// Cancels the token of the id; an unknown or already removed id is ignored.
        /// </summary>
        internal void CancelAsync(Guid id)
        {
            CancellationTokenSource source;
            lock (this.sources)
            {
                if (!this.sources.TryGetValue(id, out source))
                    return;
            }

            try
            {
                source.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // Removed by the finished call in the meantime.
            }
        }
    }
}
