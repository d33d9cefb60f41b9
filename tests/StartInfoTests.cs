/*
 * Tests check how the package turns a project's properties into profiling start information, and
 * how launch settings convert to and from a debug target. Projects are StandIn proxies:
 * CreateProject joins a project-level property set with an optional build-property set reached
 * through ConfigurationManager.ActiveConfiguration, and Props wraps name/value pairs as an
 * enumerable property collection. The start-info tests call ExtractLegacyProcessStartInfo on a
 * package created without its constructor, then compare paths, arguments, profiling type or
 * exception text. The later tests round-trip ProjectLaunchSettings through ToTargetInfo and back,
 * and call VsProjectStarter's private CreateDebugTarget by reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Runtime.Serialization;
using EnvDTE;
using GaltaVan.Profiler;
using GaltaVan.Profiler.VsIntegration;
using GaltaVan.Profiler.VsIntegration.OutOfProc;
using GaltaVan.Profiler.VsIntegration.Serialization;
using Microsoft.VisualStudio.Shell.Interop;
using Xunit;

namespace GaltaVan.Tests
{
    /// <summary>
    /// Start information built by the package from a project's properties, and the launch
    /// settings that carry a project's debug targets.
    /// </summary>
    public class StartInfoTests
    {
        /// <summary>
        /// OutputType values as the project properties carry them: 1 leads to an output program
        /// path, 2 to the class library refusal.
        /// </summary>
        private const int OutputTypeExe = 1;
        private const int OutputTypeLibrary = 2;

        /// <summary>
        /// A package made without its constructor: the start-info code reads only the project.
        /// </summary>
        private static readonly MemProfilerVsPackage Package =
            (MemProfilerVsPackage)FormatterServices.GetUninitializedObject(typeof(MemProfilerVsPackage));

        [Fact]
        public void LocalProjectStartsItsOutputProgram()
        {
            // StartAction 0 with an executable output builds the program path from three
            // properties: FullPath /src/App, then OutputPath bin/Debug, then OutputFileName
            // App.exe.
            var project = CreateProject(
                Props(("FullPath", "/src/App"), ("OutputFileName", "App.exe"), ("ProjectType", 0), ("OutputType", OutputTypeExe)),
                Props(("StartAction", 0), ("OutputPath", "bin/Debug"), ("StartArguments", "-v"), ("StartWorkingDirectory", "/data")));

            ProfileProcessStartInfo startInfo = Package.ExtractLegacyProcessStartInfo(project, null);

            Assert.Equal(ProfilingType.Application, startInfo.ProfilingType);
            // The expected path is built with Path.Combine, so the separator matches the platform
            // the test runs on.
            Assert.Equal(Path.Combine("/src/App", "bin/Debug", "App.exe"), startInfo.ProgramPath);
            Assert.Equal("-v", startInfo.ProgramArguments);
            Assert.Equal("/data", startInfo.WorkingDirectory);
        }

        [Fact]
        public void ProgramStartActionStartsThatProgram()
        {
            // StartAction 1 needs no FullPath or OutputFileName; StartProgram is taken as the
            // program path unchanged.
            var project = CreateProject(
                Props(("ProjectType", 0)),
                Props(("StartAction", 1), ("StartProgram", "/tools/host.exe"), ("StartArguments", "App.dll"), ("StartWorkingDirectory", "/tools")));

            ProfileProcessStartInfo startInfo = Package.ExtractLegacyProcessStartInfo(project, null);

            Assert.Equal(ProfilingType.Application, startInfo.ProfilingType);
            Assert.Equal("/tools/host.exe", startInfo.ProgramPath);
            Assert.Equal("App.dll", startInfo.ProgramArguments);
            Assert.Equal("/tools", startInfo.WorkingDirectory);
        }

        [Fact]
        public void UrlStartActionRequestsTheUrl()
        {
            // StartAction 2 switches to ASP.NET profiling: the URL becomes the request URL and the
            // connect action becomes RequestUrl.
            var project = CreateProject(
                Props(("ProjectType", 0)),
                Props(("StartAction", 2), ("StartURL", "http://localhost:8080/app/")));

            ProfileProcessStartInfo startInfo = Package.ExtractLegacyProcessStartInfo(project, null);

            Assert.Equal(ProfilingType.AspNet, startInfo.ProfilingType);
            Assert.Equal("http://localhost:8080/app/", startInfo.RequestUrl);
            Assert.Equal(ProfilerConnectAction.RequestUrl, startInfo.ConnectAction);
        }

        [Fact]
        public void ClassLibraryIsRefused()
        {
            var project = CreateProject(
                Props(("FullPath", "/src/Lib"), ("OutputFileName", "Lib.dll"), ("ProjectType", 0), ("OutputType", OutputTypeLibrary)),
                Props(("StartAction", 0), ("OutputPath", "bin/Debug")));

            // The message is compared in full, so any rewording of it fails this test.
            var ex = Assert.Throws<ProfilerException>(() => Package.ExtractLegacyProcessStartInfo(project, null));
            Assert.Equal("A project with an Output Type of Class Library cannot be profiled directly.", ex.Message);
        }

        [Fact]
        public void ProjectWithoutBuildPropertiesIsNotSupported()
        {
            // With no build properties, CreateProject leaves ConfigurationManager null. Only the
            // start of the message is checked, because the text after it may vary.
            var project = CreateProject(Props(("ProjectType", 0)), null);

            var ex = Assert.Throws<ProfilerException>(() => Package.ExtractLegacyProcessStartInfo(project, null));
            Assert.StartsWith("Failed to extract start information from project. Project type is not supported", ex.Message);
        }

        [Fact]
        public void EnvironmentBlockIsSortedIgnoringCaseAndDoublyTerminated()
        {
            // Keys are given in mixed case and out of order to exercise the sort.
            var environment = new Dictionary<string, string> { { "b", "2" }, { "C", "3" }, { "A", "1" } };

            // A case-insensitive sort gives A, b, C. Each pair ends with a null character, and one
            // more null ends the block.
            Assert.Equal("A=1\0b=2\0C=3\0\0", ProjectLaunchSettings.GetSerializedEnvironmentString(environment));
        }

        [Fact]
        public void LaunchSettingsSurviveTheDebugTargetRoundTrip()
        {
            // Fresh GUIDs ensure that equal values after the round trip came through the target
            // and not from defaults.
            Guid launchEngine = Guid.NewGuid();
            Guid extraEngine = Guid.NewGuid();
            var settings = new ProjectLaunchSettings
            {
                LaunchOperation = ProjectLaunchOperation.CreateProcessSuspended,
                LaunchOptions = (uint)__VSDBGLAUNCHFLAGS.DBGLAUNCH_NoDebug,
                Executable = "/src/App/App.exe",
                Arguments = "-v",
                CurrentDirectory = "/src/App",
                Environment = new Dictionary<string, string> { { "Mode", "Test" }, { "Level", "2" } },
                ProcessId = 4660,
                LaunchDebugEngineGuid = launchEngine,
                AdditionalDebugEngines = new List<Guid> { extraEngine },
                StandardOutputHandle = new IntPtr(7),
                SendToOutputWindow = true,
                AppPackageLaunchInfo = new VsAppPackageLaunchInfo { PackageMoniker = "App_1.0", AppUserModelID = "App!Main" },
            };

            // CreateProcessSuspended maps to DLO_AttachToSuspendedLaunchProcess. The engine count
            // is 2: the launch engine plus one additional engine.
            VsDebugTargetInfo4 target = settings.ToTargetInfo();
            Assert.Equal((uint)_DEBUG_LAUNCH_OPERATION4.DLO_AttachToSuspendedLaunchProcess, target.dlo);
            Assert.Equal(2u, target.dwDebugEngineCount);
            Assert.NotEqual(IntPtr.Zero, target.pStartupInfo);

            // Reads the target back into a new settings object, so every field asserted below must
            // survive both directions.
            var copy = new ProjectLaunchSettings(target, true);

            Assert.Equal(settings.LaunchOperation, copy.LaunchOperation);
            Assert.Equal(settings.LaunchOptions, copy.LaunchOptions);
            Assert.Equal(settings.Executable, copy.Executable);
            Assert.Equal(settings.Arguments, copy.Arguments);
            Assert.Equal(settings.CurrentDirectory, copy.CurrentDirectory);
            // Both sides are sorted by key, so the comparison does not depend on dictionary order
            // after the environment block is parsed back.
            Assert.Equal(settings.Environment.OrderBy(e => e.Key), copy.Environment.OrderBy(e => e.Key));
            Assert.Equal(4660, copy.ProcessId);
            Assert.Equal(launchEngine, copy.LaunchDebugEngineGuid);
            Assert.Equal(new[] { extraEngine }, copy.AdditionalDebugEngines);
            Assert.Equal(new IntPtr(7), copy.StandardOutputHandle);
            // Only an output handle was set, so the input handle must come back as zero.
            Assert.Equal(IntPtr.Zero, copy.StandardInputHandle);
            Assert.True(copy.SendToOutputWindow);
            Assert.Equal("App!Main", copy.AppPackageLaunchInfo.AppUserModelID);
        }

        /// <summary>
        /// With a directory and no environment, the flag stays clear and only the context's
        /// variable appears. Without a directory, the flag is set and Mode merges with Profiler in
        /// sorted order.
        /// </summary>
        [Theory]
        [InlineData("/src/App", null, false, "Profiler=On\0\0")]
        [InlineData(null, "Test", true, "Mode=Test\0Profiler=On\0\0")]
        public void DebugTargetLeavesOutTheCurrentDirectoryOnlyWithoutAWorkingDirectory(
            string directory, string mode, bool noCurrentDirectory, string environment)
        {
            var settings = new ProjectLaunchSettings
            {
                Executable = "/src/App/App.exe",
                CurrentDirectory = directory,
                Environment = mode == null ? null : new Dictionary<string, string> { { "Mode", mode } },
            };
            var context = new OutOfProcStartProcessContext(Guid.NewGuid(), new Dictionary<string, string> { { "Profiler", "On" } });

            // CreateDebugTarget is private and static, so it is found by reflection with NonPublic
            // and Static binding flags.
            var target = (VsDebugTargetInfo4)typeof(VsProjectStarter)
                .GetMethod("CreateDebugTarget", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { context, settings });
            // The target's unmanaged allocations are released first; the asserts read only fields
            // of the returned struct value.
            ProjectLaunchSettings.FreeTargetInfo(target);

            // Masks the launch flags to test the single NoCurrentDirectory bit against the
            // expected case.
            Assert.Equal(noCurrentDirectory, (target.LaunchFlags & (uint)_DEBUG_LAUNCH_FLAGS2.DBGLAUNCH_NoCurrentDirectory) != 0);
            Assert.Equal(environment, target.bstrEnv);
        }

        /// <summary>
        /// Builds the project shape the package walks: Project.Properties for project values and
        /// ConfigurationManager.ActiveConfiguration.Properties for build values. Passing null for
        /// buildProperties leaves ConfigurationManager null.
        /// </summary>
        private static Project CreateProject(Properties projectProperties, Properties buildProperties)
        {
            ConfigurationManager configurationManager = null;
            if (buildProperties != null)
            {
                var configuration = StandIn.Create<Configuration>(("Properties", buildProperties));
                configurationManager = StandIn.Create<ConfigurationManager>(("ActiveConfiguration", configuration));
            }

            return StandIn.Create<Project>(
                ("Name", "App"),
                ("UniqueName", "App.csproj"),
                ("Properties", projectProperties),
                ("ConfigurationManager", configurationManager));
        }

        private static Properties Props(params (string Name, object Value)[] values)
        {
            // Items are boxed to object, so the enumerator yields plain objects whose Name and
            // Value are read by reflection.
            var items = values.Select(v => (object)new PropertyItem { Name = v.Name, Value = v.Value }).ToList();
            // GetEnumerator is given as a Func, so each call gets a fresh enumerator over items. A
            // single stored enumerator would already be exhausted on a second pass.
            return StandIn.Create<Properties>(("GetEnumerator", (Func<object>)(() => items.GetEnumerator())));
        }

        /// <summary>
        /// The package reads a property's Name and Value by reflection.
        /// </summary>
        private class PropertyItem
        {
            public string Name { get; set; }

            public object Value { get; set; }
        }

        /// <summary>
        /// An EnvDTE interface stand-in: a property or method answers the value given for its
        /// name (a Func is called each time), and null for any other name.
        /// </summary>
        private class StandIn : RealProxy
        {
            /// <summary>
            /// Maps a member name to the value it returns, or to a Func that is called on every
            /// access.
            /// </summary>
            private readonly Dictionary<string, object> members;

            private StandIn(Type type, (string Name, object Value)[] members)
                : base(type)
            {
                // ToDictionary throws if the same member name is given twice.
                this.members = members.ToDictionary(m => m.Name, m => m.Value);
            }

            public static T Create<T>(params (string Name, object Value)[] members)
            {
                // The transparent proxy implements T and routes every call on it to Invoke.
                return (T)new StandIn(typeof(T), members).GetTransparentProxy();
            }

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                // Property getters arrive as get_Name. Stripping the prefix lets "Properties"
                // answer get_Properties, while methods such as GetEnumerator match by their own
                // name.
                string name = call.MethodName.StartsWith("get_") ? call.MethodName.Substring(4) : call.MethodName;
                // For an unknown name, TryGetValue leaves value null, so any unlisted member
                // returns null.
                this.members.TryGetValue(name, out object value);
                if (value is Func<object> factory)
                {
                    value = factory();
                }

                // The ReturnMessage carries only the return value: no out arguments, with the
                // caller's call context passed through.
                return new ReturnMessage(value, null, 0, call.LogicalCallContext, call);
            }
        }
    }
}
