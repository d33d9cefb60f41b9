namespace GaltaVan.Profiler.VsIntegration.Debugging
{
    /// <summary>
    /// Gives the debugger the debug exchange entry point of a profiled process.
    /// </summary>
    public interface IProfiledProcessDebugExchangeRetriever
    {
        /// <summary>
        /// Returns 0 for a process that is not profiled.
        /// </summary>
        long GetDebuggerExchangeEntryPoint(int procId);
    }
}
