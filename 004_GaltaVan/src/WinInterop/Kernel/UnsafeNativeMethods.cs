using System;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

namespace GaltaVan.WinInterop.Kernel
{
    /// <summary>
    /// The package identity fields, as PackageFullNameFromId takes them.
    /// </summary>
    [StructLayout( LayoutKind.Sequential, CharSet = CharSet.Unicode )]
    internal struct PACKAGE_ID
    {
        internal uint reserved;
        internal uint processorArchitecture;

        /// <summary>
        /// Major, minor, build and revision, 16 bits each, major in the high bits.
        /// </summary>
        internal ulong version;

        internal string name;
        internal string publisher;
        internal string resourceId;
        internal string publisherId;
    }

    /// <summary>
    /// kernel32 functions.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal static class UnsafeNativeMethods
    {
        internal const int ERROR_SUCCESS = 0;
        internal const int ERROR_INSUFFICIENT_BUFFER = 122;

        [DllImport( "kernel32.dll" )]
        internal static extern int GetCurrentThreadId();

        [DllImport( "kernel32.dll", SetLastError = true )]
        [ReliabilityContract( Consistency.WillNotCorruptState, Cer.Success )]
        [return: MarshalAs( UnmanagedType.Bool )]
        internal static extern bool CloseHandle( IntPtr handle );

        [DllImport( "kernel32.dll", SetLastError = true )]
        [ReliabilityContract( Consistency.WillNotCorruptState, Cer.Success )]
        [return: MarshalAs( UnmanagedType.Bool )]
        internal static extern bool FindClose( IntPtr handle );

        [DllImport( "kernel32.dll", SetLastError = true )]
        [ReliabilityContract( Consistency.WillNotCorruptState, Cer.Success )]
        [return: MarshalAs( UnmanagedType.Bool )]
        internal static extern bool FreeLibrary( IntPtr module );

        /// <summary>
        /// Windows 8 and later. Returns an error code rather than setting the last error.
        /// </summary>
        [DllImport( "kernel32.dll", CharSet = CharSet.Unicode )]
        internal static extern int PackageFullNameFromId( ref PACKAGE_ID packageId, ref uint packageFullNameLength, StringBuilder packageFullName );

        /// <summary>
        /// Windows 8 and later.
        /// </summary>
        [DllImport( "kernel32.dll", CharSet = CharSet.Unicode )]
        internal static extern int PackageFamilyNameFromFullName( string packageFullName, ref uint packageFamilyNameLength, StringBuilder packageFamilyName );

        /// <summary>
        /// Windows 8.1 and later. Fails for a package that is not installed.
        /// </summary>
        [DllImport( "kernel32.dll", CharSet = CharSet.Unicode )]
        internal static extern int GetPackagePathByFullName( string packageFullName, ref uint pathLength, StringBuilder path );
    }
}
