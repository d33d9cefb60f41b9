/*
 * Declares COM interop definitions: IVsAppId, an IUnknown-based interface with property getters
 * and setters keyed by int ids, a marker interface SVsAppId carrying the same Guid for service
 * lookup, and enums for load results and product SKU and sub-SKU editions. Every IVsAppId method
 * keeps its native signature, so results arrive as int HRESULT codes rather than exceptions.
 */
namespace Microsoft.VisualStudio.ProjectSystem.VS.Interop {
    using System;
    using System.Runtime.InteropServices;
    using System.Runtime.CompilerServices;
    using System.Diagnostics.CodeAnalysis;
    
    
    [Guid("1EAA526A-0898-11d3-B868-00C04F79F802")]
    [InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    public interface IVsAppId {
        
        /// <summary>
        /// With PreserveSig a failure comes back as the return value instead of being thrown, so
        /// each caller has to test the int.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int SetSite(
                    [MarshalAs(UnmanagedType.Interface)] [In] Microsoft.VisualStudio.OLE.Interop.IServiceProvider pSP);
        
        /// <summary>
        /// UnmanagedType.Struct marshals pvar as a VARIANT, so the object received is whatever type
        /// that variant held.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetProperty(
                        [In] int propid, 
                        [MarshalAs(UnmanagedType.Struct)] out object pvar);
        
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int SetProperty(
                        [In] int propid, 
                        [In] [MarshalAs(UnmanagedType.Struct)] object var);
        
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetGuidProperty(
                            [In] int propid, 
                            [Out] out System.Guid guid);
        
        /// <summary>
        /// rguid is passed by ref, so the Guid crosses as a pointer rather than being copied by
        /// value.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int SetGuidProperty(
                            [In] int propid, 
                            [In] ref System.Guid rguid);
        
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Initialize();
    }

    /// <summary>
    /// The service type under which IVsAppId is offered; it shares IVsAppId's Guid.
    /// </summary>
    [Guid("1EAA526A-0898-11d3-B868-00C04F79F802")]
    public interface SVsAppId {
    }
    
    /// <summary>
    /// Members are distinct bits with 8 unused, so results combine, e.g. Allowed | ExternalPackage
    /// = 34.
    /// </summary>
    [Flags()]
    internal enum AppidLoadResult {
        
        Failed = 1,
        
        Allowed = 2,
        
        Skipped = 4,
        
        InternalPackage = 16,
        
        ExternalPackage = 32,
    }

    public enum VSASubSKUEdition {
        
        None = 0,
        
        VC = 1,
        
        VB = 2,
        
        CSharp = 4,
        
        Architect = 8,
        
        IDE = 16,
        
        JSharp = 32,
        
        Web = 64,
        
        Developer = 128,
        
        Test = 256,
        
        TFC = 512,
        
        Data = 1024,
        
        VSLS = 2048,
        
        Phone = 4096,
        
        SQLTools = 8192,
        
        VSWin = 16384,
        
        VSWinDesktop = 32768,

        /// <summary>
        /// Architect | Developer | Test = 8 + 128 + 256 = 392; the other members are single bits
        /// even though the enum has no [Flags] attribute.
        /// </summary>
        Team_Suite = Architect | Developer | Test
    }
    
    public enum VSASKUEdition {

        None = 0,

        Standard = 1000,

        Professional = 2000,

        AcademicStudent = 2100,

        /// <summary>
        /// AcademicProfessional shares 2100 with AcademicStudent, so the two compare equal and
        /// ToString of 2100 may return either name.
        /// </summary>
        AcademicProfessional = 2100,

        Book = 2400,

        DownloadTrial = 2500,

        Enterprise = 3000,

        /// <summary>
        /// Members are not in numeric order: Express at 500 is the lowest nonzero value and SQL at
        /// 9192 the highest.
        /// </summary>
        Express = 500,

        VSTO = 1500,

        BizApps = 1600,

        Community = 1800,
        
        TeamExplorer = 1400,
        
        SQL = 9192,
    }
}
