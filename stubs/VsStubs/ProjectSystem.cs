// Stand-in for the Visual Studio project system (CPS and dotnet/project-system:
// Microsoft.VisualStudio.ProjectSystem and its .Properties, .Debug and .VS.Debug namespaces), which
// no package registry serves. It has only the members 003's VsProjectHelper calls, and works over a
// project folder: VsStubs.ProjectSystem.FolderBrowseObjectContext gives the folder's unconfigured
// project. Launch settings are read from Properties/launchSettings.json, whose first profile is
// active, and one launch-targets provider turns a profile with "commandName": "Executable" into one
// launch setting. Both are found through the configured project's export provider. On a machine
// with Visual Studio the real assemblies take its place.
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

using Microsoft.VisualStudio.ProjectSystem.Debug;
using Microsoft.VisualStudio.ProjectSystem.VS.Debug;
using Microsoft.VisualStudio.Shell.Interop;

namespace Microsoft.VisualStudio.ProjectSystem
{
    /// <summary>
    /// A project before a configuration is chosen.
    /// </summary>
    public abstract class UnconfiguredProject
    {
        /// <summary>
        /// Gets the project in the configuration that is suggested for it.
        /// </summary>
        public abstract Task<ConfiguredProject> GetSuggestedConfiguredProjectAsync();
    }

    /// <summary>
    /// A project in one configuration.
    /// </summary>
    public abstract class ConfiguredProject
    {
        /// <summary>
        /// The services of the configured project.
        /// </summary>
        public abstract ConfiguredProjectServices Services { get; }
    }

    /// <summary>
    /// The services of a configured project.
    /// </summary>
    public class ConfiguredProjectServices
    {
        public ConfiguredProjectServices(ExportProvider exportProvider)
        {
            this.ExportProvider = exportProvider;
        }

        /// <summary>
        /// Provides the project's MEF exports, such as its launch providers.
        /// </summary>
        public ExportProvider ExportProvider { get; }
    }

    /// <summary>
    /// The order of an export among the exports of the same contract; higher precedence comes first.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class OrderAttribute : Attribute
    {
        public OrderAttribute(int orderPrecedence)
        {
            this.OrderPrecedence = orderPrecedence;
        }

        /// <summary>
        /// The precedence; higher values come first.
        /// </summary>
        public int OrderPrecedence { get; }
    }
}

namespace Microsoft.VisualStudio.ProjectSystem.Properties
{
    /// <summary>
    /// The context of a project's browse object, which gives its unconfigured project.
    /// </summary>
    public interface IVsBrowseObjectContext
    {
        /// <summary>
        /// The unconfigured project.
        /// </summary>
        UnconfiguredProject UnconfiguredProject { get; }
    }
}

namespace Microsoft.VisualStudio.ProjectSystem.Debug
{
    /// <summary>
    /// A launch profile from a project's launch settings.
    /// </summary>
    public interface ILaunchProfile
    {
        string Name { get; }

        string CommandName { get; }

        string ExecutablePath { get; }

        string CommandLineArgs { get; }

        string WorkingDirectory { get; }

        bool LaunchBrowser { get; }

        string LaunchUrl { get; }

        ImmutableDictionary<string, string> EnvironmentVariables { get; }

        ImmutableDictionary<string, object> OtherSettings { get; }
    }

    /// <summary>
    /// A snapshot of a project's launch settings.
    /// </summary>
    public interface ILaunchSettings
    {
        /// <summary>
        /// The active profile, or null when there is none.
        /// </summary>
        ILaunchProfile ActiveProfile { get; }
    }

    /// <summary>
    /// Provides a project's launch settings.
    /// </summary>
    public interface ILaunchSettingsProvider
    {
        /// <summary>
        /// Waits up to timeout milliseconds for the first snapshot of the launch settings; the
        /// result is null when none is ready in time.
        /// </summary>
        Task<ILaunchSettings> WaitForFirstSnapshot(int timeout);
    }

