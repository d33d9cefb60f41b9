using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

using EnvDTE;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ProjectSystem.Debug;
using Microsoft.VisualStudio.ProjectSystem.VS.Debug;

using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

using OrderAttribute = Microsoft.VisualStudio.ProjectSystem.OrderAttribute;

#pragma warning disable VSTHRD010 // Invoke single-threaded types on Main thread
namespace GaltaVan.Profiler.VsIntegration
{
	/// <summary>
	/// Provides project capability checks and project launch settings for Visual Studio projects.
	/// </summary>
	public class VsProjectHelper : IVsProjectHelper
	{
		public bool CanGetProjectLaunchSettings
		{
			get
			{
				return true;
			}
		}

		/// <summary>
		/// Only CPS projects, which expose an unconfigured project, have launch settings.
		/// </summary>
		public Task<bool> CanGetProjectLaunchSettingsAsync(Project dteProject)
		{
			return Task.FromResult(this.CanGetProjectLaunchSettings && GetUnconfiguredProject(dteProject) != null);
		}

		/// <summary>
		/// Gets a value indicating whether the current project supports the given capabilities
		/// according to Microsoft.VisualStudio.Shell.PackageUtilities.IsCapabilityMatch.
		/// </summary>
		/// <param name="vsProject">The current project to check.</param>
		/// <param name="capabilities">The required capabilities according to Microsoft.VisualStudio.Shell.PackageUtilities.IsCapabilityMatch.</param>
		/// <returns><c>true</c> if the project supports the given capabilities, otherwise <c>false</c>.</returns>
		public bool IsCapabilityMatch(IVsHierarchy vsProject, string capabilities)
		{
			try
			{
				// Any failure of the capability check, including a bad hierarchy or expression, is
				// reported as no match instead of escaping.
				return PackageUtilities.IsCapabilityMatch(vsProject, capabilities);
			}
			catch(Exception)
			{
				return false;
			}
		}

