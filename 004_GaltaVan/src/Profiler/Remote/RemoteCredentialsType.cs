/*
 * Lists the kinds of credentials a remote connection can carry; None is the zero default.
 */
using GaltaVan.Profiler.Remote.Client;

namespace GaltaVan.Profiler.Remote
{
    public enum RemoteCredentialsType
    {
        None,
        Windows,
        UserName,
        AccessKey
    }
}
