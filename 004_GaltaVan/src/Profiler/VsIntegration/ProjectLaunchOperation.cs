namespace GaltaVan.Profiler.VsIntegration
{
    /// <summary>
    /// How a launch target is started. The values are the debugger's DLO_* launch operations, so
    /// a target's dlo converts directly; operations not named here (3 to 5) go to the debugger.
    /// </summary>
    public enum ProjectLaunchOperation
    {
        /// <summary>
        /// The process already runs; ProcessId identifies it (DLO_AlreadyRunning).
        /// </summary>
        ProcessId = 0,

        /// <summary>
        /// DLO_CreateProcess.
        /// </summary>
        CreateProcess = 1,

        /// <summary>
        /// The debug engine launches the process itself (DLO_Custom).
        /// </summary>
        LaunchOutOfProc = 2,

        /// <summary>
        /// DLO_LaunchBrowser; Executable holds the URL.
        /// </summary>
        LaunchInternetExplorer = 6,

        /// <summary>
        /// DLO_AppPackageDebug; AppPackageLaunchInfo names the app.
        /// </summary>
        LaunchWindowsStoreApp = 7,

        /// <summary>
        /// The project created the process suspended; ProcessId identifies it and it must be
        /// resumed (DLO_AttachToSuspendedLaunchProcess).
        /// </summary>
        CreateProcessSuspended = 8,
    }
}