		// Based on new project system launching mechanism (http://source.dot.net/#Microsoft.VisualStudio.ProjectSystem.CSharp/Debug/CSharpDebugger.cs,)
		public async Task<IReadOnlyList<ProjectLaunchSettings>?> TryGetProjectLaunchSettingsAsync(Project dteProject,
			IDictionary<string,string> profilerEnvironment,
			bool isDebugging)
		{
			try
			{
				List<ProjectLaunchSettings> projectLaunchSettings = new List<ProjectLaunchSettings>();

				// Only projects that expose a browse object context have an unconfigured project;
				// others have no launch settings, and null tells the caller to fall back.
				Microsoft.VisualStudio.ProjectSystem.UnconfiguredProject unconfiguredProject = GetUnconfiguredProject(dteProject);
				if(unconfiguredProject == null)
				{
					return null;
				}

				Microsoft.VisualStudio.ProjectSystem.ConfiguredProject project = await unconfiguredProject.GetSuggestedConfiguredProjectAsync();
				if(project == null)
				{
					throw new ProjectLaunchException("Failed to retrieve project configuration for '" + dteProject.Name + "'.");
				}

				// Sort launch targets providers by their order. 
				var launchTargetsProviders = project.Services.ExportProvider.GetExportedValues<IDebugProfileLaunchTargetsProvider>().ToArray();
				// Descending by OrderPrecedence, so precedence 10 is tried before 0; a provider
				// without an Order attribute counts as int.MaxValue and is tried first.
				Array.Sort(launchTargetsProviders,
					(p1, p2) => -(p1.GetType().GetCustomAttribute<OrderAttribute>()?.OrderPrecedence ?? int.MaxValue).CompareTo(
						p2.GetType().GetCustomAttribute<OrderAttribute>()?.OrderPrecedence ?? int.MaxValue));

				ILaunchSettingsProvider launchSettingsProvider = project.Services.ExportProvider.GetExportedValue<ILaunchSettingsProvider>();
				// Waits up to 5000 ms for the first launch settings snapshot; if none arrives, the
				// result is null and the missing-profile error below is raised.
				ILaunchSettings? currentLaunchSettings = await launchSettingsProvider.WaitForFirstSnapshot(5000);
				var activeProfile = currentLaunchSettings?.ActiveProfile;
				if(activeProfile == null)
				{
					throw new ProjectLaunchException("Failed to retrieve active profile for project '" + dteProject.Name + "'.");
				}

				bool foundProvider = false;
				// Only the first provider that supports the active profile is used; the loop
				// breaks after it whether or not it produced any settings.
				foreach(var provider in launchTargetsProviders)
				{
					// We have to check if supports before calling OnBeforeLaunchAsync - 
					// if it does not, we are looking for another provider.
					if(provider.SupportsProfile(activeProfile))
					{
						// But we are modifying changing profile value to pass outselves, and to check this new value as well.
						LaunchProfile newProfile = new LaunchProfile(activeProfile);
						// The copied profile can carry no environment dictionary, so start from an
						// empty one before merging.
						if(newProfile.EnvironmentVariables == null)
							newProfile.EnvironmentVariables = System.Collections.Immutable.ImmutableDictionary.Create<string, string>();

						// SetItems overwrites keys already present, so profiler variables win over
						// the same names in the profile.
						newProfile.EnvironmentVariables = newProfile.EnvironmentVariables.SetItems(profilerEnvironment);
							
						// The provider is asked again because the copy with the extra variables
						// must also be accepted, not only the original profile.
						if(provider.SupportsProfile(newProfile))
						{
							// We need some mechanism to let launcher know whether the debugger build is needed,
							// let's use DebugLaunchOptions.NoDebug for this.

							DebugLaunchOptions options = 0;
							// When not debugging, NoDebug plus NoJustMyCode tell the launcher that
							// no debugger build is needed.
							if(!isDebugging)
								options |= DebugLaunchOptions.NoDebug | DebugLaunchOptions.NoJustMyCode;

							// Before-launch, query and after-launch run in that order on the same
							// options and modified profile, which matches a real launch.
							await provider.OnBeforeLaunchAsync(options, newProfile);

							IReadOnlyList<IDebugLaunchSettings> launchSettings;

							if(provider is IDebugProfileLaunchTargetsProvider2 provider2)
							{
								// We need to pass the options and the new profiler (with the extra env variables) to our provider. 
								launchSettings = await provider2.QueryDebugTargetsForDebugLaunchAsync(options, newProfile);
							}
							else
							{
								// Visual studio will only supports options and environment variables from the active profile, 
								// and not the modified profile with the extra env vars we want to force. 
								launchSettings = await provider.QueryDebugTargetsAsync(options, newProfile);
							}

							await provider.OnAfterLaunchAsync(options, newProfile);

							foreach(IDebugLaunchSettings settings in launchSettings)
							{
								// Each returned target becomes its own entry; an empty list from
								// the provider yields an empty result without an error.
								projectLaunchSettings.Add(ToProjectLaunchSettings(settings));
							}
						}
						else
							throw new ProjectLaunchException("Failed to update launch profile.");

						foundProvider = true;
						break;
					}
				}

				if(!foundProvider)
				{
					throw new ProjectLaunchException("Failed to find a launch provider for project '" + dteProject.Name + "'.");
				}

				return projectLaunchSettings;
			}
			catch(Exception e)
			{
				// Out-of-memory, thread abort and our own launch errors pass through unchanged;
				// anything else is wrapped with the project name and kept as the inner exception.
				if(e is OutOfMemoryException || e is System.Threading.ThreadAbortException || e is ProjectLaunchException)
					throw;

				throw new ProjectLaunchException(
					"Failed to launch project '" + dteProject.Name + "'.", e);
			}
		}

		/// <summary>
		/// Copies every IDebugLaunchSettings member into the runner's own settings type, field by
		/// field. The CPS launch operation and options hold the debugger's DLO_ and launch flag
		/// values, as the runner's settings do, so they convert by casts.
		/// </summary>
		internal static ProjectLaunchSettings ToProjectLaunchSettings(IDebugLaunchSettings settings)
		{
			ProjectLaunchSettings projectLaunchSettings = new ProjectLaunchSettings();

			projectLaunchSettings.AdditionalDebugEngines = settings.AdditionalDebugEngines;
			projectLaunchSettings.AppPackageLaunchInfo = settings.AppPackageLaunchInfo;
			projectLaunchSettings.Arguments = settings.Arguments;
			projectLaunchSettings.CurrentDirectory = settings.CurrentDirectory;
			projectLaunchSettings.Environment = settings.Environment;
			projectLaunchSettings.Executable = settings.Executable;
			projectLaunchSettings.LaunchDebugEngineGuid = settings.LaunchDebugEngineGuid;
			projectLaunchSettings.LaunchOperation = (ProjectLaunchOperation)settings.LaunchOperation;
			projectLaunchSettings.LaunchOptions = (uint)settings.LaunchOptions;
			projectLaunchSettings.Options = settings.Options;
			projectLaunchSettings.PortName = settings.PortName;
			projectLaunchSettings.PortSupplierGuid = settings.PortSupplierGuid;
			projectLaunchSettings.ProcessId = settings.ProcessId;
			projectLaunchSettings.ProcessLanguageGuid = settings.ProcessLanguageGuid;
			projectLaunchSettings.Project = settings.Project;
			projectLaunchSettings.RemoteMachine = settings.RemoteMachine;
			projectLaunchSettings.SendToOutputWindow = settings.SendToOutputWindow;
			projectLaunchSettings.StandardErrorHandle = settings.StandardErrorHandle;
			projectLaunchSettings.StandardInputHandle = settings.StandardInputHandle;
			projectLaunchSettings.StandardOutputHandle = settings.StandardOutputHandle;
			projectLaunchSettings.Unknown = settings.Unknown;

			return projectLaunchSettings;
		}

