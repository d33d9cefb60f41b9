/*
 * Holds the registry key paths and value names for the profiler's settings as compile-time
 * constants.
 */
namespace GaltaVan.Profiler
{
    internal static class ProfilerRegistryKeys
    {
        internal const string BaseKeyName = "Software\\GaltaVan\\MemProfiler5";
        /// <summary>
        /// Wow6432Node is the subtree where 64-bit Windows keeps the HKLM software keys of 32-bit
        /// programs.
        /// </summary>
        internal const string BaseKeyNameHklm64 = "Software\\Wow6432Node\\GaltaVan\\MemProfiler5";
        internal const string BaseProfilerPathValue = "BaseProfilerPath";
        internal const string DebugModeValue = "DebugMode";
        internal const string ProfilerDevPathValue = "BaseProfilerPath";
    }
}
