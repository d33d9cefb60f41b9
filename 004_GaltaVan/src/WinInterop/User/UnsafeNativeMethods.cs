/*
 * Declares the native MSG structure and the user32 calls for running a thread's message loop
 * (GetMessage, TranslateMessage, DispatchMessage), plus PostThreadMessage for posting to another
 * thread's queue. SuppressUnmanagedCodeSecurity skips the runtime's security stack walk on each
 * call.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace GaltaVan.WinInterop.User
{
    /// <summary>
    /// A window message, as GetMessage fills it.
    /// </summary>
    [StructLayout( LayoutKind.Sequential )]
    public struct MSG
    {
        /// <summary>
        /// Field order follows the native MSG; pt_x and pt_y lay out the native POINT inline.
        /// </summary>
        public IntPtr hwnd;
        public uint message;
        public IntPtr wParam;
        public IntPtr lParam;
        public uint time;
        public int pt_x;
        public int pt_y;
    }

    /// <summary>
    /// user32 functions.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal static class UnsafeNativeMethods
    {
        /// <summary>
        /// Returns 0 for WM_QUIT and -1 on error.
        /// </summary>
        [DllImport( "user32.dll", SetLastError = true )]
        internal static extern int GetMessage( out MSG msg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax );

        [DllImport( "user32.dll" )]
        [return: MarshalAs( UnmanagedType.Bool )]
        internal static extern bool TranslateMessage( ref MSG msg );

        [DllImport( "user32.dll" )]
        internal static extern IntPtr DispatchMessage( ref MSG msg );

        /// <summary>
        /// Returns false when the target thread has no message queue yet; Marshal.GetLastWin32Error
        /// then gives the reason.
        /// </summary>
        [DllImport( "user32.dll", SetLastError = true )]
        [return: MarshalAs( UnmanagedType.Bool )]
        internal static extern bool PostThreadMessage( int threadId, uint msg, IntPtr wParam, IntPtr lParam );
    }
}
