/*
 * Declares embedded COM interfaces for a modal message pump and its factory, and for UI panes
 * backed by native windows. Each is ComImport with a TypeIdentifier, so the runtime treats it as
 * equivalent to any type with the same identifier and Guid. Every method is runtime-implemented
 * with PreserveSig, so it returns its HRESULT as an int that the caller must check. A pump is
 * obtained from IVsCommonMessagePumpFactory.CreateInstance and then offers a handle wait plus
 * title and text setters.
 */
namespace Microsoft.VisualStudio.Shell.Interop {
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;
    using System.Runtime.CompilerServices;
    using Microsoft.VisualStudio;





    [TypeIdentifier("E8E8300A-C63F-423F-B596-29308CA0AB4C", "Microsoft.VisualStudio.Shell.Interop.IVsCommonMessagePumpFactory")]
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("E8E8300A-C63F-423F-B596-29308CA0AB4C")]
    public interface IVsCommonMessagePumpFactory {
        
        /// <summary>
        /// The pump comes back through the out parameter, so check the returned int before using
        /// ppIVsCommonMessagePump.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int CreateInstance([MarshalAs(UnmanagedType.Interface)] out IVsCommonMessagePump ppIVsCommonMessagePump);
    }
    
    [TypeIdentifier("FB3B20F4-9C8E-454A-984B-B1334F790541", "Microsoft.VisualStudio.Shell.Interop.IVsCommonMessagePump")]
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("FB3B20F4-9C8E-454A-984B-B1334F790541")]
    public interface IVsCommonMessagePump {
        
        /// <summary>
        /// SizeParamIndex=1 ties the array to cHandles, the second parameter, as its element count;
        /// keep them in step, e.g. three handles with cHandles 3. The outcome of the wait comes
        /// back in pdwWaitResult, separate from the returned HRESULT.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int ModalWaitForObjects([In] [MarshalAs(UnmanagedType.LPArray, SizeParamIndex=1)] System.IntPtr[] rgHandles, [In] uint cHandles, out uint pdwWaitResult);
        
        /// <summary>
        /// LPWStr marshals the text as a pointer to a null-terminated UTF-16 string.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int SetWaitText([In] [MarshalAs(UnmanagedType.LPWStr)] string pszWaitText);
        
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int SetWaitTitle([In] [MarshalAs(UnmanagedType.LPWStr)] string pszWaitTitle);
    }
    
    [TypeIdentifier("D5083078-66C7-4047-B101-62A5F7997EC5", "Microsoft.VisualStudio.Shell.Interop.IVsUIElementPane")]
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("D5083078-66C7-4047-B101-62A5F7997EC5")]
    public interface IVsUIElementPane {
        
        /// <summary>
        /// The site arrives as an IServiceProvider interface pointer through the same PreserveSig
        /// convention.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int SetUIElementSite([In] [MarshalAs(UnmanagedType.Interface)] Microsoft.VisualStudio.OLE.Interop.IServiceProvider pSP);
    }
    
    /// <summary>
    /// Window handles cross as IntPtr, so they match pointer size in both 32- and 64-bit processes.
    /// </summary>
    [TypeIdentifier("AD9A00F2-AC5B-4A49-94B7-17CC3CE1A46A", "Microsoft.VisualStudio.Shell.Interop.IVsUIWin32Element")]
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("AD9A00F2-AC5B-4A49-94B7-17CC3CE1A46A")]
    public interface IVsUIWin32Element {
        
        /// <summary>
        /// Takes the parent window handle and returns the created handle through pHandle; GetHandle
        /// returns a handle through the same kind of out IntPtr.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int Create(System.IntPtr parent, out System.IntPtr pHandle);
        
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int Destroy();
        
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int GetHandle(out System.IntPtr pHandle);
        
        /// <summary>
        /// Yields two results: the HRESULT as return value and the dialog's own result code in
        /// pDlgResult.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int ShowModal(System.IntPtr parent, out int pDlgResult);
    }
}
