using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading.Tasks;
using GaltaVan.Profiler.VsIntegration;
using Microsoft.VisualStudio.ProjectSystem.Debug;
using Xunit;

namespace GaltaVan.Tests
{
    /// <summary>
    /// The parts the package's start creates: the versioned services library, theme matching and
    /// the project helper's launch settings (on the CPS stand-in over a project folder).
    /// </summary>
    public class PackageStartTests : IDisposable
    {
        /// <summary>
        /// A GUID in the name gives every test instance a separate folder.
        /// </summary>
        private readonly string projectFolder = Path.Combine(Path.GetTempPath(), "PackageStartTests_" + Guid.NewGuid().ToString("N"));

        public PackageStartTests()
        {
            // Properties is where the launch-settings test writes launchSettings.json.
            Directory.CreateDirectory(Path.Combine(this.projectFolder, "Properties"));
        }

        public void Dispose()
        {
            Directory.Delete(this.projectFolder, true);
        }

        [Fact]
        public void Ide17LoadsTheVersion16LibraryBesideThePackageAndCreatesTheProjectHelper()
        {
            // IDE 17.14 is expected to take the version-16 library.
            var provider = new VsVersionedServiceProvider(new Version(17, 14));

            Assert.Equal(
                Path.Combine(Path.GetDirectoryName(typeof(VsVersionedServiceProvider).Assembly.Location), "NmpVersionedServiceProvider16.dll"),
                provider.ServicesAssembly.Location);
            // The service is named by its full type name and created from the loaded library.
            Assert.IsType<VsProjectHelper>(provider.CreateService<IVsProjectHelper>("GaltaVan.Profiler.VsIntegration.VsProjectHelper"));
        }

        [Fact]
        public void IdeBelow14GetsNoLibraryAndNoService()
        {
            // Below 14 there is no library, and CreateService gives null rather than throwing.
            var provider = new VsVersionedServiceProvider(new Version(12, 0));

            Assert.Null(provider.ServicesAssembly);
            Assert.Null(provider.CreateService<IVsProjectHelper>("GaltaVan.Profiler.VsIntegration.VsProjectHelper"));
        }

        [Theory]
        [InlineData("Light", 0xEEEEF2, 0xF6F6F6)]
        [InlineData("Dark", 0x2D2D30, 0x1B1B1C)]
        [InlineData("Blue", 0xCFD6E5, 0xE9ECEE)]
        // Custom themes: colours near one of the IDE's themes.
        [InlineData("Light", 0xFFFFFF, 0xF0F0F0)]
        [InlineData("Dark", 0x000000, 0x333333)]
        [InlineData("Blue", 0xC0CCE0, 0xE0E8F0)]
        public void ThemeColoursMatchTheNearestIdeTheme(string theme, int windowPanel, int menu)
        {
            // The window panel colour fills the first argument and the menu colour the other two.
            // For example, black with 0x333333 is expected to read as Dark.
            Assert.Equal(theme, VsThemeProviderBase.GetMatchingThemeName(
                Color.FromArgb(windowPanel), Color.FromArgb(menu), Color.FromArgb(menu)));
        }

        [Fact]
        public async Task LaunchTargetHasTheProfilerEnvironmentOverTheProfilesAndNoDebugOptions()
        {
            // One profile, App, launching app.exe directly with its own variables A and B.
            File.WriteAllText(Path.Combine(this.projectFolder, "Properties", "launchSettings.json"),
                "{ \"profiles\": { \"App\": { \"commandName\": \"Executable\", \"executablePath\": \"app.exe\", " +
                "\"environmentVariables\": { \"A\": \"profile\", \"B\": \"profile\" } } } }");
            var helper = new VsProjectHelper();
            var project = DteProject(new VsStubs.ProjectSystem.FolderBrowseObjectContext(this.projectFolder));

            Assert.True(await helper.CanGetProjectLaunchSettingsAsync(project));
            // The profiler brings B and C. The expected merge keeps A from the profile, lets the
            // profiler's B replace the profile's, and adds C.
            var targets = await helper.TryGetProjectLaunchSettingsAsync(
                project, new Dictionary<string, string> { { "B", "profiler" }, { "C", "profiler" } }, false);

            var target = Assert.Single(targets);
            Assert.EndsWith("app.exe", target.Executable);
            Assert.Equal("profile", target.Environment["A"]);
            Assert.Equal("profiler", target.Environment["B"]);
            Assert.Equal("profiler", target.Environment["C"]);
            // The launch options must be exactly NoDebug and NoJustMyCode, compared as the uint
            // that LaunchOptions holds.
            Assert.Equal((uint)(DebugLaunchOptions.NoDebug | DebugLaunchOptions.NoJustMyCode), target.LaunchOptions);
        }

        [Fact]
        public async Task CpsProjectWithoutProfileFailsAndNonCpsProjectFallsBack()
        {
            var helper = new VsProjectHelper();
            var cpsProject = DteProject(new VsStubs.ProjectSystem.FolderBrowseObjectContext(this.projectFolder));
            var otherProject = DteProject(new object());

            // A CPS project whose folder has no launchSettings.json makes the helper throw instead
            // of returning null.
            await Assert.ThrowsAsync<ProjectLaunchException>(
                () => helper.TryGetProjectLaunchSettingsAsync(cpsProject, new Dictionary<string, string>(), false));

            // A project whose Object is not the CPS context cannot give launch settings, and
            // TryGet answers null rather than throwing.
            Assert.False(await helper.CanGetProjectLaunchSettingsAsync(otherProject));
            Assert.Null(await helper.TryGetProjectLaunchSettingsAsync(otherProject, new Dictionary<string, string>(), false));
        }

        private static EnvDTE.Project DteProject(object automationObject)
        {
            // Casting the transparent proxy to EnvDTE.Project sends every member call on it to
            // Invoke below.
            return (EnvDTE.Project)new DteProjectProxy(automationObject).GetTransparentProxy();
        }

        /// <summary>
        /// An EnvDTE.Project named "App" whose Object is the given automation object.
        /// </summary>
        private sealed class DteProjectProxy : RealProxy
        {
            private readonly object automationObject;

            internal DteProjectProxy(object automationObject) : base(typeof(EnvDTE.Project))
            {
                this.automationObject = automationObject;
            }

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                // Only the Object and Name getters are answered. Any other member throws
                // NotSupportedException, so the test fails if the helper uses more of the project.
                object result = call.MethodName == "get_Object" ? this.automationObject
                    : call.MethodName == "get_Name" ? "App"
                    : throw new NotSupportedException(call.MethodName);
                // The result goes back with no out arguments, under the caller's call context.
                return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
            }
        }
    }
}