    /// <summary>
    /// Options of a debug launch.
    /// </summary>
    [Flags]
    public enum DebugLaunchOptions
    {
        /// <summary>
        /// Start without debugging.
        /// </summary>
        NoDebug = 0x4,

        /// <summary>
        /// Debug all code, not only the user's.
        /// </summary>
        NoJustMyCode = 0x40000000,
    }

    /// <summary>
    /// How the debugger starts a launch target; the values are the debugger's DLO_ values.
    /// </summary>
    public enum DebugLaunchOperation
    {
        /// <summary>
        /// Create a new process.
        /// </summary>
        CreateProcess = (int)DEBUG_LAUNCH_OPERATION.DLO_CreateProcess,
    }
}

namespace Microsoft.VisualStudio.ProjectSystem.VS.Debug
{
    /// <summary>
    /// One target of a debug launch.
    /// </summary>
    public interface IDebugLaunchSettings
    {
        IList<Guid> AdditionalDebugEngines { get; }

        VsAppPackageLaunchInfo AppPackageLaunchInfo { get; }

        string Arguments { get; }

        string CurrentDirectory { get; }

        IDictionary<string, string> Environment { get; }

        string Executable { get; }

        Guid LaunchDebugEngineGuid { get; }

        DebugLaunchOperation LaunchOperation { get; }

        __VSDBGLAUNCHFLAGS LaunchOptions { get; }

        string Options { get; }

        string PortName { get; }

        Guid PortSupplierGuid { get; }

        int ProcessId { get; }

        Guid ProcessLanguageGuid { get; }

        IVsHierarchy Project { get; }

        string RemoteMachine { get; }

        bool SendToOutputWindow { get; }

        IntPtr StandardErrorHandle { get; }

        IntPtr StandardInputHandle { get; }

        IntPtr StandardOutputHandle { get; }

        object Unknown { get; }
    }

    /// <summary>
    /// Turns launch profiles of the kinds it supports into debug launch targets.
    /// </summary>
    public interface IDebugProfileLaunchTargetsProvider
    {
        bool SupportsProfile(ILaunchProfile profile);

        Task OnBeforeLaunchAsync(DebugLaunchOptions launchOptions, ILaunchProfile profile);

        Task<IReadOnlyList<IDebugLaunchSettings>> QueryDebugTargetsAsync(DebugLaunchOptions launchOptions, ILaunchProfile profile);

        Task OnAfterLaunchAsync(DebugLaunchOptions launchOptions, ILaunchProfile profile);
    }

    /// <summary>
    /// A launch-targets provider that also takes the profile to use when querying debug targets.
    /// </summary>
    public interface IDebugProfileLaunchTargetsProvider2
    {
        Task<IReadOnlyList<IDebugLaunchSettings>> QueryDebugTargetsForDebugLaunchAsync(DebugLaunchOptions launchOptions, ILaunchProfile profile);
    }
}

namespace VsStubs.ProjectSystem
{
    using Microsoft.VisualStudio.ProjectSystem;
    using Microsoft.VisualStudio.ProjectSystem.Properties;

    /// <summary>
    /// The browse object context of a project folder; a project's automation Object gives it.
    /// </summary>
    public class FolderBrowseObjectContext : IVsBrowseObjectContext
    {
        public FolderBrowseObjectContext(string projectFolder)
        {
            this.UnconfiguredProject = new FolderUnconfiguredProject(projectFolder);
        }

        /// <summary>
        /// The unconfigured project of the folder.
        /// </summary>
        public UnconfiguredProject UnconfiguredProject { get; }
    }

    /// <summary>
    /// The unconfigured project of a folder; its one configuration holds the launch providers.
    /// </summary>
    internal class FolderUnconfiguredProject : UnconfiguredProject
    {
        private readonly string projectFolder;

        internal FolderUnconfiguredProject(string projectFolder)
        {
            this.projectFolder = projectFolder;
        }

