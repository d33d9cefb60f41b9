using System;
using System.Runtime.InteropServices;

using Microsoft.VisualStudio.Shell;

using GaltaVan.Diagnostics;
using GaltaVan.Profiler.VsIntegration.OutOfProc;

namespace GaltaVan.Profiler.VsIntegration
{
    /// <summary>
    /// The tool window that shows the profiler's projects. The window itself lives in the
    /// out-of-process profiler and is hosted here the way the editor panes host theirs.
    /// </summary>
    [Guid("28F47854-285A-4444-B68D-9CCC699BD1DA")]
    public sealed class ProjectsToolWindow : ToolWindowPane
    {
        private static readonly ILogger dbgLogger = LoggerManager.GetLogger("-GaltaVan.NetMemProfiler.VsIntegration.ProjectsToolWindow");

        /// <summary>
        /// The type of window that the profiler is asked to create.
        /// </summary>
        private const string WindowType = "ProfilerProjects";

        private MemProfilerVsPackage package;

        private IOutOfProcConnector outOfProcConnector;

        private IOutOfProcHostWindowManager windowManager;

        private OutOfProcServices connectedServices;

        private OutOfProcWindowHost host;

        private bool isDisposed;

        /// <summary>
        /// Created by the shell the first time the window is shown.
        /// </summary>
        public ProjectsToolWindow() : base(null)
        {
            this.Caption = "Profiler Projects";
        }

        public override object Content
        {
            get
            {
                return this.host;
            }
            set
            {
                base.Content = value;
            }
        }

        /// <summary>
        /// Called when the pane is sited; creates the host and asks the profiler for its window.
        /// </summary>
        protected override void Initialize()
        {
            base.Initialize();

            this.package = MemProfilerVsPackage.Instance;
            this.outOfProcConnector = this.package.OutOfProcConnector;
            this.windowManager = this.package.WindowManager;
            this.host = new OutOfProcWindowHost(this.package.VsThemeProvider, this.package.ReentrantSyncContext);

            this.outOfProcConnector.ConnectionLost += this.OutOfProcConnector_ConnectionLost;
            this.connectedServices = this.outOfProcConnector.GetConnectedServices();
            if (this.connectedServices == null)
            {
                this.HandleConnectionLost();
                return;
            }

            this.BeginCreateOutOfProcWindow();
        }

        /// <summary>
        /// Async void: all failures must be caught here, since nothing awaits this method.
        /// </summary>
        private async void BeginCreateOutOfProcWindow()
        {
            bool hostInitialized = false;
            IOutOfProcWindowService winService = null;
            OutOfProcWindowId windowId = OutOfProcWindowId.Empty;
            try
            {
                winService = this.connectedServices?.WindowService;
                if (winService != null)
                {
                    dbgLogger.Info("Create out-of-proc window '" + WindowType + "'.");
                    windowId = await winService.CreateWindowAsync(WindowType).ConfigureAwait(true);

                    IntPtr hOutProcWin = OutOfProcParameter.WidenSigned(await winService.GetWindowHandleAsync(windowId));

                    // The window may have been closed, or the connection lost, while waiting.
                    var windowManager = this.windowManager;
                    if (windowManager != null && this.host != null)
                    {
                        // The tool window is no document pane, so the host gets no pane.
                        this.host.Init(winService, windowId, hOutProcWin, null);
                        hostInitialized = true;

                        windowManager.AddHostWindow(this.host);
                    }
                }
            }
            catch (Exception ex)
            {
                this.package?.RemoteCallExceptionHandler.HandleException(ex, UnexpectedExceptionAction.Log);
            }
            finally
            {
                // A remote window that was created but never attached to the host would otherwise
                // leak in the other process.
                if (!hostInitialized && windowId != OutOfProcWindowId.Empty && winService != null)
                {
                    try
                    {
                        winService.Close(windowId);
                    }
                    catch
                    { }
                }
            }
        }

        private void OutOfProcConnector_ConnectionLost(object sender, EventArgs e)
        {
            this.HandleConnectionLost();
        }

        private void HandleConnectionLost()
        {
            this.Cleanup();

            this.host?.NotifyConnectionLost();
        }

        /// <summary>
        /// Unhooks the connection and drops the service references; it runs on connection loss and
        /// again on Dispose.
        /// </summary>
        private void Cleanup()
        {
            var windowManager = this.windowManager;
            if (windowManager != null && this.host != null)
            {
                windowManager.RemoveHostWindow(this.host);
            }
            this.windowManager = null;

            var outOfProcConnector = this.outOfProcConnector;
            if (outOfProcConnector != null)
            {
                outOfProcConnector.ConnectionLost -= this.OutOfProcConnector_ConnectionLost;
            }
            this.outOfProcConnector = null;
            this.connectedServices = null;
        }

        protected override bool PreProcessMessage(ref System.Windows.Forms.Message m)
        {
            // The hosted window sees keyboard messages first; only unhandled ones reach the pane.
            if (this.host != null && this.host.PreProcessMessage(ref m))
                return true;
            else
                return base.PreProcessMessage(ref m);
        }

        protected override void Dispose(bool disposing)
        {
            if (!this.isDisposed)
            {
                this.isDisposed = true;
                if (disposing)
                {
                    this.Cleanup();
                    this.host?.Dispose();
                    this.host = null;
                }
            }
            base.Dispose(disposing);
        }
    }
}
