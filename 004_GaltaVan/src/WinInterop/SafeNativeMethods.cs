using System;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32.SafeHandles;

namespace GaltaVan.WinInterop
{
    /// <summary>
    /// Wrapper around .NET SafeHandle for process handles managed by the operating system
    /// </summary>
    public class SafeProcessHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// The invalid handle value.
        /// </summary>
        public static readonly SafeProcessHandle InvalidHandle = new SafeProcessHandle();

        /// <summary>
        /// Constructor taking an OS handle to a process.
        /// </summary>
        /// <param name="preexistingHandle">OS process handle.</param>
        public SafeProcessHandle(IntPtr preexistingHandle)
            : base(true)
        {
            // The handle is owned from here on and will be closed when this wrapper is released.
            // Zero and -1 are both treated as invalid and are never closed.
            SetHandle(preexistingHandle);
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public SafeProcessHandle()
            : base(true)
        {
        }

        /// <summary>
        /// Free the handle by calling back to the operating system.
        /// </summary>
        /// <returns>
        /// true if the handle is released successfully; otherwise, in the event of a catastrophic failure, false. In this case, it generates a ReleaseHandleFailed Managed Debugging Assistant.
        /// </returns>
        protected override bool ReleaseHandle()
        {
            // Runs only for a valid handle, at most once, through SafeHandle's release logic.
            return Kernel.UnsafeNativeMethods.CloseHandle(handle);
        }
    }

    /// <summary>
    /// Wrapper around .NET SafeHandle for thread handles managed by the operating system
    /// </summary>
    public class SafeThreadHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// The invalid handle value.
        /// </summary>
        public static readonly SafeThreadHandle InvalidHandle = new SafeThreadHandle();

        /// <summary>
        /// Internal constructor taking an OS handle to a thread.
        /// </summary>
        /// <param name="preexistingHandle">OS thread handle.</param>
        internal SafeThreadHandle(IntPtr preexistingHandle)
            : base(true)
        {
            // Takes ownership. Only one SafeHandle may wrap a given OS handle, or it would be
            // closed twice.
            SetHandle(preexistingHandle);
        }

        /// <summary>
        /// Internal constructor.
        /// </summary>
        internal SafeThreadHandle()
            : base(true)
        {
        }

        /// <summary>
        /// Free the handle by calling back to the operating system.
        /// </summary>
        /// <returns>
        /// true if the handle is released successfully; otherwise, in the event of a catastrophic failure, false. In this case, it generates a ReleaseHandleFailed Managed Debugging Assistant.
        /// </returns>
        protected override bool ReleaseHandle()
        {
            // Thread handles are closed with CloseHandle like process handles.
            return Kernel.UnsafeNativeMethods.CloseHandle(handle);
        }
    }

    /// <summary>
    /// Wrapper around .NET SafeHandle for find handles managed by the operating system
    /// </summary>
    internal class SafeFindHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// The invalid handle value.
        /// </summary>
        public static readonly new SafeFindHandle InvalidHandle = new SafeFindHandle();

        /// <summary>
        /// Internal constructor taking an OS handle to a find handle.
        /// </summary>
        /// <param name="preexistingHandle">OS find handle.</param>
        internal SafeFindHandle(IntPtr preexistingHandle)
            : base(true)
        {
            // Takes ownership of a search handle. It must be released with FindClose, not
            // CloseHandle.
            SetHandle(preexistingHandle);
        }

        /// <summary>
        /// Creates an invalid handle, typically filled in by marshalling from a native call.
        /// </summary>
        internal SafeFindHandle()
            : base(true)
        {
        }

        /// <summary>
        /// Free the handle by calling back to the operating system.
        /// </summary>
        /// <returns>
        /// true if the handle is released successfully; otherwise, in the event of a catastrophic failure, false. In this case, it generates a ReleaseHandleFailed Managed Debugging Assistant.
        /// </returns>
        protected override bool ReleaseHandle()
        {
            // Search handles have their own close function. CloseHandle would not release them.
            return Kernel.UnsafeNativeMethods.FindClose(handle);
        }
    }

    /// <summary>
    /// Wrapper around .NET SafeHandle for snapshot handles managed by the operating system
    /// </summary>
    internal class SafeSnapshotHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// The invalid handle value.
        /// </summary>
        public static readonly new SafeSnapshotHandle InvalidHandle = new SafeSnapshotHandle();

        /// <summary>
        /// Internal constructor taking an OS handle to a snapshot handle.
        /// </summary>
        /// <param name="preexistingHandle">OS snapshot handle.</param>
        internal SafeSnapshotHandle(IntPtr preexistingHandle)
            : base(true)
        {
            // Takes ownership of a snapshot handle, which is released with CloseHandle.
            SetHandle(preexistingHandle);
        }

        /// <summary>
        /// Creates an invalid handle, typically filled in by marshalling from a native call.
        /// </summary>
        internal SafeSnapshotHandle()
            : base(true)
        {
        }

        /// <summary>
        /// Free the handle by calling back to the operating system.
        /// </summary>
        /// <returns>
        /// true if the handle is released successfully; otherwise, in the event of a catastrophic failure, false. In this case, it generates a ReleaseHandleFailed Managed Debugging Assistant.
        /// </returns>
        protected override bool ReleaseHandle()
        {
            return Kernel.UnsafeNativeMethods.CloseHandle(handle);
        }
    }

    /// <summary>
    /// Wrapper around .NET SafeHandle for module handles managed by the operating system
    /// </summary>
    internal class SafeModuleHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// The invalid handle value.
        /// </summary>
        internal static readonly new SafeModuleHandle InvalidHandle = new SafeModuleHandle();

        /// <summary>
        /// Constructor taking an OS handle to a module handle.
        /// </summary>
        /// <param name="preexistingHandle">OS module handle.</param>
        public SafeModuleHandle(IntPtr preexistingHandle)
            : base(true)
        {
            // Takes ownership of a loaded module handle. Releasing this wrapper decrements the
            // module's load count.
            SetHandle(preexistingHandle);
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public SafeModuleHandle()
            : base(true)
        {
        }

        /// <summary>
        /// Free the handle by calling back to the operating system.
        /// </summary>
        /// <returns>
        /// true if the handle is released successfully; otherwise, in the event of a catastrophic failure, false. In this case, it generates a ReleaseHandleFailed Managed Debugging Assistant.
        /// </returns>
        protected override bool ReleaseHandle()
        {
            // Modules are released with FreeLibrary, which can unload the module once its load
            // count reaches zero.
            return Kernel.UnsafeNativeMethods.FreeLibrary(handle);
        }
    }
}
