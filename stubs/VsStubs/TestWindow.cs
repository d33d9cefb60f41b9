// Stand-in for Test Explorer's extensibility interfaces (Microsoft.VisualStudio.TestWindow.Extensibility,
// from Microsoft.VisualStudio.TestWindow.Interfaces.dll), which no package registry serves. It has
// only the members the package's RunSettingsService uses. On a machine with Visual Studio the real
// assembly takes its place, and Test Explorer finds the service through its MEF export.
using System.Xml.XPath;

namespace Microsoft.VisualStudio.TestWindow.Extensibility
{
    /// <summary>
    /// A service that adds its own settings to the run settings of a test run.
    /// </summary>
    public interface IRunSettingsService
    {
        /// <summary>
        /// The name of the service.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Returns the run settings document with the service's settings added.
        /// </summary>
        IXPathNavigable AddRunSettings(IXPathNavigable inputRunSettingDocument, IRunSettingsConfigurationInfo configurationInfo, ILogger log);
    }

    /// <summary>
    /// Describes the test run the run settings are for.
    /// </summary>
    public interface IRunSettingsConfigurationInfo
    {
    }

    /// <summary>
    /// Test Explorer's log, which services may write to.
    /// </summary>
    public interface ILogger
    {
    }
}
