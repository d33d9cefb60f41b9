using System;

namespace GaltaVan.Profiler
{
    /// <summary>
    /// A profiler error whose message can be shown to the user as it is.
    /// </summary>
    public class ProfilerException : Exception
    {
        public ProfilerException( string message )
            : base( message )
        {
        }

        public ProfilerException( string message, Exception innerException )
            : base( message, innerException )
        {
        }
    }
}
