/*
 * Specializes the out-of-process pane for profiler project documents with the .prfproj extension.
 * Dirty checks, loading and saving go to the connected ProjectService, keyed by window id. When
 * that service is missing they fall back to not dirty, a completed task and false. It also
 * supplies the remote window type, the factory guid and the format list text, and gives the shell
 * an empty selection when the pane is initialized.
 */
using System;
using System.Resources;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;

using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

using GaltaVan.Diagnostics;
using GaltaVan.Profiler.VsIntegration.OutOfProc;

namespace GaltaVan.Profiler.VsIntegration
{
    /// <summary>
    /// A pane with document editing support.
    /// </summary>
	[ComVisible(true)]
	public sealed class ProjectEditorPane : OutOfProcWindowPane
	{
        private static readonly ILogger dbgLogger = LoggerManager.GetLogger("-GaltaVan.NetMemProfiler.VsIntegration.ProjectEditorPane");

        /// <summary>
        /// The single format index, matching the 0 that InitNew accepts and GetCurFile reports.
        /// </summary>
        public const uint myFormat = 0;
		public const string myExtension = ".prfproj";

        SelectionContainer selectionContainer = new SelectionContainer();

        ITrackSelection trackSelection;
        

        internal ProjectEditorPane(MemProfilerVsPackage package, IOutOfProcConnector outOfProcConnector,
             IOutOfProcHostWindowManager windowManager, OutOfProcWindowId windowId, ReentrantSyncContext syncContext,
             string documentMoniker, bool isEmptyDocument)
            : base(package, outOfProcConnector, windowManager, windowId, syncContext, documentMoniker, isEmptyDocument)
		{
        }

        protected override bool IsDocumentDirty
        {
            get
            {
                var psi = this.ConnectedServices?.ProjectService;
                
                // Without a project service, as after Cleanup, the document counts as clean.
                if (psi == null)
                    return false;

                return psi.IsProjectDirty(this.Host.WindowId);
            }
        }

        protected override Task LoadDocumentAsync( string filePath )
        {
            var psi = this.ConnectedServices?.ProjectService;
            // A missing service yields a completed Task<bool> with false, so the caller gets a
            // task that does not fault.
            return psi?.LoadProjectAsync( this.Host.WindowId, filePath ) ?? Task.FromResult( false );
        }

        protected override bool SaveDocument( string filePath )
        {
            var psi = this.ConnectedServices?.ProjectService;
            // Runs through the reentrant sync context; a null result becomes false, which makes
            // Save return E_FAIL.
            return this.SyncContext.CallReentrantValue( psi, s => s.SaveProject( WindowId, filePath ) ) ?? false;
        }

        public override string DefaultExtension
        {
            get { return myExtension; }
        }

        protected override string DefaultCaption
        {
            get
            {
                return "Profiler project";
            }
        }

        protected override Guid FactoryId
        {
            get
            {
                return ProjectEditorFactory.ProjectEditorFactoryGuid;
            }
        }

        #region WindowPane Properties

        protected override void Initialize()
        {
            base.Initialize();
            // The shell's selection tracker receives a container with no selectable or selected
            // objects, so nothing from this pane appears as selected.
            this.trackSelection = (ITrackSelection)this.GetService(typeof(STrackSelection));
            selectionContainer.SelectableObjects = null;
            selectionContainer.SelectedObjects = null;
            this.trackSelection.OnSelectChange(selectionContainer);
            this.trackSelection.OnSelectChange(selectionContainer);
        }

        protected override string DocumentWindowType
        {
            get { return "ProfilerProject"; }
        }

        #endregion

        #region WindowPane overridden methods

        protected override void OnClose()
        {
            base.OnClose();
        }

        protected override void Cleanup()
        {
            base.Cleanup();
        }
        #endregion

        #region IOleCommandTarget Members

        /// <summary>
        /// Returns success without changing any command flags.
        /// </summary>
        public int QueryStatus(ref Guid guidCmdGroup, uint cCmds,
			OLECMD[] prgCmds, IntPtr pCmdText)
        {
			return VSConstants.S_OK;
		}

		/// <summary>
		/// This pane executes no commands.
		/// </summary>
		public int Exec(ref Guid guidCmdGroup, uint nCmdID,
			uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
		{
			return VSConstants.E_NOTIMPL;
		}

		#endregion

		#region IPersistFileFormat Implementation


        protected override string GetFormatList()
        {
            // Builds the description, a newline, the filter pattern and two newlines, for example
            // "... Project (*.prfproj)\n*.prfproj\n\n".
            return string.Format( ".NET Memory Profiler Project (*{0}){1}*{0}{1}{1}", myExtension, '\n' );
        }


		#endregion

	}
}
