/*
 * Defines profiler enums for attach errors, IIS install state, installed IIS Express bitness and
 * product edition, with explicit numbers so int casts keep their meaning.
 */
using System;
using System.Reflection;

namespace GaltaVan.Profiler
{
    [Obfuscation]
    public enum ApiAttachError
    {
        None = 0,
        ProfilerAlreadyAttached = 1,
        ProcessHasConcurrentGC = 2,
        ProcessNotFound = 3,
        RuntimeNotFound = 4,
        Timeout = 5,
        Other = 6
    }

    [Obfuscation]
    public enum IisState
    {
        NotInstalled = 0,
        Installed = 1,
        InstalledAndAdmin = 2
    }

    /// <summary>
    /// Flags, so having both installed is IisExpress32 | IisExpress64, value 3.
    /// </summary>
    [Obfuscation]
    [Flags]
    public enum InstalledIisExpress
    {
        None = 0,
        IisExpress32 = 1,
        IisExpress64 = 2
    }

    public enum ProfilerEdition
    {
        Standard = 0,
        Professional = 1,
        Enterprise = 2
    }
}
