/*
 * Declares a COM interface called through IUnknown vtable slots, so method order must match the
 * native definition; its methods take process ids, window handles and GUIDs, or hand back raw
 * pointers.
 */
using System;
using System.Runtime.InteropServices;

namespace GaltaVan.Profiler.VsIntegration
{
    [ComImport]
    [Guid( "08EAF399-8910-4084-B64D-BC52191A97CF" )]
    [InterfaceType( ComInterfaceType.InterfaceIsIUnknown )]
    public interface IVsAccess
    {
        void CoCreateInstance( Guid pClsId, ref Guid pIid, out IntPtr ppUnknown );

        void GetProcInfo( uint procId, out IntPtr pHandle, out long pFnDebuggerExchangeEntryPoint );

        void ShowInstanceInfo( IntPtr hWnd, uint procId, uint instanceNo );

        void RegisterProxies();

        /// <summary>
        /// The string comes back as a COM BSTR, which interop converts and frees.
        /// </summary>
        string GetLocalRegistryRoot();

        void OnBreak( uint procId );

        void OnContinue( uint procId );

        void OnContinueForEval( uint procId );
    }
}
