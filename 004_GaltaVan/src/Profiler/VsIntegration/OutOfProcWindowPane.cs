/*
 * Hosts a document whose UI runs in a separate process inside a Visual Studio window frame, and
 * serves the shell as both document view and document data. The constructor records the moniker
 * and creates the host, and Init must be called next: it subscribes to connection loss, fetches
 * the connected services and starts BeginCreateOutOfProcWindow. That method obtains a window id,
 * handle and caption asynchronously and registers the host with the window manager. Requests that
 * arrive before the window id exists are parked in pendingLoadDocumentFilePath and pendingIsActive
 * and replayed once the window connects. Shell persistence calls are relayed to abstract members
 * that subclasses implement, and connection loss or disposal runs Cleanup to unhook and null the
 * shared state.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

using HWND = System.IntPtr;
using IServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

using GaltaVan.Diagnostics;
using GaltaVan.Threading;

using GaltaVan.Profiler.NetProfilerCOM;
using GaltaVan.Profiler.VsIntegration.OutOfProc;


namespace GaltaVan.Profiler.VsIntegration
{
    /// <summary>
    /// A pane with document editing support.
    /// </summary>
    [SuppressMessage("Microsoft.Usage", "CA2213:DisposableFieldsShouldBeDisposed", Justification = "Fields are disposed in Cleanup-method, but the rule doesn't detect it")]
    public abstract class OutOfProcWindowPane : WindowPane,
		IVsWindowFrameNotify, IVsWindowFrameNotify2, IOleCommandTarget,
		IVsPersistDocData2, IPersistFileFormat, IVsPersistDocData
	{
        private static readonly ILogger dbgLogger = LoggerManager.GetLogger("-GaltaVan.NetMemProfiler.VsIntegration.OutOfProcWindowPane");

        protected abstract string DefaultCaption { get; }

        /// <summary>
        /// Reported as the class id by IPersist.GetClassID, and through it by
        /// IPersistFileFormat.GetClassID and GetGuidEditorType.
        /// </summary>
        protected abstract Guid FactoryId { get; }

        /// <summary>
        /// Information of the privately supported document formats.
        /// </summary>
        /// <returns>File format list.</returns>
        protected abstract string GetFormatList();

        /// <summary>
        /// The default extension of the main document.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2213:DisposableFieldsShouldBeDisposed", Justification = "Fields are disposed in Cleanup-method, but the rule doesn't detect it")]
        [SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", MessageId = "Default")]
        public abstract string DefaultExtension { get; }

        /// <summary>
        /// Carries reentrant synchronous calls to the remote side, such as PrepareClose in OnClose
        /// and the subclass save call.
        /// </summary>
        internal ReentrantSyncContext SyncContext { get; private set; }

        /// <summary>
        /// Completes with the window id in one of two places: at once in the constructor when an id
        /// is supplied, or after CreateWindowAsync in BeginCreateOutOfProcWindow. It faults if
        /// window creation throws first. RunContinuationsAsynchronously keeps awaiters of
        /// GetWindowIdAsync from running inline inside SetResult.
        /// </summary>
        TaskCompletionSource<OutOfProcWindowId> windowIdCompletionSource = 
            new TaskCompletionSource<OutOfProcWindowId>(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// Null until Init fetches it and null again after Cleanup, which is why callers reach it
        /// through null-conditional access.
        /// </summary>
        internal OutOfProcServices ConnectedServices { get; private set; }

        protected MemProfilerVsPackage Package { get; private set; }

        /// <summary>
        /// OutOfProcWindowId.Empty means the remote window does not exist yet; loading, activation
        /// and dirty checks are deferred or skipped while it is empty.
        /// </summary>
        internal OutOfProcWindowId WindowId { get; private set; }

        private bool isDisposed;

        private IOutOfProcHostWindowManager windowManager;

        private IOutOfProcConnector outOfProcConnector;

        private IExceptionHandler exceptionHandler;

        /// <summary>
        /// Last activation state from OnShow that has not yet reached the remote window;
        /// UpdateActivated sets it back to null only after forwarding succeeds.
        /// </summary>
        private bool? pendingIsActive;

        // Monikers are files URIs
        private string emptyFileMoniker; 
        /// <summary>
        /// Holds either a file path or a plain caption; SetMoniker compares against it to skip
        /// unchanged updates, and Caption returns it.
        /// </summary>
        private string monikerOrCaption;
        /// <summary>
        /// The moniker registered with the shell for this frame; NotifyDocDirty looks it up in the
        /// running document table and does nothing while it is empty.
        /// </summary>
        private string currMoniker;

        /// <summary>
        /// Empty for caption-only documents and set to null by Cleanup; Load and SaveDocData test
        /// for both states.
        /// </summary>
        private string fileName = String.Empty;

        /// <summary>
        /// A load requested before the window id was known; OnWindowConnected consumes and clears
        /// it, and IsDirty reports clean while it is set.
        /// </summary>
        private string pendingLoadDocumentFilePath;

        /// <summary>
        /// Changed only through SetDocDataReadOnly and reported back by IsDocDataReadOnly.
        /// </summary>
        private bool isReadonly;

        /// <summary>
        /// Created in PrivateInit, handed to the shell as Content, and disposed and nulled in
        /// Dispose.
        /// </summary>
        internal OutOfProcWindowHost Host { get; private set; }

        /// <summary>
        /// Builds the pane without a connection; Init must be called afterwards to reach the
        /// out-of-process services and create the remote window.
        /// </summary>
        internal OutOfProcWindowPane(MemProfilerVsPackage package, IOutOfProcConnector outOfProcConnector,
            IOutOfProcHostWindowManager windowManager, OutOfProcWindowId windowId,
            ReentrantSyncContext syncContext, string documentMoniker, bool isEmptyDocument ) : base(null)
        {
            ArgumentChecker.NotNull(syncContext, "syncContext");

            this.WindowId = windowId;
            // A supplied id completes the id task immediately, so GetWindowIdAsync does not wait
            // and BeginCreateOutOfProcWindow skips creating a window.
            if( windowId != OutOfProcWindowId.Empty )
            {
                this.windowIdCompletionSource.SetResult(windowId);
            }

            this.SyncContext = syncContext;

            this.PrivateInit( package, outOfProcConnector, windowManager, documentMoniker, isEmptyDocument );
        }

        /// <summary>
        /// Performs additional initialization of the profiler document.
        /// </summary>
        protected internal void Init()
        {
            // The event is hooked before the services are fetched, so a loss reported during or
            // after the fetch still reaches HandleConnectionLost; Cleanup removes the handler.
            this.outOfProcConnector.ConnectionLost += this.OutOfProcConnector_ConnectionLost;

            ConnectedServices = this.outOfProcConnector.GetConnectedServices();

            // A null service set means there is no connection: the pane is cleaned up, the host is
            // told, and no window is created.
            if( ConnectedServices == null )
            {
                this.HandleConnectionLost();
                return;
            }
            // Not awaited, so Init returns before the remote window exists.
            BeginCreateOutOfProcWindow();
        }

        #region IVsWindowFrameNotify2 Members

        int IVsWindowFrameNotify2.OnClose( ref uint pgrfSaveOptions )
        {
            // With the connection already lost, the frame closes with fixed save options and the
            // remote side is not asked.
            if( Host.IsConnectionLost )
            {
                pgrfSaveOptions = 0x10100;
                return VSConstants.S_OK;
            }
            else if( !Host.IsConnected )
            {
                // Neither connected nor lost: closing is refused.
                return VSConstants.E_ABORT;
            }

            var windowService = this.ConnectedServices?.WindowService;
            // A missing window service, or a null result from PrepareClose through the sync
            // context, counts as permission to close; only an explicit false aborts the close.
            var prepareClose = windowService != null ? this.SyncContext.CallReentrantValue(windowService, s => s.PrepareClose(WindowId)) ?? true : true;
            if( prepareClose )
            {
                pgrfSaveOptions = 0x10400;
                return VSConstants.S_OK;
            }
            else
            {
                return VSConstants.E_ABORT;
            }
        }

        /// <summary>
        /// Docking, moving and sizing of the frame need no handling here.
        /// </summary>
        public int OnDockableChange(int fDockable)
        {
            return VSConstants.S_OK;
        }

        public int OnMove()
        {
            return VSConstants.S_OK;
        }

        public int OnSize()
        {
            return VSConstants.S_OK;
        }

        #endregion

        internal string Caption
        {
            get { return this.monikerOrCaption; }
        }

        /// <summary>
        /// Updates the window environment with a new caption or file.
        /// </summary>
        /// <param name="monikerOrCaption">New caption or path to file.</param>
        /// <param name="isFile">Whether the moniker/caption is a path to an actual file, or just a caption.</param>
        /// <returns>Whether the moniker actually was updated. False is returned if the monikerOrCaption
        /// was invalid, e.g. because the moniker path was invalid.</returns>
        internal bool SetMoniker(string monikerOrCaption, bool isFile)
        {
            // The result is true only when the transfer succeeds or the value is already current.
            // A failed transfer, a null or empty value, missing shell services, or a matching
            // registered moniker all return false.
            bool success = false;
            if (this.monikerOrCaption != monikerOrCaption)
            {
                IVsExternalFilesManager externalFilesManager = (IVsExternalFilesManager)this.GetService(typeof(SVsExternalFilesManager));

                IVsWindowFrame windowFrame = (IVsWindowFrame)this.GetService(typeof(SVsWindowFrame));
                if (windowFrame != null && externalFilesManager != null && !String.IsNullOrEmpty(monikerOrCaption))
                {
                    // A caption is registered under emptyFileMoniker. For example,
                    // SetMoniker("Session 1", false) transfers the frame to that moniker and sets
                    // the caption to "Session 1" with an empty file name.
                    string newMoniker = isFile ? monikerOrCaption : emptyFileMoniker;
                    if (currMoniker != newMoniker)
                    {
                        string oldMoniker = currMoniker;

                        // Remove other external documents with this moniker
                        this.RemoveExternalDocument(monikerOrCaption);

                        // The frame is moved from the old moniker to the new one in the shell's
                        // external files tracking; local fields change only if this returns S_OK.
                        int hr = externalFilesManager.TransferDocument(oldMoniker, newMoniker, windowFrame);
                        if( hr == VSConstants.S_OK )
                        {
                            currMoniker = newMoniker;
                            this.monikerOrCaption = monikerOrCaption;
                            this.fileName = isFile ? monikerOrCaption : "";
                            
                            success = true;
                        }
                        else if(!isFile)
                        {
                            // For non-file monikers the file doesn't exist, and transfer will fail.
                            this.monikerOrCaption = monikerOrCaption;
                            this.fileName = "";
                        }
                    }
                    else
                    {
                        // The registered moniker already matches, so only the local fields are
                        // updated and success stays false.
                        this.monikerOrCaption = monikerOrCaption;
                        this.fileName = isFile ? monikerOrCaption : "";
                    }

                    // Caption-only documents push their text to the frame's hierarchy item and
                    // owner caption, so the tab shows it instead of a file name.
                    if (String.IsNullOrEmpty(this.fileName) && !String.IsNullOrEmpty(this.monikerOrCaption))
                    {
                        object varHierarchy;
                        int hr = windowFrame.GetProperty((int)__VSFPROPID.VSFPROPID_Hierarchy, out varHierarchy);
                        if( hr == VSConstants.S_OK)
                        {
                            IVsHierarchy frameHier = varHierarchy as IVsHierarchy;
                            if( frameHier != null )
                            {
                                object varItemId;
                                hr = windowFrame.GetProperty((int)__VSFPROPID.VSFPROPID_ItemID, out varItemId);
                                if( hr == VSConstants.S_OK && varItemId is int )
                                {
                                    // The item id arrives boxed as int and is reinterpreted as
                                    // uint for SetProperty.
                                    uint itemId = (uint)(int)varItemId;
                                    hr = frameHier.SetProperty(itemId, (int)__VSHPROPID.VSHPROPID_Caption, this.monikerOrCaption);
                                }
                            }
                        }

                        windowFrame.SetProperty((int)__VSFPROPID.VSFPROPID_OwnerCaption, this.monikerOrCaption);
                    }
                }
            }
            else
            {
                success = true;
            }

            return success;
        }

        /// <summary>
        /// Removes documentMoniker from the external files project unless the running document
        /// table already holds it. Returns true only when RemoveItem reports an actual removal.
        /// </summary>
        private bool RemoveExternalDocument(string documentMoniker)
        {
            IVsExternalFilesManager externalFilesManager = (IVsExternalFilesManager)this.GetService(typeof(SVsExternalFilesManager));
            IVsRunningDocumentTable rdt = (IVsRunningDocumentTable)this.GetService(typeof(SVsRunningDocumentTable));

            if( rdt != null && externalFilesManager != null && !String.IsNullOrEmpty( documentMoniker) )
            {

                //  Check if the document is actually opened in the RDT
                //  meaning it is not editable in another editor.
                //
                bool bRDTOpen = false;
                IVsHierarchy hier;
                uint itemId;
                IntPtr unkDocData;
                uint nCookie;

                // A lock flag of 0 only probes for the document; the returned doc data pointer
                // carries a reference, so it is released at once.
                int hr = rdt.FindAndLockDocument(0, documentMoniker, out hier, out itemId, out unkDocData, out nCookie);
                if( hr == VSConstants.S_OK )
                {
                    Marshal.Release(unkDocData);
                    bRDTOpen = true;
                }

                if( !bRDTOpen )
                {
                    IVsProject pProj;
                    hr = externalFilesManager.GetExternalFilesProject(out pProj);
                    if( hr == VSConstants.S_OK )
                    {
                        IVsProject2 pProject2 = pProj as IVsProject2;
                        if( pProject2 != null )
                        {
                            int fFound;
                            uint itemid;
                            VSDOCUMENTPRIORITY[] pPriority = new VSDOCUMENTPRIORITY[1];
                            hr = pProject2.IsDocumentInProject(
                                        documentMoniker,
                                        out fFound,
                                        pPriority,
                                        out itemid);
                            if( hr == VSConstants.S_OK && fFound != 0 &&
                                itemid != 0 )
                            {
                                int hrRemove;
                                // hrRemove receives the removal flag, and a nonzero value means
                                // the item was removed.
                                hr = pProject2.RemoveItem(0, itemid, out hrRemove);
                                if( hr == VSConstants.S_OK )
                                    return hrRemove != 0;
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// The moniker/caption of the document.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", MessageId = "File")]
        public string FileName
		{
			get { return this.fileName; }
		}

		#region IPersist Members and relayed IPersistFileFormat members

		int IPersist.GetClassID(out Guid pClassID)
		{
			pClassID = this.FactoryId;
			return VSConstants.S_OK;
		}

		int IPersistFileFormat.GetClassID(out Guid pClassID)
		{
			// Relays to the IPersist implementation so both interfaces report the same guid.
			ErrorHandler.ThrowOnFailure(((IPersist)this).GetClassID(out pClassID));
			return VSConstants.S_OK;
		}

		/// <summary>
		/// Only format index 0 exists; the name may be empty for caption-only documents or null
		/// after Cleanup.
		/// </summary>
		int IPersistFileFormat.GetCurFile(out string ppszFilename, out uint pnFormatIndex)
		{
			pnFormatIndex = 0;
            ppszFilename = this.fileName;
			return VSConstants.S_OK;
		}

        private void TryLoadDocument(string filePath)
        {
            // With no window yet, the path is stored for OnWindowConnected; a second call before
            // connection replaces the earlier path.
            if( this.WindowId == OutOfProcWindowId.Empty )
            {
                this.pendingLoadDocumentFilePath = filePath;
            }
            else
            {
                // The load task is not awaited; HandleRemoteCallException is passed to Forget as
                // its handler.
                this.LoadDocumentAsync( filePath ).Forget( HandleRemoteCallException );
            }
        }

		/// <summary>
		/// Called to Notify document dirty status changed.
		/// </summary>
		/// <param name="isDirty">Specifies whether the document needs to be saved.</param>
		internal void NotifyDocDirty( bool isDirty )
		{
			// Without a moniker there is no running document table entry to update.
			if( String.IsNullOrEmpty( this.currMoniker ) )
			{
				return;
			}
				
            IVsRunningDocumentTable pRdt = (IVsRunningDocumentTable)this.GetService(typeof(SVsRunningDocumentTable));

            IVsHierarchy pHierDoc;
            uint pitemidDoc;
            IntPtr punkDocData;
            uint pdwCookie;

            // The read lock taken here is released right after the dirty attribute is sent.
            if( pRdt != null && ErrorHandler.Succeeded(pRdt.FindAndLockDocument((uint)_VSRDTFLAGS.RDT_ReadLock,
											                 this.currMoniker,
											                 out pHierDoc,
											                 out pitemidDoc,
											                 out punkDocData,
											                 out pdwCookie)))
            {
				pRdt.NotifyDocumentChanged(pdwCookie, (uint)(isDirty ? __VSRDTATTRIB.RDTA_DocDataIsDirty : __VSRDTATTRIB.RDTA_DocDataIsNotDirty));
				
				pRdt.UnlockDocument((uint)_VSRDTFLAGS.RDT_ReadLock, pdwCookie);
				// The find also AddRef'd the doc data.
				if (punkDocData != IntPtr.Zero)
					Marshal.Release(punkDocData);
			}
        }


		#endregion

        #region Properties

        /// <summary>
        /// Gets the underlying window.
        /// </summary>
        /// <value>Window instance (of type <see cref="System.Windows.Forms.IWin32Window"/>).</value>
        public override IWin32Window Window
        {
            get { return base.Window; }
        }

		/// <summary>
		/// Gets or sets the object implementing the IVsUIPane interface. 
		/// </summary>
		/// <value>An object representing the pane's UI.</value>
		/// <remarks>This is a Visual Studio specific extension are primarily used to host the real UI in controls.</remarks>
		public override object Content
		{
			// The shell gets the host as the pane's UI object instead of the base content; the
			// setter still writes to the base.
			get
			{
				return this.Host;
			}
			set
			{
				base.Content = value;
			}
		}

        #endregion

        private void PrivateInit( MemProfilerVsPackage package,
            IOutOfProcConnector outOfProcConnector,
            IOutOfProcHostWindowManager windowManager,
            string documentMoniker, bool isEmptyDocument )
        {
            this.currMoniker = documentMoniker;
            // Only an empty document remembers its moniker here; Load then treats that moniker as
            // already loaded, and SetMoniker registers captions under it.
            this.emptyFileMoniker = isEmptyDocument ? documentMoniker : "";

            this.outOfProcConnector = outOfProcConnector;
            this.Package = package;
            this.exceptionHandler = package.RemoteCallExceptionHandler;

            this.windowManager = windowManager;
            this.Host = new OutOfProcWindowHost(package.VsThemeProvider, package.ReentrantSyncContext);
        }

        /// <summary>
        /// Callback called when the out-of-process host is lost.
        /// </summary>
        private void HandleConnectionLost()
        {
            // Cleanup runs first, so the manager registration and event hook are dropped before
            // the host switches to its lost state. Host may already be null after Dispose.
            this.Cleanup();

            this.Host?.NotifyConnectionLost();
        }

        #region Message overrides

        /// <summary>
        /// The host sees each message first; only messages it does not handle reach the default
        /// WindowPane processing.
        /// </summary>
        protected override bool PreProcessMessage(ref Message m)
        {
            if (Host.PreProcessMessage(ref m))
                return true;
            else
                return base.PreProcessMessage(ref m);
        }

        #endregion

        /// <summary>
        /// Declared async void, so every exception is caught here rather than reaching Init.
        /// </summary>
        private async void BeginCreateOutOfProcWindow()
        {
            // Tells the finally block whether the remote window was wired to the host; if not, a
            // window that was created is closed there.
            bool hostInitialized = false;
            IOutOfProcWindowService winService = null;
            try
            {
                winService = this.ConnectedServices.WindowService;
                if(winService != null)
                {
                    if(this.WindowId == OutOfProcWindowId.Empty)
                    {
                        dbgLogger.Info("Create out-of-proc window 'this.DocumentWindowType'.");
                        // ConfigureAwait(true) resumes on the captured context before the id task
                        // is completed for GetWindowIdAsync waiters.
                        this.WindowId = await winService.CreateWindowAsync(this.DocumentWindowType).ConfigureAwait(true);
                        this.windowIdCompletionSource.SetResult(this.WindowId);
                    }
                    else
                    {
                        dbgLogger.Info("Out-of-proc window id already assigned in BeginCreateOutOfProcWindow.");
                    }

                    IntPtr hOutProcWin = OutOfProcParameter.WidenSigned( await winService.GetWindowHandleAsync(this.WindowId) );

                    string caption = await winService.GetWindowCaptionAsync(this.WindowId);

                    // Without a window manager the host is never initialized, and the finally
                    // block closes the remote window.
                    if (this.windowManager!=null)
                    {
                        this.Host.Init(winService, this.WindowId, hOutProcWin, this);
                        hostInitialized = true;
                        
                        // A non-empty remote caption becomes the frame caption through SetMoniker
                        // with isFile false.
                        if (!String.IsNullOrEmpty(caption))
                            SetMoniker(caption, false);

                        windowManager.AddHostWindow(this.Host);
                        // An activation reported by OnShow during connection is replayed now that
                        // WindowId is set; a deferred load then starts in OnWindowConnected.
                        this.UpdateActivated();
                        this.OnWindowConnected();
                    }
                }
            }
            catch( Exception ex )
            {
                // Awaiters of GetWindowIdAsync get the failure when no window id was assigned.
                this.windowIdCompletionSource.TrySetException(ex);
                // Only logged, not rethrown.
                this.exceptionHandler.HandleException(ex, UnexpectedExceptionAction.Log);
            }
            finally
            {
                // Closes a remote window that has an id but was never wired to the host, for
                // example after GetWindowHandleAsync throws. Errors from Close are ignored.
                if( !hostInitialized && this.WindowId != OutOfProcWindowId.Empty && winService != null )
                {
                    // Dispose create window if connection is lost
                    try
                    {
                        winService.Close(this.WindowId);
                    }
                    catch
                    { }
                }
            }
        }

        protected virtual void OnWindowConnected()
        {
            // The deferred path is cleared before the load starts, so it runs only once.
            var pendingLoadDocumentFile = this.pendingLoadDocumentFilePath;
            if (!string.IsNullOrEmpty(pendingLoadDocumentFile))
            {
                this.pendingLoadDocumentFilePath = null;
                this.LoadDocumentAsync( pendingLoadDocumentFile ).Forget( HandleRemoteCallException );
            }
        }

        private void UpdateActivated()
        {
            var ws = this.ConnectedServices?.WindowService;

            // Forwarding waits until services, a window id and a pending state all exist. On
            // failure the state stays pending, so the next OnShow or connection retries it.
            if (ws != null && WindowId != OutOfProcWindowId.Empty && this.pendingIsActive.HasValue)
            {
                try
                {
                    if (this.pendingIsActive.Value)
                        ws.OnWindowActivated(WindowId);
                    else
                        ws.OnWindowDeactivated(WindowId);
                    this.OnActiveChanged(this.pendingIsActive.Value);
                    this.pendingIsActive = null;
                }
                catch (Exception)
                {
                    dbgLogger.Error("Failed to update activated.");
                }
            }
        }

        protected virtual void OnActiveChanged( bool isActive )
        {
            
        }


        #region IVsWindowFrameNotify Members

		int IVsWindowFrameNotify.OnShow(int fShow)
		{
            // Show states other than these four leave pendingIsActive unchanged, but
            // UpdateActivated still runs and may deliver an earlier pending value.
            switch (fShow)
            {
                case (int)__FRAMESHOW.FRAMESHOW_WinShown:
                case (int)__FRAMESHOW.FRAMESHOW_TabActivated:
                    this.pendingIsActive = true;
                    break;
                case (int)__FRAMESHOW.FRAMESHOW_WinHidden:
                case (int)__FRAMESHOW.FRAMESHOW_TabDeactivated:
                    this.pendingIsActive = false;
                    break;
            }
            this.UpdateActivated();
			return VSConstants.S_OK;
		}

        #endregion

        /// <summary>
        /// Runs on connection loss and again from Dispose; each step checks for null, so a second
        /// run does nothing harmful. The host itself is disposed in Dispose, not here.
        /// </summary>
        protected virtual void Cleanup()
        {
            var windowManager = this.windowManager;
            if (windowManager != null && this.Host != null)
            {
                windowManager.RemoveHostWindow( this.Host );
            }
            this.windowManager = null;
            var outOfProcConnector = this.outOfProcConnector;
            if (outOfProcConnector != null)
            {
                // Unhooking the event keeps a later connection loss from calling back into a
                // cleaned-up pane.
                outOfProcConnector.ConnectionLost -= this.OutOfProcConnector_ConnectionLost;
            }

            // A null file name makes Load with a null path return E_INVALIDARG and makes the
            // SaveAs path fail.
            this.fileName = null;

            this.outOfProcConnector = null;
            this.ConnectedServices = null;
            this.Package = null;
        }


        /// <summary>
        /// Disposes the pane if it hasn't already been disposed.
        /// </summary>
        /// <param name="disposing">true if called from IDispose.Dispose; false if called from Finalize.</param>
        [SuppressMessage("Microsoft.Usage", "CA2213:DisposableFieldsShouldBeDisposed", Justification = "Fields are disposed in Cleanup-method, but the rule doesn't detect it")]
        protected sealed override void Dispose(bool disposing)
        {
            // isDisposed turns repeated calls into no-ops.
            if (!this.isDisposed)
            {
                this.isDisposed = true;
                if (disposing)
                {
                    // Cleanup runs before the base disposal, so the host leaves the window manager
                    // first; the shell sites are cleared only after the base disposal.
                    Cleanup();
                    this.Host?.Dispose();
                    this.Host = null;
                }
                base.Dispose(disposing);

                if (disposing)
                {
                    ((IVsWindowPane)this).SetSite(null);
                    ((IVsUIElementPane)this).SetUIElementSite(null);
                }
           }
        }

        private void OutOfProcConnector_ConnectionLost( object sender, EventArgs e )
        {
            this.HandleConnectionLost();
        }

        /// <summary>
        /// Retrieves the Id of the profiler window.
        /// </summary>
        /// <remarks>
        /// If the pane window hasn't been assigned a valid profiler window Id, the returned task
        /// completes when it has been assigned.
        /// </remarks>
        /// <returns>The Id of the profiler window.</returns>
        public Task<OutOfProcWindowId> GetWindowIdAsync()
        {
            // Every caller gets the same task; it faults if window creation threw before an id was
            // assigned.
            return this.windowIdCompletionSource.Task;
        }

        /// <summary>
        /// Handles an expected exception in one of the remote calls for, this window pane.
        /// </summary>
        internal void HandleRemoteCallException( Exception exception )
        {
        }

        #region IVsPersistDocData Members

        public int Close()
        {
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Relays to GetClassID, so the editor type is the factory guid.
        /// </summary>
        public int GetGuidEditorType(out Guid pClassID)
        {
            return ((IPersistFileFormat)this).GetClassID(out pClassID);
        }

        /// <summary>
        /// Relays to IPersistFileFormat.IsDirty, which asks the remote side.
        /// </summary>
        public int IsDocDataDirty(out int pfDirty)
        {
            return ((IPersistFileFormat)this).IsDirty(out pfDirty);
        }

        public int IsDocDataReloadable(out int pfReloadable)
        {
			// Indicate that this file cannot be reloaded from disk
			pfReloadable = 0;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Relays to Load in mode 0 and not read-only.
        /// </summary>
        public int LoadDocData(string pszMkDocument)
        {
            return ((IPersistFileFormat)this).Load(pszMkDocument, 0, 0);
        }

        public int OnRegisterDocData(uint docCookie, IVsHierarchy pHierNew, uint itemidNew)
        {
			// Not used by this editor..
            return VSConstants.S_OK;
        }

        public int ReloadDocData(uint grfFlags)
        {
			// Not used by this editor..
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Adopts the new path as moniker, caption and file name without notifying the remote side.
        /// </summary>
        public int RenameDocData(uint grfAttribs, IVsHierarchy pHierNew, uint itemidNew, string pszMkDocumentNew)
        {
            currMoniker = monikerOrCaption = this.fileName = pszMkDocumentNew;
            return VSConstants.S_OK;
        }

        public int SaveDocData(VSSAVEFLAGS dwSave, out string pbstrMkDocumentNew, out int pfSaveCanceled)
        {
            pbstrMkDocumentNew = null;
            pfSaveCanceled = 0;
            int hr = 0;

            // Only Save, SaveCopyAs, SaveAs and SilentSave are accepted; any other flag gives
            // E_UNEXPECTED.
            switch(dwSave)
            {
                case VSSAVEFLAGS.VSSAVE_Save:
                case VSSAVEFLAGS.VSSAVE_SaveCopyAs:
                    IVsUIShell uiShell = (IVsUIShell)this.GetService(typeof(SVsUIShell));
                    // Save and SaveCopyAs are passed on to the shell with the current file name.
                    hr = uiShell.SaveDocDataToFile(dwSave, this, this.fileName, out pbstrMkDocumentNew, out pfSaveCanceled);
                    break;
                
                // SaveAs is turned into a silent save to the current name with the default
                // extension appended. For example, "Session" becomes "Session.prfproj" for a
                // project pane, while "X.PRFPROJ" is left unchanged because the comparison ignores
                // case.
                case VSSAVEFLAGS.VSSAVE_SaveAs:
                case VSSAVEFLAGS.VSSAVE_SilentSave:
                    string fileName = this.fileName;
                    if (fileName == null)
                    {
                        // Cleanup has run after the connection was lost: there is nothing to save.
                        return VSConstants.E_FAIL;
                    }

                    if(!fileName.EndsWith(this.DefaultExtension, StringComparison.InvariantCultureIgnoreCase))
                    {
                        fileName += this.DefaultExtension;
                    }

                    uiShell = (IVsUIShell)this.GetService(typeof(SVsUIShell));
                    hr = uiShell.SaveDocDataToFile(VSSAVEFLAGS.VSSAVE_SilentSave, this, fileName, out pbstrMkDocumentNew, out pfSaveCanceled);
                    break;

                default:
                    return VSConstants.E_UNEXPECTED;
            }

            return hr;
        }

        /// <summary>
        /// The path is ignored; InitNew with format 0 returns S_OK.
        /// </summary>
        public int SetUntitledDocPath(string pszDocDataPath)
        {
            ((IPersistFileFormat)this).InitNew(0);
            return VSConstants.S_OK;
        }

        #endregion

        #region IPersistFileFormat Members

        int IPersistFileFormat.GetFormatList(out string ppszFormatList)
        {
            ppszFormatList = this.GetFormatList();
            return VSConstants.S_OK;
        }

        int IPersistFileFormat.InitNew(uint nFormatIndex)
        {
            // Only format index 0 is valid.
            if (nFormatIndex != 0)
            {
                return VSConstants.E_INVALIDARG;
            }
            return VSConstants.S_OK;
        }

        int IPersistFileFormat.IsDirty(out int pfIsDirty)
        {
            pfIsDirty = 0;

            // Reports clean while no window exists or a load is pending. It also reports clean
            // when the remote query throws, because pfIsDirty stays 0 after the exception is
            // handed to HandleRemoteCallException.
            if (this.WindowId != OutOfProcWindowId.Empty && String.IsNullOrEmpty(this.pendingLoadDocumentFilePath))
            {
                try
                {
                    pfIsDirty = this.IsDocumentDirty ? 1 : 0;
                }
                catch (Exception ex)
                {
                    HandleRemoteCallException(ex);
                }
            }
            return VSConstants.S_OK;
        }

        int IVsPersistDocData2.IsDocDataReadOnly(out int pfReadOnly)
        {
            pfReadOnly = this.isReadonly ? 1 : 0;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Called only once a window id exists, from TryLoadDocument or OnWindowConnected.
        /// </summary>
        protected abstract Task LoadDocumentAsync(string filePath);

        int IPersistFileFormat.Load(string pszFilename, uint grfMode, int fReadOnly)
        {
            // The empty-document moniker and names starting with "__NMP__" return S_OK without
            // loading anything.
            if( pszFilename == emptyFileMoniker ||
                (pszFilename != null && pszFilename.StartsWith("__NMP__")) )
            {
                return VSConstants.S_OK;
            }

            // A null name reloads the current file name and fails with E_INVALIDARG when there is
            // none.
            if (pszFilename == null)
            {
                if (this.fileName == null || this.fileName.Length == 0)
                {
                    return VSConstants.E_INVALIDARG;
                }
            }

            bool newEmptyFile = false;
            if (pszFilename == null)
            {
                newEmptyFile = true;
            }

            IVsUIShell uiShell = (IVsUIShell)this.GetService(typeof(SVsUIShell));
            if (uiShell != null)
            {
                uiShell.SetWaitCursor();
            }

            if (!newEmptyFile)
            {
                // A real path becomes the moniker, caption and file name before the load starts.
                this.fileName = currMoniker = monikerOrCaption = pszFilename;
            }

            // Returns S_OK before any loading finishes, since the load is either asynchronous or
            // deferred.
            TryLoadDocument( fileName );

            return VSConstants.S_OK;
        }

        /// <summary>
        /// Read by IsDirty only when a window id exists and no load is pending.
        /// </summary>
        protected abstract bool IsDocumentDirty { get; }

        /// <summary>
        /// Called synchronously by IPersistFileFormat.Save; returning false makes Save return
        /// E_FAIL.
        /// </summary>
        protected abstract bool SaveDocument( string filePath );

        /// <summary>
        /// Passed to CreateWindowAsync to choose the kind of remote window.
        /// </summary>
        protected abstract string DocumentWindowType { get; }

        int IPersistFileFormat.Save(string pszFilename, int fRemember, uint nFormatIndex)
        {
            // The pane adopts the new name only when the save succeeds and fRemember is nonzero.
            if (this.SaveDocument(pszFilename))
            {
                if (fRemember != 0)
                {
                    monikerOrCaption = currMoniker = this.fileName = pszFilename;
                }

                return VSConstants.S_OK;
            }

            return VSConstants.E_FAIL;
        }

        int IPersistFileFormat.SaveCompleted(string pszFilename)
        {
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Dirty state cannot be set from the shell; IsDirty reads it from IsDocumentDirty instead.
        /// </summary>
        int IVsPersistDocData2.SetDocDataDirty(int fDirty)
        {
            return VSConstants.E_NOTIMPL;
        }

        int IVsPersistDocData2.SetDocDataReadOnly(int fReadOnly)
        {
            // Only stored locally, for IsDocDataReadOnly.
            isReadonly = fReadOnly != 0;
            return VSConstants.S_OK;
        }
        #endregion
    }
}
