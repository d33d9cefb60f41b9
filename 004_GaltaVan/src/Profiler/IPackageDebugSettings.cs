/*
 * Declares a managed COM view of the Windows package debug settings interface, so code can enable
 * or disable debugging, suspend, resume or terminate a packaged app, work with its background
 * tasks and session redirection, and read or watch its execution state, each time naming the
 * package by its full name.
 */
using System;
using System.Runtime.InteropServices;

namespace GaltaVan.Profiler
{
    /// <summary>
    /// ComImport with an IUnknown-based interface means each call goes through a fixed vtable slot
    /// after the three IUnknown methods, so these methods must keep exactly this order, with none
    /// inserted or removed.
    /// </summary>
    [ComImport]
    [InterfaceType( ComInterfaceType.InterfaceIsIUnknown )]
    [Guid( "F27C3930-8029-4AD1-94E3-3DBA417810C1" )]
    internal interface IPackageDebugSettings
    {
        void EnableDebugging( [MarshalAs( UnmanagedType.LPWStr )] string packageFullName, [MarshalAs( UnmanagedType.LPWStr )] string debuggerCommandLine, IntPtr environment );

        void DisableDebugging( [MarshalAs( UnmanagedType.LPWStr )] string packageFullName );

        void Suspend( [MarshalAs( UnmanagedType.LPWStr )] string packageFullName );

        void Resume( [MarshalAs( UnmanagedType.LPWStr )] string packageFullName );

        void TerminateAllProcesses( [MarshalAs( UnmanagedType.LPWStr )] string packageFullName );

        void SetTargetSessionId( uint sessionId );

        /// <summary>
        /// Only taskCount is marshaled; taskIds and taskNames are raw pointers passed through
        /// untouched.
        /// </summary>
        void EnumerateBackgroundTasks( [MarshalAs( UnmanagedType.LPWStr )] string packageFullName, out uint taskCount, IntPtr taskIds, IntPtr taskNames );

        void ActivateBackgroundTask( ref Guid taskId );

        void StartServicing( [MarshalAs( UnmanagedType.LPWStr )] string packageFullName );

        void StopServicing( [MarshalAs( UnmanagedType.LPWStr )] string packageFullName );

        void StartSessionRedirection( [MarshalAs( UnmanagedType.LPWStr )] string packageFullName, uint sessionId );

        void StopSessionRedirection( [MarshalAs( UnmanagedType.LPWStr )] string packageFullName );

        /// <summary>
        /// Without PreserveSig, a failing HRESULT is thrown as an exception and the native out
        /// parameter becomes this return value.
        /// </summary>
        PackageDebugSettings.PACKAGE_EXECUTION_STATE GetPackageExecutionState( [MarshalAs( UnmanagedType.LPWStr )] string packageFullName );

        uint RegisterForPackageStateChanges( [MarshalAs( UnmanagedType.LPWStr )] string packageFullName, IntPtr pPackageExecutionStateChangeNotification );

        void UnregisterForPackageStateChanges( uint dwCookie );
    }
}
