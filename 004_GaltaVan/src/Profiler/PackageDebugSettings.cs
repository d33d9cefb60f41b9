using System.Runtime.InteropServices;

namespace GaltaVan.Profiler
{
    /// <summary>
    /// The Windows PackageDebugSettings COM class, which implements IPackageDebugSettings.
    /// </summary>
    [ComImport]
    [Guid( "B1AEC16F-2383-4852-B0E9-8F0B1DC66B4D" )]
    internal class PackageDebugSettings
    {
        /// <summary>
        /// The execution states of a package (PES_*).
        /// </summary>
        internal enum PACKAGE_EXECUTION_STATE
        {
            PES_UNKNOWN = 0,
            PES_RUNNING = 1,
            PES_SUSPENDING = 2,
            PES_SUSPENDED = 3,
            PES_TERMINATED = 4
        }
    }
}

namespace GaltaVan.Profiler.NmpDebugging
{
}

namespace GaltaVan.Profiler.NetProfilerCOM
{
}
