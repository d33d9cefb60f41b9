using System.Runtime.Serialization;

namespace GaltaVan.Profiler.VsIntegration.Serialization
{
    /// <summary>
    /// Start information for an Azure cloud service project run in the compute emulator.
    /// </summary>
    [DataContract]
    public class AzureComputeEmulatorStartInfo : ProfileProcessStartInfo
    {
        public AzureComputeEmulatorStartInfo(string solutionFullName, string projectFolder, string projectName, string outputPath)
        {
            this.SolutionFullName = solutionFullName;
            this.ProjectFolder = projectFolder;
            this.ProjectName = projectName;
            this.OutputPath = outputPath;
        }

        [DataMember]
        public string SolutionFullName { get; private set; }

        [DataMember]
        public string ProjectFolder { get; private set; }

        /// <summary>
        /// The project's path through solution folders, e.g. "Cloud\Web".
        /// </summary>
        [DataMember]
        public string ProjectName { get; private set; }

        [DataMember]
        public string OutputPath { get; private set; }

        [DataMember]
        public bool UseIisExpress { get; set; }

        [DataMember]
        public bool UseFullEmulator { get; set; }

        /// <summary>
        /// The service configuration (profile) name.
        /// </summary>
        [DataMember]
        public string ServiceConfiguration { get; set; }

        [DataMember]
        public string Platform { get; set; }

        [DataMember]
        public string Configuration { get; set; }

        [DataMember]
        public bool StartStorageEmulator { get; set; }
    }
}
