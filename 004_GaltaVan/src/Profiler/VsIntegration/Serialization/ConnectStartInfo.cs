using System.Runtime.Serialization;

namespace GaltaVan.Profiler.VsIntegration.Serialization
{
    /// <summary>
    /// A program to start once a profiled web process runs (ProfilerConnectAction.StartProgram).
    /// </summary>
    [DataContract]
    public class ConnectStartInfo
    {
        [DataMember]
        public string FileName { get; set; }

        [DataMember]
        public string Arguments { get; set; }

        [DataMember]
        public string WorkingDirectory { get; set; }
    }
}
