/*
 * Hosts a profiler session document in a Visual Studio editor pane whose content lives in an
 * out-of-process host. Dirty checks, loading, saving, command execution and command status are
 * forwarded to the connected session and command services, mostly through reentrant calls on the
 * shared sync context. Two command IDs are handled locally for a field-set list: one returns the
 * available field sets as a BSTR SAFEARRAY, and the other reports or selects the current one by
 * index into that cached list. Status bar text and animation come from a session status fetched
 * asynchronously, with refreshes spaced at least one second apart by a timer.
 */
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.Win32;
using GaltaVan.Diagnostics;
using GaltaVan.Profiler.NmpDebugging;
using GaltaVan.Profiler.VsIntegration;
using GaltaVan.Profiler.VsIntegration.OutOfProc;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Interop;

namespace GaltaVan.Profiler.VsIntegration
{
	[ComVisible(true)]
	public sealed class EditorPane2 : OutOfProcWindowPane, IVsStatusbarUser, IOleCommandTarget, IOutOfProcHostDocWindow
	{
		private static readonly ILogger dbgLogger = LoggerManager.GetLogger("GaltaVan.NetMemProfiler.VsIntegration.EditorPane");

		/// <summary>
		/// Extension returned by DefaultExtension and inserted twice into the filter string built
		/// by GetFormatList.
		/// </summary>
		public const string myExtension = ".prfsession";

		internal EditorPane2(MemProfilerVsPackage package, IOutOfProcConnector outOfProcConnector, IOutOfProcHostWindowManager windowManager, OutOfProcWindowId windowId, ReentrantSyncContext syncContext, string documentMoniker, bool isEmptyDocument)
			: base(package, outOfProcConnector, windowManager, windowId, syncContext, documentMoniker, isEmptyDocument)
		{
		}

		protected override string DocumentWindowType
		{
			get
			{
				return "ProfilerSession";
			}
		}

		internal void ResetLayout()
		{
		}

		protected override bool IsDocumentDirty
		{
			get
			{
				// Comparing with true makes a null result count as not modified.
				return SyncContext.CallReentrantValue(this.ConnectedServices?.SessionService, (IOutOfProcSessionService s) =>
					s.IsSessionModified(this.Host.WindowId)) == true;
			}
		}

		protected override Task LoadDocumentAsync(string filePath)
		{
			var sessionService = this.ConnectedServices?.SessionService;
			// Without a connected session service nothing is loaded and the returned task
			// completes with false.
			if (sessionService != null)
				return sessionService.LoadSessionAsync(this.Host.WindowId, filePath);
			else
				return Task.FromResult(false);
		}

		protected override bool SaveDocument(string filePath)
		{
			var sessionService = this.ConnectedServices?.SessionService;
			if (sessionService != null)
			{
				// A failing remote save is passed to HandleRemoteCallException and the method then
				// falls through to return false.
				try
				{
					return SyncContext.CallReentrantValue(sessionService, (IOutOfProcSessionService s) =>
						s.SaveSession(this.Host.WindowId, filePath)) == true;
				}
				catch (Exception x)
				{
					HandleRemoteCallException(x);
				}
			}

			return false;
		}

		protected override void Initialize()
		{
			base.Initialize();

			// Starts the first asynchronous status fetch as soon as the pane is initialized.
			BeginRetrieveAndUpdateStatusBar();
		}

		protected override void Cleanup()
		{
			// With false, no new text is shown, so the bar is cleared only if it still displays
			// this pane's last message; resetting m_lastStatusMessage afterwards keeps later calls
			// from clearing it again.
			PerformStatusBarUpdate(false);
			m_lastStatusMessage = null;
			base.Cleanup();
		}

		/// <summary>
		/// This property returns the default extension of a project item
		/// </summary>
		public override string DefaultExtension
		{
			get { return EditorPane2.myExtension; }
		}

		protected override string DefaultCaption
		{
			get { return "Profiler session"; }
		}

		protected override Guid FactoryId
		{
			get { return SessionEditorFactory.SessionEditorFactoryGuid; }
		}

		protected override string GetFormatList()
		{
			// With ".prfsession" this yields ".NET Memory Profiler Session
			// (*.prfsession)\n*.prfsession\n\n", a description line, a pattern line and a closing
			// empty line.
			return string.Format(".NET Memory Profiler Session (*{0}){1}*{0}{1}{1}", EditorPane2.myExtension, '\n');
		}

