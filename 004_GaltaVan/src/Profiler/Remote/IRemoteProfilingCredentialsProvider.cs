/*
 * Supplies remote profiling credentials, taking the credentials that just failed together with
 * their RemoteConnectionErrorType.
 */
using GaltaVan.Profiler.Remote.Client;

namespace GaltaVan.Profiler.Remote
{
    public interface IRemoteProfilingCredentialsProvider
    {
        RemoteProfilingCredentials GetCredentials( RemoteProfilingCredentials failedCredentials, RemoteConnectionErrorType failedCredentialsError );

        bool HasCredentials
        {
            get;
        }
    }
}
