/*
 * Declares small enumerations for process kind, CPU target, framework version and PE subsystem,
 * plus a pair of integers holding a process id and its primary thread id.
 */
namespace GaltaVan.Diagnostics {
    using System;
    using System.Runtime.InteropServices;
    
    
    public enum ProcessType {
        
        Any,
        
        Unmanaged,
        
        Managed,
        
        Silverlight,
        
        NetCore,
    }

    /// <summary>
    /// Sequential layout keeps ProcessId before PrimaryThreadId in memory, so the struct matches a
    /// native pair of ints when marshaled.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ProcessIds {
        
        internal int ProcessId;
        
        internal int PrimaryThreadId;
    }
    
    internal enum CPUVersion {
        
        AnyCPU = 0,
        
        x86 = 1,
        
        x64 = 2,
    }
    
    /// <summary>
    /// Unknown is -1, so every recognised version is zero or above.
    /// </summary>
    internal enum FrameworkVersion {
        
        Unknown = -1,
        
        Net2_0 = 0,
        
        Net4_0 = 1,
        
        Net4_5 = 2,
    }
    
    internal enum PESubSystem {

        Gui = 0,

        Console = 1
    }
}
