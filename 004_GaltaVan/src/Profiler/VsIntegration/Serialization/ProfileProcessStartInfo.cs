using System.Runtime.Serialization;

namespace GaltaVan.Profiler.VsIntegration.Serialization
{
    /// <summary>
    /// Describes how the profiler starts the program of a project. It is sent to the profiler
    /// process, so the derived kinds are listed as known types.
    /// </summary>
    [DataContract]
    [KnownType(typeof(VsProjectProfileProcessStartInfo))]
    [KnownType(typeof(AzureComputeEmulatorStartInfo))]
    public class ProfileProcessStartInfo
    {
        public ProfileProcessStartInfo()
        {
        }

        /// <summary>
        /// The path or URL goes to ProgramPath, e.g. the program to run, the start URL of a
        /// browser application or the AppX folder of a Windows Store app.
        /// </summary>
        public ProfileProcessStartInfo(ProfilingType profilingType, string programPathOrUrl)
        {
            this.ProfilingType = profilingType;
            this.ProgramPath = programPathOrUrl;
        }

        [DataMember]
        public AllowedProcess AllowedProcesses { get; set; }

        [DataMember]
        public ProfilingType ProfilingType { get; set; }

        [DataMember]
        public WebDevVersion WebDevVersion { get; set; }

        [DataMember]
        public SilverlightStartType SilverlightStartType { get; set; }

        [DataMember]
        public string ProgramPath { get; set; }

        [DataMember]
        public string ProgramArguments { get; set; }

        [DataMember]
        public string WorkingDirectory { get; set; }

        [DataMember]
        public string VirtualPath { get; set; }

        [DataMember]
        public string RequestUrl { get; set; }

        [DataMember]
        public int WebPort { get; set; }

        [DataMember]
        public bool RunAs64Bit { get; set; }

        [DataMember]
        public ProfilerConnectAction ConnectAction { get; set; }

        [DataMember]
        public ConnectStartInfo ConnectStartInfo { get; set; }

        [DataMember]
        public string IISExpressConfig { get; set; }

        [DataMember]
        public string IISExpressAppPool { get; set; }

        [DataMember]
        public string Site { get; set; }
    }
}
