using System;

namespace GaltaVan.Profiler.VsIntegration
{
    /// <summary>
    /// Debugger launch flags not found in the served SDK's __VSDBGLAUNCHFLAGS enums.
    /// </summary>
    [Flags]
    public enum _DEBUG_LAUNCH_FLAGS2 : uint
    {
        /// <summary>
        /// Tells the debugger not to choose a current directory for a target that has none.
        /// The native value is not known here: 0x40000000 is the first bit that the SDK's
        /// launch-flag enums leave free.
        /// </summary>
        DBGLAUNCH_NoCurrentDirectory = 0x40000000,
    }
}
