using System.Runtime.Serialization;
using GaltaVan.Profiler.VsIntegration.OutOfProc;

namespace GaltaVan.Profiler.VsIntegration.Serialization
{
    /// <summary>
    /// Start information for a project that Visual Studio itself launches through its debug
    /// targets; the profiler asks the package to start the project.
    /// </summary>
    [DataContract]
    public class VsProjectProfileProcessStartInfo : ProfileProcessStartInfo
    {
        public VsProjectProfileProcessStartInfo(VsProject project, bool isDotNetCore, bool canDeploy)
        {
            this.Project = project;
            this.IsDotNetCore = isDotNetCore;
            this.CanDeploy = canDeploy;
        }

        [DataMember]
        public VsProject Project { get; private set; }

        [DataMember]
        public bool IsDotNetCore { get; private set; }

        [DataMember]
        public bool CanDeploy { get; private set; }
    }
}
