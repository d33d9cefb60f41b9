using System.Runtime.Serialization;

namespace GaltaVan.Profiler.VsIntegration.OutOfProc
{
    /// <summary>
    /// A process started or attached to by the IDE for the profiler.
    /// </summary>
    [DataContract]
    public class StartedProcessInfo
    {
        [DataMember]
        public DbgLaunchAction LaunchAction { get; set; }

        [DataMember]
        public Serialization.ProcessInfo ProcessInfo { get; set; }

        /// <summary>
        /// Files created for the start (such as a generated host) that can be deleted once the
        /// process has ended.
        /// </summary>
        [DataMember]
        public string[] TemporaryFiles { get; set; }
    }
}