        public override Task<ConfiguredProject> GetSuggestedConfiguredProjectAsync()
        {
            return Task.FromResult<ConfiguredProject>(new FolderConfiguredProject(this.projectFolder));
        }
    }

    /// <summary>
    /// The configured project of a folder, whose export provider is a MEF container holding the
    /// launch settings provider and the launch-targets provider.
    /// </summary>
    internal class FolderConfiguredProject : ConfiguredProject
    {
        internal FolderConfiguredProject(string projectFolder)
        {
            CompositionContainer container = new CompositionContainer();
            CompositionBatch batch = new CompositionBatch();
            batch.AddExportedValue<ILaunchSettingsProvider>(new LaunchSettingsProvider(projectFolder));
            batch.AddExportedValue<IDebugProfileLaunchTargetsProvider>(new ExecutableLaunchTargetsProvider());
            container.Compose(batch);

            this.Services = new ConfiguredProjectServices(container);
        }

        public override ConfiguredProjectServices Services { get; }
    }

    /// <summary>
    /// Reads the launch settings from the project's Properties/launchSettings.json.
    /// </summary>
    internal class LaunchSettingsProvider : ILaunchSettingsProvider
    {
        private readonly string settingsPath;

        internal LaunchSettingsProvider(string projectFolder)
        {
            this.settingsPath = Path.Combine(projectFolder, "Properties", "launchSettings.json");
        }

        public async Task<ILaunchSettings> WaitForFirstSnapshot(int timeout)
        {
            Task<ILaunchSettings> read = Task.Run(() => this.ReadSettings());
            if (await Task.WhenAny(read, Task.Delay(timeout)).ConfigureAwait(false) != read)
                return null;

            return await read.ConfigureAwait(false);
        }

        /// <summary>
        /// Reads the profiles in file order; the first is active. A missing file gives settings
        /// with no active profile.
        /// </summary>
        private ILaunchSettings ReadSettings()
        {
            if (!File.Exists(this.settingsPath))
                return new LaunchSettings(null);

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            IDictionary<string, object> root = (IDictionary<string, object>)serializer.DeserializeObject(File.ReadAllText(this.settingsPath));

            ILaunchProfile activeProfile = null;
            if (root.TryGetValue("profiles", out object profilesObj) && profilesObj is IDictionary<string, object> profiles)
            {
                foreach (KeyValuePair<string, object> profile in profiles)
                {
                    activeProfile = new LaunchProfile(profile.Key, (IDictionary<string, object>)profile.Value);
                    break;
                }
            }

            return new LaunchSettings(activeProfile);
        }
    }

    internal class LaunchSettings : ILaunchSettings
    {
        internal LaunchSettings(ILaunchProfile activeProfile)
        {
            this.ActiveProfile = activeProfile;
        }

        public ILaunchProfile ActiveProfile { get; }
    }

    /// <summary>
    /// A profile read from launchSettings.json. Keys it does not know go into OtherSettings;
    /// the environment and the other settings are null when there are none.
    /// </summary>
    internal class LaunchProfile : ILaunchProfile
    {
        internal LaunchProfile(string name, IDictionary<string, object> values)
        {
            this.Name = name;
            ImmutableDictionary<string, object>.Builder other = ImmutableDictionary.CreateBuilder<string, object>();
            foreach (KeyValuePair<string, object> value in values)
            {
                switch (value.Key)
                {
                    case "commandName":
                        this.CommandName = (string)value.Value;
                        break;
                    case "executablePath":
                        this.ExecutablePath = (string)value.Value;
                        break;
                    case "commandLineArgs":
                        this.CommandLineArgs = (string)value.Value;
                        break;
                    case "workingDirectory":
                        this.WorkingDirectory = (string)value.Value;
                        break;
                    case "launchBrowser":
                        this.LaunchBrowser = (bool)value.Value;
                        break;
                    case "launchUrl":
                        this.LaunchUrl = (string)value.Value;
                        break;
                    case "environmentVariables":
                        ImmutableDictionary<string, string>.Builder env = ImmutableDictionary.CreateBuilder<string, string>();
                        foreach (KeyValuePair<string, object> variable in (IDictionary<string, object>)value.Value)
                            env[variable.Key] = (string)variable.Value;
                        if (env.Count > 0)
                            this.EnvironmentVariables = env.ToImmutable();
                        break;
                    default:
                        other[value.Key] = value.Value;
                        break;
                }
            }

            if (other.Count > 0)
                this.OtherSettings = other.ToImmutable();
        }

