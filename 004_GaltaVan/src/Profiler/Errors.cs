/*
 * Declares, in the nested GaltaVan.Profiler.Remote.Client namespace, the error kinds and
 * connection states of a remote profiling connection; None and NotConnected are each enum's zero
 * default.
 */
namespace GaltaVan.Profiler
{
    namespace Remote.Client
    {
        public enum RemoteConnectionErrorType
        {
            None,
            Socket,
            AgentNotFound,
            InvalidCredentials,
            AccessDenied,
            InvalidHost,
            Other
        }

        public enum RemoteConnectionState
        {
            NotConnected,
            Connecting,
            Connected,
            ConnectionLost,
            Failed,
            Aborted
        }
    }
}
