/*
 * Builds a BindingInfo from a server name, an optional port and optional credentials.
 */
namespace GaltaVan.Profiler.Remote
{
    public interface IBindingInfoFactory
    {
        BindingInfo CreateBindingInfo( string serverName, int? serverPort, RemoteProfilingCredentials credentials = null );
    }
}
