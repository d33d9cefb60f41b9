using System;

namespace GaltaVan.Profiler.VsIntegration.Debugging
{
    /// <summary>
    /// The custom debugger messages sent to the profiler's native debugger component.
    /// </summary>
    public static class NmpDebugMessaging
    {
        /// <summary>
        /// The source id of the DkmCustomMessage; the native component handles messages with
        /// this id.
        /// </summary>
        public static readonly Guid NmpSourceId = new Guid("8F3A6C2D-41B7-4E59-A0D3-6C1E9B2F7A54");
    }
}
