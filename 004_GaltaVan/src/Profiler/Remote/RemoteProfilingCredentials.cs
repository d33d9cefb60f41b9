namespace GaltaVan.Profiler.Remote
{
    /// <summary>
    /// Credentials for a remote profiling connection, of the kind CredentialsType names.
    /// </summary>
    public class RemoteProfilingCredentials
    {
        public RemoteProfilingCredentials( RemoteCredentialsType credentialsType, string userName, string secret )
        {
            this.CredentialsType = credentialsType;
            this.UserName = userName;
            this.Secret = secret;
        }

        public RemoteCredentialsType CredentialsType { get; }

        /// <summary>
        /// The user name for UserName and Windows credentials; null otherwise.
        /// </summary>
        public string UserName { get; }

        /// <summary>
        /// The password or access key.
        /// </summary>
        public string Secret { get; }
    }
}
