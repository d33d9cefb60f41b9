/*
 * Enumerates processor architectures and runtime kinds; Unknown and Desktop are their zero
 * defaults.
 */
namespace GaltaVan.Profiler.Runtime
{
    public enum Architecture
    {
        Unknown = 0,
        X86 = 1,
        Amd64 = 2,
        Arm = 3
    }

    public enum RuntimeFlavor
    {
        Desktop = 0,
        CoreCLR = 1,
        Native = 2
    }
}
