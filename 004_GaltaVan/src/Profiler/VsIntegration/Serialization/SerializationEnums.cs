namespace GaltaVan.Profiler.VsIntegration.Serialization
{
    /// <summary>
    /// Which processes the profiler may attach to when the session starts.
    /// </summary>
    public enum AllowedProcess
    {
        /// <summary>
        /// Only the process that the profiler starts itself (the default).
        /// </summary>
        StartedProcess,

        /// <summary>
        /// Any process that loads the profiler, e.g. an ASP.NET worker process or the processes
        /// that a project launches.
        /// </summary>
        Any,
    }

    /// <summary>
    /// The kind of program that a start info describes.
    /// </summary>
    public enum ProfilingType
    {
        /// <summary>
        /// No kind is known yet; such start information cannot be used.
        /// </summary>
        None,

        Application,

        AspNet,

        WebDevServer,

        IisExpress,

        BrowserApp,

        WinStoreApp,

        Silverlight,
    }

    /// <summary>
    /// The ASP.NET development server to run: the 2.0 one, or the 4.0 one for projects targeting
    /// .NET Framework 4 or later.
    /// </summary>
    public enum WebDevVersion
    {
        WebDev20,

        WebDev40,
    }

    /// <summary>
    /// What to do once the profiled web process runs.
    /// </summary>
    public enum ProfilerConnectAction
    {
        /// <summary>
        /// Nothing (the default).
        /// </summary>
        None,

        /// <summary>
        /// Request ProfileProcessStartInfo.RequestUrl.
        /// </summary>
        RequestUrl,

        /// <summary>
        /// Start the program in ProfileProcessStartInfo.ConnectStartInfo.
        /// </summary>
        StartProgram,
    }

    /// <summary>
    /// How a Silverlight project is started.
    /// </summary>
    public enum SilverlightStartType
    {
        /// <summary>
        /// A test page in the project; RequestUrl holds its path.
        /// </summary>
        SpecificPage,

        /// <summary>
        /// A page generated for the XAP file in ProgramPath.
        /// </summary>
        DynamicPage,

        /// <summary>
        /// The XAP file in ProgramPath run out of the browser.
        /// </summary>
        OutOfBrowser,
    }
}