        public string Name { get; }

        public string CommandName { get; }

        public string ExecutablePath { get; }

        public string CommandLineArgs { get; }

        public string WorkingDirectory { get; }

        public bool LaunchBrowser { get; }

        public string LaunchUrl { get; }

        public ImmutableDictionary<string, string> EnvironmentVariables { get; }

        public ImmutableDictionary<string, object> OtherSettings { get; }
    }

    /// <summary>
    /// Launches profiles that start an executable: one target that creates the process.
    /// </summary>
    [Order(0)]
    internal class ExecutableLaunchTargetsProvider : IDebugProfileLaunchTargetsProvider
    {
        public bool SupportsProfile(ILaunchProfile profile)
        {
            return string.Equals(profile.CommandName, "Executable", StringComparison.OrdinalIgnoreCase);
        }

        public Task OnBeforeLaunchAsync(DebugLaunchOptions launchOptions, ILaunchProfile profile)
        {
            return Task.CompletedTask;
        }

        public Task<IReadOnlyList<IDebugLaunchSettings>> QueryDebugTargetsAsync(DebugLaunchOptions launchOptions, ILaunchProfile profile)
        {
            if (string.IsNullOrEmpty(profile.ExecutablePath))
                throw new InvalidOperationException("The launch profile '" + profile.Name + "' names no executable.");

            DebugLaunchSettings settings = new DebugLaunchSettings
            {
                Executable = profile.ExecutablePath,
                Arguments = profile.CommandLineArgs,
                CurrentDirectory = profile.WorkingDirectory,
                Environment = profile.EnvironmentVariables != null ? new Dictionary<string, string>(profile.EnvironmentVariables) : null,
                LaunchOperation = DebugLaunchOperation.CreateProcess,
                LaunchOptions = (__VSDBGLAUNCHFLAGS)launchOptions,
            };

            return Task.FromResult<IReadOnlyList<IDebugLaunchSettings>>(new IDebugLaunchSettings[] { settings });
        }

        public Task OnAfterLaunchAsync(DebugLaunchOptions launchOptions, ILaunchProfile profile)
        {
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// A launch target made by ExecutableLaunchTargetsProvider; members it does not set keep their
    /// defaults, so no debug engine is named.
    /// </summary>
    internal class DebugLaunchSettings : IDebugLaunchSettings
    {
        public IList<Guid> AdditionalDebugEngines { get; set; }

        public VsAppPackageLaunchInfo AppPackageLaunchInfo { get; set; }

        public string Arguments { get; set; }

        public string CurrentDirectory { get; set; }

        public IDictionary<string, string> Environment { get; set; }

        public string Executable { get; set; }

        public Guid LaunchDebugEngineGuid { get; set; }

        public DebugLaunchOperation LaunchOperation { get; set; }

        public __VSDBGLAUNCHFLAGS LaunchOptions { get; set; }

        public string Options { get; set; }

        public string PortName { get; set; }

        public Guid PortSupplierGuid { get; set; }

        public int ProcessId { get; set; }

        public Guid ProcessLanguageGuid { get; set; }

        public IVsHierarchy Project { get; set; }

        public string RemoteMachine { get; set; }

        public bool SendToOutputWindow { get; set; }

        public IntPtr StandardErrorHandle { get; set; }

        public IntPtr StandardInputHandle { get; set; }

        public IntPtr StandardOutputHandle { get; set; }

        public object Unknown { get; set; }
    }
}