		int IOleCommandTarget.Exec(ref Guid guidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
		{
			try
			{
				var cmdService = this.ConnectedServices?.CommandService;
				if (cmdService != null)
				{
					bool isExecuted = false;

					// The two field-set commands are served here and never forwarded to the remote
					// command service.
					if (guidCmdGroup == GuidList.guidMemProfilerVSPackageCmdSet)
					{
						if (nCmdID == GuidList.Type1MenuCommandID2 || nCmdID == GuidList.Type1MenuCommandID1)
						{
							this.ExecFieldSetsCommand(nCmdID, pvaIn, pvaOut);
							isExecuted = true;
						}
					}

					if (!isExecuted)
					{
						// A ref parameter cannot be captured by the lambda below, so a local copy
						// is used.
						var guidCmdGroupCopy = guidCmdGroup;

						this.SyncContext.RunReentrant(() =>
						{
							isExecuted = cmdService.ExecuteCommand(this.WindowId, guidCmdGroupCopy, (int)nCmdID);
						});
					}

					if (isExecuted)
						return VSConstants.S_OK;
				}

				// Reached when there is no command service or nothing executed the command.
				return (int)Microsoft.VisualStudio.OLE.Interop.Constants.OLECMDERR_E_UNKNOWNGROUP;
			}
			catch (Exception x)
			{
				ExceptionManager.UnexpectedException(x);
				// Don't just return VSConstants.S_OK; doing that somehow disables the toolbar for the
				// editor.
				return VSConstants.E_FAIL;
			}
		}

		protected override void OnActiveChanged(bool isActive)
		{
			base.OnActiveChanged(isActive);
			this.PerformStatusBarUpdate(isActive);
		}

		private void PerformStatusBarUpdate(bool isCurrentUser)
		{
			m_lastStatusUpdate = DateTime.UtcNow;
			try
			{
				IVsStatusbar statusBar = GetService(typeof(SVsStatusbar)) as IVsStatusbar;
				if (statusBar != null)
				{
					if (isCurrentUser)
					{
						int statusBarCookie = 0;
						// The pane counts as the current user only if the status bar confirms it
						// and hands back a nonzero cookie.
						isCurrentUser = statusBar.IsCurrentUser(this, ref statusBarCookie) == VSConstants.S_OK &&
							statusBarCookie != 0;
					}

					string statusMessage = string.Empty;
					bool wantBarAnimation = false;

					if (isCurrentUser && this.sessionStatus != null)
					{
						statusMessage = this.sessionStatus.Message;
						wantBarAnimation = this.sessionStatus.WantAnimation;
					}

					bool updateStatusBar = isCurrentUser;
					// Try to detect if this ReadOnly (preview) window was hidden while we still were
					// active current user.
					string currentStatusBarText;
					// When there is nothing new to show but the bar still displays this pane's
					// previous text, the update runs even if the pane is not the current user,
					// which clears that stale text.
					if (string.IsNullOrEmpty(statusMessage) &&
						!string.IsNullOrEmpty(m_lastStatusMessage) &&
						statusBar.GetText(out currentStatusBarText) == VSConstants.S_OK &&
						string.Equals(currentStatusBarText, m_lastStatusMessage))
					{
						updateStatusBar = true;
					}

					if (updateStatusBar)
					{
						if (!string.IsNullOrEmpty(statusMessage))
						{
							statusBar.SetText(statusMessage);
							this.UpdateStatusAnimation(statusBar, wantBarAnimation);
						}
						else
						{
							statusBar.SetText(string.Empty);
							this.UpdateStatusAnimation(statusBar, false);
						}

						// Clear the InsMode pane (insert/ovr)
						object zero = string.Empty;
						statusBar.SetInsMode(ref zero);
						// Also clear the line-char pane
						object zeroValue = null;
						statusBar.SetLineChar(ref zeroValue, ref zeroValue);
					}

					// Remembered even when empty, so the stale-text check above compares against
					// what this pane last wrote.
					m_lastStatusMessage = statusMessage;
				}
			}
			catch (Exception x)
			{
				// Fatal exceptions propagate; all others are only logged so status bar problems
				// never fail the caller.
				if (ExceptionManager.IsFatalException(x))
					throw;

				dbgLogger.Error("Exception caught in UpdateStatusBar", x);
			}
		}


		/// <summary>
		/// Display text for a field set, used both for the list and for the current-value reply;
		/// any other value throws.
		/// </summary>
		static string FieldSetToString(FieldSet view)
		{
			switch (view)
			{
				case FieldSet.Standard:
					return "Standard";
				case FieldSet.DisposeInfo:
					return "Dispose Info";
				case FieldSet.MemoryLeaks:
					return "Memory Leaks";
				case FieldSet.HeapUtilization:
					return "Heap Utilization";
				default:
					throw new InvalidOperationException("Invalid view.");
			}

		}

		/// <summary>
		/// Filled by CreateClassesViewVariant; a selection index received later refers to positions
		/// in this array.
		/// </summary>
		FieldSet[] m_currentFieldSets;

		int IOleCommandTarget.QueryStatus(ref Guid guidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
		{
			try
			{
				if (prgCmds == null)
					return VSConstants.E_INVALIDARG;

				// Only the first entry of prgCmds is read and updated.
				uint cmdId = prgCmds[0].cmdID;
				// The selection command is always reported supported and enabled without a remote
				// call.
				if (guidCmdGroup == GuidList.guidMemProfilerVSPackageCmdSet && cmdId == GuidList.Type1MenuCommandID2)
				{
					prgCmds[0].cmdf = (uint)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED);
					return VSConstants.S_OK;
				}

				bool? canExecute = null;
				RemoteCommandData cmdData = null;
				var cmdService = this.ConnectedServices?.CommandService;
				if (cmdService != null)
				{
					var guidCmdGroupCopy = guidCmdGroup;
					try
					{
						var remoteResult = this.SyncContext.CallReentrantValue(cmdService, (IOutOfProcCommandService s) =>
							s.UpdateCommand(this.WindowId, guidCmdGroupCopy, (int)cmdId, out cmdData)).GetValueOrDefault();

						// NotHandled leaves canExecute null, which leads to
						// OLECMDERR_E_NOTSUPPORTED below.
						if (remoteResult != UpdateCommandResult.NotHandled)
							canExecute = remoteResult == UpdateCommandResult.CanExecute;
					}
					catch(Exception x)
					{
						this.HandleRemoteCallException(x);
					}
				}
				
				if (canExecute != null)
				{
					var cmdf = this.UpdateCommandFlags(canExecute.Value, cmdData);
					prgCmds[0].cmdf = (uint)cmdf;

					return VSConstants.S_OK;
				}

				return (int)Microsoft.VisualStudio.OLE.Interop.Constants.OLECMDERR_E_NOTSUPPORTED;
			}
			catch (Exception x)
			{
				if (ExceptionManager.IsFatalException(x))
					throw;

				dbgLogger.Warn("Exception caught in QueryStatus", x);
				// After a non-fatal error the command is reported with no flags, yet S_OK is
				// returned.
				prgCmds[0].cmdf = 0;
				return VSConstants.S_OK;
			}
		}

		/// <summary>
		/// Called by the status bar when it wants this pane's info; PerformStatusBarUpdate still
		/// checks the current-user claim.
		/// </summary>
		int IVsStatusbarUser.SetInfo()
		{
			this.PerformStatusBarUpdate(true);
			return VSConstants.S_OK;
		}

		/// <summary>
		/// For example, canExecute true with visible, checked cmdData gives SUPPORTED | ENABLED |
		/// LATCHED; null cmdData leaves the command visible and unlatched.
		/// </summary>
		private OLECMDF UpdateCommandFlags(bool canExecute, RemoteCommandData cmdData)
		{
			OLECMDF cmdf = OLECMDF.OLECMDF_SUPPORTED;
			if (canExecute)
				cmdf |= OLECMDF.OLECMDF_ENABLED;

			if (cmdData != null && !cmdData.IsVisible)
				cmdf |= OLECMDF.OLECMDF_INVISIBLE;

			if (cmdData != null && cmdData.IsChecked == true)
				cmdf |= OLECMDF.OLECMDF_LATCHED;

			return cmdf;
		}

		/// <summary>
		/// Standard OLE automation VARTYPE codes, used to read and write VARIANTs directly in
		/// memory.
		/// </summary>
		const short VT_ARRAY = 0x2000;
		const short VT_BSTR = 0x0008;
		const short VT_I4 = 0x0003;

		[DllImport("oleaut32")]
		extern static IntPtr SafeArrayCreate(short vt, int cDims, SAFEARRAYBOUND[] rgsabound);
		[DllImport("oleaut32")]
		extern static int SafeArrayAccessData(IntPtr psa, out IntPtr ppvData);
		[DllImport("oleaut32")]
		extern static int VariantClear(IntPtr pvarg);
		[DllImport("oleaut32")]
		extern static int SafeArrayUnaccessData(IntPtr psa);

		/// <summary>
		/// Fetches the available field sets, caches them in m_currentFieldSets and returns them in
		/// pvaOut as a one-dimensional, zero-based BSTR SAFEARRAY.
		/// </summary>
		unsafe void CreateClassesViewVariant(IntPtr pvaOut)
		{
			using (var logScope = dbgLogger.LogScope("CreateFieldSetVariant"))
			{
				this.m_currentFieldSets =
					this.SyncContext.CallReentrant(this.ConnectedServices?.SessionService, (IOutOfProcSessionService s) =>
						s.GetAvailableFieldSets(this.WindowId));

				SAFEARRAYBOUND[] sab = new SAFEARRAYBOUND[1];
				// A null result gives a zero-element array.
				int setCount = this.m_currentFieldSets?.Length ?? 0;

				sab[0].cElements = (uint)setCount;
				sab[0].lLbound = 0;
				IntPtr array = SafeArrayCreate(VT_BSTR, 1, sab);
				IntPtr arrayData;
				SafeArrayAccessData(array, out arrayData);
				unsafe
				{
					IntPtr* pArray = (IntPtr*)arrayData;
					for (int i = 0; i < setCount; i++)
					{
						// Each name is allocated as a BSTR owned by the array, so freeing the
						// array later releases the strings too.
						pArray[i] = Marshal.StringToBSTR(FieldSetToString(this.m_currentFieldSets[i]));
					}
				}
				SafeArrayUnaccessData(array);

				// Releases whatever pvaOut held before it is overwritten.
				VariantClear(pvaOut);

				// The type tag sits at offset 0 of the VARIANT and the payload pointer at offset
				// 8.
				Marshal.WriteInt16(pvaOut, (short)(VT_ARRAY | VT_BSTR));
				Marshal.WriteIntPtr(pvaOut, 8, array);
			}
		}

		void ExecFieldSetsCommand(uint cmdId, IntPtr pvaIn, IntPtr pvaOut)
		{
			switch (cmdId)
			{
				case GuidList.Type1MenuCommandID1:

					CreateClassesViewVariant(pvaOut);
					break;
				case GuidList.Type1MenuCommandID2:

					using (var logScope = dbgLogger.LogScope("Exec field set"))
					{
						// A non-null pvaIn means a field set was chosen; otherwise a non-null
						// pvaOut asks for the current one.
						if (pvaIn != IntPtr.Zero)
						{
							dbgLogger.Info("Field set selected");
							if (Marshal.ReadInt16(pvaIn) == VT_I4)
							{
								// For example, with a cached list [Standard, MemoryLeaks], index 1
								// selects MemoryLeaks; a missing list or an out-of-range index is
								// ignored.
								int index = Marshal.ReadInt32(pvaIn, 8);
								if (this.m_currentFieldSets != null && (index >= 0 && index < this.m_currentFieldSets.Length))
								{
									var sessionService = this.ConnectedServices?.SessionService;
									if (sessionService == null)
										return;

									// The second argument is true only when exactly one field set
									// is available.
									sessionService.SetFieldSet(this.WindowId, this.m_currentFieldSets[index],
										this.m_currentFieldSets.Length == 1);
								}
							}
							else
							{
								dbgLogger.Error("Selected field set not VT_I4");
							}
						}
						else if (pvaOut != IntPtr.Zero)
						{
							dbgLogger.Info("Field set requested");
							VariantClear(pvaOut);
							Marshal.WriteInt16(pvaOut, VT_BSTR);

							var currentView = this.SyncContext.CallReentrantValue(this.ConnectedServices?.SessionService, (IOutOfProcSessionService s) =>
								s.GetFieldSet(this.WindowId));

							// With no current field set an empty BSTR is returned.
							IntPtr viewString = Marshal.StringToBSTR(currentView.HasValue ? FieldSetToString(currentView.Value) : "");
							Marshal.WriteIntPtr(pvaOut, 8, viewString);
						}
					}

					break;
			}
		}

		/// <summary>
		/// Managed layout of OLECMDTEXT with an inline buffer of 32 UTF-16 characters.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		class OLECMDTEXT
		{
			internal int cmdtextf;
			internal int cwActual;
			internal int cwBuf;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
			internal string rgwz;
		}

		/// <summary>
		/// Set by every PerformStatusBarUpdate call; UpdateStatusBar measures the one-second
		/// spacing from it.
		/// </summary>
		private DateTime m_lastStatusUpdate;

		/// <summary>
		/// At most one delayed refresh is pending; later requests while it waits are absorbed.
		/// </summary>
		private System.Windows.Forms.Timer m_statusUpdateTimer;
		private string m_lastStatusMessage;

		/// <summary>
		/// Tracks whether animation was started, so start and stop are sent to the status bar only
		/// on a change.
		/// </summary>
		private bool m_isAnimating;

		private static readonly TimeSpan MinStatusUpdateDuration = TimeSpan.FromSeconds(1.0);

		internal static readonly uint[] KeyMsgsToPreProcess = new uint[] {
			Messages.WM_KEYDOWN,
			Messages.WM_KEYUP,
			Messages.WM_CHAR,
			Messages.WM_SYSKEYDOWN,
			Messages.WM_SYSKEYUP,
			Messages.WM_SYSCHAR,
			Messages.WM_SYSDEADCHAR,
		};



		/// <summary>
		/// Updates the UI identified by <paramref name="uiIdentifier"/>; only the StatusBar is handled.
		/// </summary>
		/// <param name="uiIdentifier"></param>
		public void UpdateUI(string uiIdentifier)
		{
			// Only the exact identifier "StatusBar" triggers work; anything else is ignored.
			if (uiIdentifier == "StatusBar")
				this.UpdateStatusBar();
		}

		private void UpdateStatusBar()
		{
			// For example, a last update 300 ms ago gives 700 ms, so a timer fires after 700 ms;
			// 1.2 s ago gives a negative wait and an immediate refresh.
			TimeSpan minWaitSpan = m_lastStatusUpdate + MinStatusUpdateDuration - DateTime.UtcNow;
			int waitMillisecs = (int)minWaitSpan.TotalMilliseconds;
			if (waitMillisecs > 0)
			{
				if (m_statusUpdateTimer == null)
				{
					m_statusUpdateTimer = new System.Windows.Forms.Timer();
					m_statusUpdateTimer.Interval = waitMillisecs;
					m_statusUpdateTimer.Tick += (o, e) =>
					{
						this.BeginRetrieveAndUpdateStatusBar();
					};
					m_statusUpdateTimer.Enabled = true;
				}
			}
			else
			{
				this.BeginRetrieveAndUpdateStatusBar();
			}
		}

		/// <summary>
		/// Latest status from the remote session, written after the await and read by
		/// PerformStatusBarUpdate.
		/// </summary>
		volatile SessionStatus sessionStatus;


		/// <summary>
		/// Lets a newer fetch cancel an older one so only the newest result is applied.
		/// </summary>
		private CancellationTokenSource statusUpdateCancellationSource;

		private async void BeginRetrieveAndUpdateStatusBar()
		{
			if (statusUpdateCancellationSource != null)
			{
				statusUpdateCancellationSource.Cancel();
				statusUpdateCancellationSource = null;
			}

			if (m_statusUpdateTimer != null)
			{
				// Disposing the timer here, including from its own Tick, makes each timer fire at
				// most once.
				m_statusUpdateTimer.Dispose();
				m_statusUpdateTimer = null;
			}
			var sessionService = this.ConnectedServices?.SessionService;
			if (sessionService != null)
			{
				this.statusUpdateCancellationSource = new CancellationTokenSource();
				CancellationToken cancellationToken = statusUpdateCancellationSource.Token;

				try
				{
					var status = await sessionService.GetSessionStatusAsync(this.WindowId);
					// A result arriving after a newer fetch cancelled this one is dropped without
					// touching the status bar.
					if (!cancellationToken.IsCancellationRequested)
					{
						cancellationToken.ThrowIfCancellationRequested();
						this.sessionStatus = status;
						this.PerformStatusBarUpdate(true);
					}
				}
				catch (Exception x)
				{
					// Remoting exceptions are silently ignored and others logged, since this async
					// void method gives no caller to observe them.
					if (!ExceptionManager.IsRemotingException(x))
						dbgLogger.Warn("Error when retrieving session status.", x);
				}
			}
		}

		/// <summary>
		/// Starts or stops the general animation only when the wanted state differs from
		/// m_isAnimating, then records the new state.
		/// </summary>
		private object UpdateStatusAnimation(IVsStatusbar statusBar, bool wantAnimation)
		{
			object icon = (short)Microsoft.VisualStudio.Shell.Interop.Constants.SBAI_General;

			if (wantAnimation)
			{
				if (!m_isAnimating)
				{
					dbgLogger.Info("Starting status animation");
					statusBar.Animation(1, ref icon);
				}
				this.m_isAnimating = true;
			}
			else
			{
				if (m_isAnimating)
				{
					dbgLogger.Info("Stopping status animation");
					statusBar.Animation(0, ref icon);
				}
				this.m_isAnimating = false;
			}

			return icon;
		}
	}
}
