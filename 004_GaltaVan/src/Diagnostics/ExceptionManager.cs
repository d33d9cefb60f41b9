using System;
using System.Threading;

namespace GaltaVan.Diagnostics
{
    /// <summary>
    /// How an exception that is not a failed remote call is handled.
    /// </summary>
    public enum UnexpectedExceptionAction
    {
        Log,
        ReportUnexpected
    }

    public interface IExceptionHandler
    {
        void HandleException( Exception exception );

        void HandleException( Exception exception, UnexpectedExceptionAction action );
    }

    public static class ExceptionManager
    {
        private static readonly ILogger DbgLogger = LoggerManager.GetLogger( "GaltaVan.Diagnostics.ExceptionManager" );

        /// <summary>
        /// Tells the exceptions that leave the process in a state that must not be swallowed.
        /// </summary>
        public static bool IsFatalException( Exception exception )
        {
            return exception is OutOfMemoryException
                || exception is StackOverflowException
                || exception is ThreadAbortException
                || exception is AccessViolationException;
        }

        /// <summary>
        /// Tells a failed remote call (communication error, fault or timeout) from other errors.
        /// </summary>
        public static bool IsRemotingException( Exception exception )
        {
            // FaultException derives from CommunicationException.
            return exception is System.ServiceModel.CommunicationException
                || exception is TimeoutException;
        }

        /// <summary>
        /// Logs an exception that reached a place where no exception was expected.
        /// </summary>
        public static void UnexpectedException( Exception exception )
        {
            DbgLogger.Error( "Unexpected exception.", exception );
        }
    }

    public static class ArgumentChecker
    {
        public static void NotNull( object value, string name )
        {
            if( value == null )
                throw new ArgumentNullException( name );
        }
    }
}
