namespace Microsoft.VisualStudio.Shell.Interop {
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;
    using System.Runtime.CompilerServices;
    using Microsoft.VisualStudio;





    /// <summary>
    /// The type-equivalence identifier ties this local copy to the shell type of the same name, so
    /// the layout must match it field for field.
    /// </summary>
    [TypeIdentifier("2D19180A-E07A-4AB3-8E9A-D71A217CEC78", "Microsoft.VisualStudio.Shell.Interop.VsDebugTargetProcessInfo")]
    [StructLayout(LayoutKind.Sequential, Pack=8)]
    public struct VsDebugTargetProcessInfo {
        
        public uint dwProcessId;
        
        public Microsoft.VisualStudio.OLE.Interop.FILETIME creationTime;
    }
    
    [TypeIdentifier("89304C43-8901-444E-A12A-A6126883BB09", "Microsoft.VisualStudio.Shell.Interop.VsAppPackagePlatform")]
    public enum VsAppPackagePlatform {
        
        APPPLAT_WindowsAppx = 0,
        
        APPPLAT_WindowsPhoneXAP = 1,
    }

    /// <summary>
    /// Pack=8 with BStr strings: the layout must match the native struct, and the field order
    /// cannot change.
    /// </summary>
    [TypeIdentifier("89304C43-8901-444E-A12A-A6126883BB09", "Microsoft.VisualStudio.Shell.Interop.VsAppPackageLaunchInfo")]
    [StructLayout(LayoutKind.Sequential, Pack=8)]
    public struct VsAppPackageLaunchInfo {
        
        [MarshalAs(UnmanagedType.BStr)]
        public string PackageMoniker;
        
        [MarshalAs(UnmanagedType.BStr)]
        public string AppUserModelID;
        
        public VsAppPackagePlatform AppPlatform;
    }
    
    /// <summary>
    /// Sequential layout mirrors the native launch structure, so fields must not be reordered,
    /// added or removed.
    /// </summary>
    [TypeIdentifier("89304C43-8901-444E-A12A-A6126883BB09", "Microsoft.VisualStudio.Shell.Interop.VsDebugTargetInfo4")]
    [StructLayout(LayoutKind.Sequential, Pack=8)]
    public struct VsDebugTargetInfo4 {
        
        public uint dlo;
        
        public uint LaunchFlags;
        
        [MarshalAs(UnmanagedType.BStr)]
        public string bstrRemoteMachine;
        
        [MarshalAs(UnmanagedType.BStr)]
        public string bstrExe;
        
        [MarshalAs(UnmanagedType.BStr)]
        public string bstrArg;
        
        [MarshalAs(UnmanagedType.BStr)]
        public string bstrCurDir;
        
        [MarshalAs(UnmanagedType.BStr)]
        public string bstrEnv;
        
        public uint dwProcessId;
        
        /// <summary>
        /// Raw pointer that the marshaller passes through unchanged; the caller owns whatever it
        /// points to.
        /// </summary>
        public System.IntPtr pStartupInfo;
        
        public System.Guid guidLaunchDebugEngine;
        
        /// <summary>
        /// Count of entries at pDebugEngines, which is a raw pointer and is not marshalled as an
        /// array.
        /// </summary>
        public uint dwDebugEngineCount;
        
        public System.IntPtr pDebugEngines;
        
        public System.Guid guidPortSupplier;
        
        [MarshalAs(UnmanagedType.BStr)]
        public string bstrPortName;
        
        [MarshalAs(UnmanagedType.BStr)]
        public string bstrOptions;
        
        /// <summary>
        /// An int flag rather than bool, so it has the width of a native BOOL.
        /// </summary>
        public int fSendToOutputWindow;
        
        [MarshalAs(UnmanagedType.IUnknown)]
        public object pUnknown;
        
        public System.Guid guidProcessLanguage;
        
        public VsAppPackageLaunchInfo AppPackageLaunchInfo;
        
        [MarshalAs(UnmanagedType.Interface)]
        public IVsHierarchy project;
    }
    
