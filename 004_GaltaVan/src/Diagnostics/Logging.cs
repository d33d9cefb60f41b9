using System;

namespace GaltaVan.Diagnostics
{
    /// <summary>
    /// A named logger. The name decides which logging rules route its messages.
    /// </summary>
    public interface ILogger
    {
        void Debug( string message );

        void Info( string message );

        void Warn( string message );

        void Warn( string message, Exception exception );

        void Error( string message );

        void Error( string message, Exception exception );
    }

    /// <summary>
    /// Hands out loggers over NLog.
    /// </summary>
    public static class LoggerManager
    {
        /// <summary>
        /// Returns the logger of exactly the given name, so rules such as "GaltaVan*" and
        /// "-GaltaVan*" match it as written.
        /// </summary>
        public static ILogger GetLogger( string name )
        {
            return new NLogLogger( NLog.LogManager.GetLogger( name ) );
        }

        /// <summary>
        /// Returns the logger named after the type's full name.
        /// </summary>
        public static ILogger GetLogger( Type type )
        {
            return GetLogger( type.FullName );
        }

        /// <summary>
        /// Registers the ${fullexception} layout renderer that the logging configuration uses.
        /// It renders the exception, with its stack, on a new line; without an exception it
        /// renders nothing.
        /// </summary>
        public static void Init()
        {
            NLog.LayoutRenderers.LayoutRenderer.Register( "fullexception", logEvent =>
                logEvent.Exception != null ? Environment.NewLine + logEvent.Exception.ToString() : "" );
        }

        private sealed class NLogLogger : ILogger
        {
            private readonly NLog.Logger logger;

            internal NLogLogger( NLog.Logger logger )
            {
                this.logger = logger;
            }

            public void Debug( string message )
            {
                this.logger.Debug( message );
            }

            public void Info( string message )
            {
                this.logger.Info( message );
            }

            public void Warn( string message )
            {
                this.logger.Warn( message );
            }

            public void Warn( string message, Exception exception )
            {
                this.logger.Warn( exception, message );
            }

            public void Error( string message )
            {
                this.logger.Error( message );
            }

            public void Error( string message, Exception exception )
            {
                this.logger.Error( exception, message );
            }
        }
    }

    public static class Logger
    {
        /// <summary>
        /// Logs "&lt;name&gt; begin" now and "&lt;name&gt; end" when the returned scope is disposed,
        /// both at Debug level.
        /// </summary>
        public static IDisposable LogScope( this ILogger logger, string name )
        {
            return new Scope( logger, name );
        }

        private sealed class Scope : IDisposable
        {
            private readonly ILogger logger;
            private readonly string name;

            internal Scope( ILogger logger, string name )
            {
                this.logger = logger;
                this.name = name;
                logger.Debug( name + " begin" );
            }

            public void Dispose()
            {
                this.logger.Debug( this.name + " end" );
            }
        }
    }
}