		private Microsoft.VisualStudio.ProjectSystem.UnconfiguredProject? GetUnconfiguredProject(IVsHierarchy project)
		{
			// First tries the hierarchy itself as a browse object context, then the automation
			// object of its root item.
			Microsoft.VisualStudio.ProjectSystem.Properties.IVsBrowseObjectContext? browseObjectContext = project as Microsoft.VisualStudio.ProjectSystem.Properties.IVsBrowseObjectContext;

			if(browseObjectContext == null && project != null)
			{
				// A failed HRESULT or a non-DTE extensibility object leaves the context null, so
				// the method returns null.
				if(ErrorHandler.Succeeded(project.GetProperty(
					(uint)VSConstants.VSITEMID.Root,
					(int)__VSHPROPID.VSHPROPID_ExtObject, out object extensibleObject)))
				{
					if(extensibleObject is Project dteProject)
						browseObjectContext = dteProject.Object as Microsoft.VisualStudio.ProjectSystem.Properties.IVsBrowseObjectContext;
				}
			}

			if(browseObjectContext == null)
				return null;

			return browseObjectContext.UnconfiguredProject;
		}

		private Microsoft.VisualStudio.ProjectSystem.UnconfiguredProject? GetUnconfiguredProject(Project project)
		{
			// Falls back to the automation Object of the DTE project when the project itself is
			// not a browse object context; null input gives null.
			Microsoft.VisualStudio.ProjectSystem.Properties.IVsBrowseObjectContext? browseObjectContext = project as Microsoft.VisualStudio.ProjectSystem.Properties.IVsBrowseObjectContext;
			if(browseObjectContext == null && project != null)
				browseObjectContext = project.Object as Microsoft.VisualStudio.ProjectSystem.Properties.IVsBrowseObjectContext;

			if(browseObjectContext == null)
				return null;

			return browseObjectContext.UnconfiguredProject;
		}

		/// <summary>
		/// A settable copy of a launch profile, so environment variables can be replaced without
		/// modifying the active profile.
		/// </summary>
		public class LaunchProfile : ILaunchProfile
		{
			public LaunchProfile(ILaunchProfile other)
			{
				this.Name = other.Name;
				this.CommandName = other.CommandName;
				this.ExecutablePath = other.ExecutablePath;
				this.CommandLineArgs = other.CommandLineArgs;
				this.WorkingDirectory = other.WorkingDirectory;
				this.LaunchBrowser = other.LaunchBrowser;
				this.LaunchUrl = other.LaunchUrl;
				// Both dictionaries are immutable, so sharing the references with the source
				// profile is enough; a later SetItems builds a new dictionary instead of altering
				// the original.
				this.EnvironmentVariables = other.EnvironmentVariables;
				this.OtherSettings = other.OtherSettings;
			}

			public string Name
			{
				get;
				set;
			}

			public string CommandName
			{
				get;
				set;
			}

			public  string ExecutablePath
			{
				get;
				set;
			}

			public string CommandLineArgs
			{
				get;
				set;
			}

			public string WorkingDirectory
			{
				get;
				set;
			}

			public bool LaunchBrowser
			{
				get;
				set;
			}

			public string LaunchUrl
			{
				get;
				set;
			}

			public System.Collections.Immutable.ImmutableDictionary<string, string> EnvironmentVariables
			{
				get;
				set;
			}

			public System.Collections.Immutable.ImmutableDictionary<string, object> OtherSettings
			{
				get;
				set;
			}
		}

	}
}
#pragma warning restore VSTHRD010 // Invoke single-threaded types on Main thread
