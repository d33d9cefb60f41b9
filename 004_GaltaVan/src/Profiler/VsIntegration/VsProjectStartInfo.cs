using Microsoft.VisualStudio.Shell.Interop;

namespace GaltaVan.Profiler.VsIntegration
{
	/// <summary>
	/// Bundles the debugger, project and configuration interfaces captured for one project, plus
	/// flags, so later debug-start steps can use them together.
	/// </summary>
	internal class VsProjectStartInfo
	{
		/// <summary>
		/// All arguments are stored as given; nothing here checks for null, so callers must decide
		/// which interfaces may be absent.
		/// </summary>
		internal VsProjectStartInfo( IVsDebugger4 vsDebugger, IVsProject project, IVsDebuggableProjectCfg debuggableProjectCfg,
		IVsQueryDebuggableProjectCfg queryDebuggableProjectCfg, IVsQueryDebuggableProjectCfg2 queryDebuggableProjectCfg2, bool isDotNetCore, bool canDeploy )
		{
			VsDebugger = vsDebugger;
			Project = project;
			DebuggableProjectCfg = debuggableProjectCfg;
			QueryDebuggableProjectCfg = queryDebuggableProjectCfg;
			QueryDebuggableProjectCfg2 = queryDebuggableProjectCfg2;
			IsDotNetCore = isDotNetCore;
			CanDeploy = canDeploy;
		}

		internal IVsDebuggableProjectCfg DebuggableProjectCfg { get; private set; }

		/// <summary>
		/// Indicates if the project is .NET Core
		/// </summary>
		internal bool IsDotNetCore { get; }

		/// <summary>
		/// Indicates if the project can be deploy (IOW running within context of EW would help with configuration).
		/// </summary>
		internal bool CanDeploy { get; }

		internal IVsProject Project { get; private set; }

		internal IVsQueryDebuggableProjectCfg QueryDebuggableProjectCfg { get; private set; }

		internal IVsQueryDebuggableProjectCfg2 QueryDebuggableProjectCfg2 { get; private set; }

		internal IVsDebugger4 VsDebugger { get; private set; }
	}
}
