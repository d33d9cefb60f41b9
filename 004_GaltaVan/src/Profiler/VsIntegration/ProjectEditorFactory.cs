/*
 * Creates project editor panes for the shell. CreateEditorInstance checks the creation flags,
 * builds a ProjectEditorPane with no remote window yet, calls Init to start connecting it, and
 * returns that one pane as both document view and document data. The package, connector and window
 * manager are fixed at construction and shared by every pane it creates.
 */
using System;
using System.Runtime.InteropServices;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;

namespace GaltaVan.Profiler.VsIntegration
{
    /// <summary>
    /// Factory for creating out of proc project editor panes.
    /// </summary>
    [Guid( ProjectEditorFactoryGuidString )]
    public class ProjectEditorFactory : IVsEditorFactory
    {
        /// <summary>
        /// The same guid is the class attribute and the factory id that project panes report from
        /// GetClassID.
        /// </summary>
        public const string ProjectEditorFactoryGuidString = "3020F44A-8468-4FE3-9645-23CE6D4CB399";

        public static readonly Guid ProjectEditorFactoryGuid = new Guid(ProjectEditorFactoryGuidString);

        private static readonly GaltaVan.Diagnostics.ILogger dbgLogger = GaltaVan.Diagnostics.LoggerManager.GetLogger( "GaltaVan.Profiler.VsIntegration.ProjectEditorFactory" );

        readonly MemProfilerVsPackage package;
        readonly OutOfProc.IOutOfProcConnector outOfProcConnector;
        readonly OutOfProc.IOutOfProcHostWindowManager windowManager;
        Microsoft.VisualStudio.OLE.Interop.IServiceProvider vsServiceProvider = null;

        internal ProjectEditorFactory( MemProfilerVsPackage package, OutOfProc.IOutOfProcConnector outOfProcConnector,
            OutOfProc.IOutOfProcHostWindowManager windowManager )
        {
            dbgLogger.Info( "ProjectEditorFactory ctor." );
            this.package = package;
            this.outOfProcConnector = outOfProcConnector;
            this.windowManager = windowManager;
        }

        public int SetSite( Microsoft.VisualStudio.OLE.Interop.IServiceProvider psp )
        {
            this.vsServiceProvider = psp;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Every logical view maps to the default, null physical view.
        /// </summary>
        public int MapLogicalView( ref Guid rguidLogicalView, out string pbstrPhysicalView )
        {
            pbstrPhysicalView = null;
            return VSConstants.S_OK;
        }

        public int Close()
        {
            return VSConstants.S_OK;
        }

        public int CreateEditorInstance( uint grfCreateDoc, string pszMkDocument, string pszPhysicalView,
                                              IVsHierarchy pvHier, uint itemid, IntPtr punkDocDataExisting,
                                              out IntPtr ppunkDocView, out IntPtr ppunkDocData, out string pbstrEditorCaption,
                                              out Guid pguidCmdUI, out int pgrfCDW )
        {
            // Initialize to null
            ppunkDocView = IntPtr.Zero;
            ppunkDocData = IntPtr.Zero;
            pguidCmdUI = Guid.Empty;
            pgrfCDW = 0;
            pbstrEditorCaption = null;

            // Validate inputs
            if( (grfCreateDoc & (VSConstants.CEF_OPENFILE | VSConstants.CEF_SILENT)) == 0 )
            {
                // Requests with neither CEF_OPENFILE nor CEF_SILENT set are rejected.
                return VSConstants.E_INVALIDARG;
            }
            // Existing doc data cannot be reused, because each pane serves as its own doc data.
            if( punkDocDataExisting != IntPtr.Zero )
            {
                return VSConstants.VS_E_INCOMPATIBLEDOCDATA;
            }

            // CEF_OPENASNEW marks an empty document, whose moniker the pane's Load then treats as
            // already loaded.
            var pane = new ProjectEditorPane( this.package, this.outOfProcConnector, this.windowManager,
                OutOfProc.OutOfProcWindowId.Empty, this.package.ReentrantSyncContext,
                pszMkDocument, ((grfCreateDoc & VSConstants.CEF_OPENASNEW) != 0) );

            // Init must follow construction, or the pane never connects or creates its remote
            // window.
            pane.Init();

            // Both out pointers refer to the same pane, each with its own reference from
            // GetIUnknownForObject.
            ppunkDocView = Marshal.GetIUnknownForObject( pane );
            ppunkDocData = Marshal.GetIUnknownForObject( pane );
            pbstrEditorCaption = "";  // By returning blank, the name of the file is used.

            return VSConstants.S_OK;
        }
    }
}
