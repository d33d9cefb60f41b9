using GaltaVan.Diagnostics;
using GaltaVan.Profiler.VsIntegration.OutOfProc;
using System;
using System.Runtime.InteropServices;
using Guid = System.Guid;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;

namespace GaltaVan.Profiler.VsIntegration
{
	[Guid(SessionEditorFactoryGuidString)]
	public class SessionEditorFactory : IVsEditorFactory
	{
        #region Constants        
        /// <summary>
        /// Name prefix and format for placeholder session files. For example, a format argument of
        /// 3 yields "__NMP__3.prfsession".
        /// </summary>
        internal const string EmptySessionFilePrefix = "__NMP__";

        internal const string EmptySessionFileFormat = "__NMP__{0}.prfsession";

		public static readonly Guid SessionEditorFactoryGuid = new Guid(SessionEditorFactoryGuidString);

		public static readonly Guid SessionEditorGuid = GuidList.SessionEditorGuid;

        private static readonly ILogger dbgLogger = LoggerManager.GetLogger("GaltaVan.NetMemProfiler.VsIntegration.SessionEditorFactory");

		private readonly MemProfilerVsPackage package;

		private readonly OutOfProc.IOutOfProcConnector outOfProcConnector;

		private readonly OutOfProc.IOutOfProcHostWindowManager windowManager;
		#endregion

		public const string SessionEditorFactoryGuidString = "B3EEC10E-D4FF-4DA0-8734-EE3E4859022C";

		private Microsoft.VisualStudio.OLE.Interop.IServiceProvider vsServiceProvider;

		internal SessionEditorFactory(MemProfilerVsPackage package, OutOfProc.IOutOfProcConnector outOfProcConnector, OutOfProc.IOutOfProcHostWindowManager windowManager)
		{
             dbgLogger.Info("SessionEditorFactory ctor.");
			this.package = package;
			this.outOfProcConnector = outOfProcConnector;
			this.windowManager = windowManager;
		}

		public int SetSite(Microsoft.VisualStudio.OLE.Interop.IServiceProvider psp)
		{
			this.vsServiceProvider = psp;
			return VSConstants.S_OK;
		}

		public int MapLogicalView(ref Guid rguidLogicalView, out string pbstrPhysicalView)
		{
			// A null physical view means only the primary view is supported, whatever logical view
			// is requested.
			pbstrPhysicalView = null;
			return VSConstants.S_OK;
		}

		public int Close()
		{
			return VSConstants.S_OK;
		}

        /// <summary>
        /// Creates the editor instance.
        /// </summary>
        /// <param name="grfCreateDoc">Flags used that control the creation of a document instance.</param>
        /// <param name="pszMkDocument">The moniker for the file that is to be created in an editor. The value is null for untitled files.</param>
        /// <param name="pszPhysicalView">The type of view; only used if the grfCreateDoc parameter includes the CDW_createNewFile flag.</param>
        /// <param name="itemid">The selected file from the pvHier parameter.</param>
        /// <param name="punkDocDataExisting">The IUnknown interface of a DocData object for an existing document.</param>
        /// <param name="ppunkDocView">The IUnknown interface of the newly created document view.</param>
        /// <param name="pbstrEditorCaption">The caption on the title tab window.</param>
        /// <param name="pguidCmdUI">The identifier of IVsEditorFactory that implements this interface.</param>
        /// <param name="pgrfCDW">Flags used to specify if the IsDirty and ReadOnly flags are set.</param>
        /// <remarks>
        /// https://docs.microsoft.com/en-us/windows/desktop/api/objbase/nn-objbase-iserviceprovider
        /// </remarks>
        public int CreateEditorInstance(uint grfCreateDoc, string pszMkDocument, string pszPhysicalView, IVsHierarchy pvHier, uint itemid, IntPtr punkDocDataExisting, out IntPtr ppunkDocView, out IntPtr ppunkDocData, out string pbstrEditorCaption, out Guid pguidCmdUI, out int pgrfCDW)
        {
            ppunkDocView = IntPtr.Zero;
            ppunkDocData = IntPtr.Zero;
            pguidCmdUI = Guid.Empty;
            pgrfCDW = 0;
            pbstrEditorCaption = null;

            // The flags must include CEF_OPENFILE or CEF_SILENT; any other creation request is
            // rejected.
            if ((grfCreateDoc & (VSConstants.CEF_OPENFILE | VSConstants.CEF_SILENT)) == 0)
            {
                // This editor only handles new windows for new or existing files editing.
                return VSConstants.E_INVALIDARG;
            }

            // The editor does not handle the creation of an associated existing document data object.
            if (punkDocDataExisting != IntPtr.Zero)
            {
                // Returning VS_E_INCOMPATIBLEDOCDATA tells the shell that this editor cannot
                // attach to already-open document data. The shell then does not pair it with
                // another editor's buffer.
                return VSConstants.VS_E_INCOMPATIBLEDOCDATA;
            }

            // Create the editor.
            EditorPane2 editorPane = new EditorPane2(package, outOfProcConnector, windowManager, OutOfProc.OutOfProcWindowId.Empty, package.ReentrantSyncContext, pszMkDocument, (grfCreateDoc & VSConstants.CEF_OPENASNEW) != 0);
            editorPane.Init();

            //Create and return IUnknown instances for the doc view and for the doc data.
            ppunkDocView = Marshal.GetIUnknownForObject(editorPane);
            // The same pane serves as both view and document data, so each returned pointer is a
            // separate reference on one object.
            ppunkDocData = Marshal.GetIUnknownForObject(editorPane);
            pbstrEditorCaption = "";
            pguidCmdUI = SessionEditorGuid;

            return VSConstants.S_OK;
        }
	}
}
