using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using EnvDTE;
using Microsoft.VisualStudio.Shell.Interop;

namespace GaltaVan.Profiler.VsIntegration
{
    /// <summary>
    /// Project services that depend on the IDE version; created from the versioned services
    /// library.
    /// </summary>
    public interface IVsProjectHelper
    {
        /// <summary>
        /// Tells whether the project's launch settings (launch profiles) can be used to start it.
        /// </summary>
        Task<bool> CanGetProjectLaunchSettingsAsync(Project dteProject);

        /// <summary>
        /// Gets the launch targets of the project's active launch profile, with the profiler's
        /// environment added. Null means the project has no launch settings, and the caller falls
        /// back to its own start.
        /// </summary>
        Task<IReadOnlyList<ProjectLaunchSettings>?> TryGetProjectLaunchSettingsAsync(Project dteProject,
            IDictionary<string, string> profilerEnvironment,
            bool isDebugging);

        /// <summary>
        /// Tells whether the project has the given capabilities (a capability expression such as
        /// "DotNetCore | DotNetCoreWeb").
        /// </summary>
        bool IsCapabilityMatch(IVsHierarchy vsProject, string capabilities);
    }
}
