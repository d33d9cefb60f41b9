using System;

using GaltaVan.Diagnostics;

namespace GaltaVan.Profiler.VsIntegration
{
    /// <summary>
    /// Handles exceptions of calls into the out-of-process profiler. A failed remote call (for
    /// instance when the profiler has exited) is expected and only logged; anything else is handled
    /// as the caller asks.
    /// </summary>
    internal class RemoteCallExceptionHandler : IExceptionHandler
    {
        private readonly ILogger logger;

        internal RemoteCallExceptionHandler(ILogger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Handles an exception; anything other than a failed remote call is reported as unexpected.
        /// </summary>
        public void HandleException(Exception exception)
        {
            this.HandleException(exception, UnexpectedExceptionAction.ReportUnexpected);
        }

        public void HandleException(Exception exception, UnexpectedExceptionAction action)
        {
            if (ExceptionManager.IsRemotingException(exception))
            {
                this.logger.Warn("Remote call failed.", exception);
            }
            else if (action == UnexpectedExceptionAction.ReportUnexpected)
            {
                ExceptionManager.UnexpectedException(exception);
            }
            else
            {
                this.logger.Error("Exception in remote call.", exception);
            }
        }
    }
}
