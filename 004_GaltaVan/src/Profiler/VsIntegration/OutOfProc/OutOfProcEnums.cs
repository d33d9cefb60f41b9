namespace GaltaVan.Profiler.VsIntegration.OutOfProc
{
    /// <summary>
    /// How a started process is handled: profiled only, started under the debugger, or
    /// attached to by the debugger.
    /// </summary>
    public enum DbgLaunchAction
    {
        Profile,
        DbgRunRequested,
        DbgAttached
    }

    public enum BuildProjectResult
    {
        Success,
        Failed,
        Cancelled
    }

    /// <summary>
    /// The IDE debugger state as reported to the profiler.
    /// </summary>
    public enum DebuggingState
    {
        None,
        Profiling,
        Stopped,
        StoppedNative
    }

    /// <summary>
    /// The sets of fields that a session window can show.
    /// </summary>
    public enum FieldSet
    {
        Standard,
        DisposeInfo,
        MemoryLeaks,
        HeapUtilization
    }

    /// <summary>
    /// The profiler's answer to a command status query.
    /// </summary>
    public enum UpdateCommandResult
    {
        /// <summary>
        /// The profiler does not handle the command, so other command targets may.
        /// </summary>
        NotHandled,
        CanExecute,
        CannotExecute
    }
}
