using System.Runtime.Serialization;

namespace GaltaVan.Profiler.VsIntegration.OutOfProc
{
    /// <summary>
    /// Names a project of the open solution, and optionally one of its items, for the profiler.
    /// </summary>
    [DataContract]
    public class VsProject
    {
        /// <param name="uniqueName">The project's unique name in the solution.</param>
        /// <param name="itemName">The name of the selected project item, or null.</param>
        public VsProject(string uniqueName, string itemName)
        {
            this.ProjectName = uniqueName;
            this.ProjectItemName = itemName;
        }

        [DataMember]
        public string ProjectName { get; private set; }

        [DataMember]
        public string ProjectItemName { get; private set; }
    }
}