    [TypeIdentifier("257B63FA-8388-4FEB-9DB8-3DB22F4405DE", "Microsoft.VisualStudio.Shell.Interop.IAsyncServiceProvider")]
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("257B63FA-8388-4FEB-9DB8-3DB22F4405DE")]
    public interface IAsyncServiceProvider {
        
        /// <summary>
        /// Not PreserveSig, so a failed HRESULT comes back as an exception.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Microsoft.VisualStudio.Shell.Interop.IVsTask QueryServiceAsync([In] ref System.Guid guidService);
    }
    
    [TypeIdentifier("E8E8300A-C63F-423F-B596-29308CA0AB4C", "Microsoft.VisualStudio.Shell.Interop.IVsCommonMessagePumpFactory")]
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("E8E8300A-C63F-423F-B596-29308CA0AB4C")]
    public interface IVsCommonMessagePumpFactory {
        
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int CreateInstance([MarshalAs(UnmanagedType.Interface)] out IVsCommonMessagePump ppIVsCommonMessagePump);
    }
    
    [TypeIdentifier("FB3B20F4-9C8E-454A-984B-B1334F790541", "Microsoft.VisualStudio.Shell.Interop.IVsCommonMessagePump")]
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("FB3B20F4-9C8E-454A-984B-B1334F790541")]
    public interface IVsCommonMessagePump {
        
        /// <summary>
        /// SizeParamIndex=1 takes the array length from cHandles, so cHandles must not exceed
        /// rgHandles.Length.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int ModalWaitForObjects([In] [MarshalAs(UnmanagedType.LPArray, SizeParamIndex=1)] System.IntPtr[] rgHandles, [In] uint cHandles, out uint pdwWaitResult);
        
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
        
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int SetUIElementSite([In] [MarshalAs(UnmanagedType.Interface)] Microsoft.VisualStudio.OLE.Interop.IServiceProvider pSP);
    }
    
    [TypeIdentifier("AD9A00F2-AC5B-4A49-94B7-17CC3CE1A46A", "Microsoft.VisualStudio.Shell.Interop.IVsUIWin32Element")]
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("AD9A00F2-AC5B-4A49-94B7-17CC3CE1A46A")]
    public interface IVsUIWin32Element {
        
        /// <summary>
        /// The native handle is returned through pHandle; the HRESULT is the return value.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int Create(System.IntPtr parent, out System.IntPtr pHandle);
        
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int Destroy();
        
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int GetHandle(out System.IntPtr pHandle);
        
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int ShowModal(System.IntPtr parent, out int pDlgResult);
    }
    
    [TypeIdentifier("8548668A-F63A-46BB-A3BD-5D053229820A", "Microsoft.VisualStudio.Shell.Interop.IVsDebugger4")]
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("8548668A-F63A-46BB-A3BD-5D053229820A")]
    public interface IVsDebugger4 {
        
        /// <summary>
        /// Both arrays are sized by DebugTargetCount, so pLaunchResults must hold at least that
        /// many entries before the call.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void LaunchDebugTargets4([In] uint DebugTargetCount, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex=0), In] VsDebugTargetInfo4[] pDebugTargets, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex=0), Out] VsDebugTargetProcessInfo[] pLaunchResults);
    }
    
    [TypeIdentifier("7666C707-8B4B-461C-B555-348C94CB79DF", "Microsoft.VisualStudio.Shell.Interop.IVsQueryDebuggableProjectCfg2")]
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("7666C707-8B4B-461C-B555-348C94CB79DF")]
    public interface IVsQueryDebuggableProjectCfg2 {
        
        /// <summary>
        /// Only rgDebugTargetInfo is sized by cTargets. pcActual has no size index and can be
        /// omitted.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void QueryDebugTargets([In] uint grfLaunch, [In] uint cTargets, [Out] [MarshalAs(UnmanagedType.LPArray, SizeParamIndex=1)] VsDebugTargetInfo4[] rgDebugTargetInfo, [Out] [Optional] [MarshalAs(UnmanagedType.LPArray)] uint[] pcActual);
    }
}
