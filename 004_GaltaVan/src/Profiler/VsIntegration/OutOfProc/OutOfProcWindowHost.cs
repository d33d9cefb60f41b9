using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Interop;

using Microsoft.VisualStudio.Shell.Interop;

using GaltaVan.Diagnostics;

namespace GaltaVan.Profiler.VsIntegration.OutOfProc
{
    /// <summary>
    /// Shows a window of the profiler process inside a pane. The host has its own container
    /// window, painted in the theme's document background, and the profiler's window is made a
    /// child of it once <see cref="Init"/> has given its handle.
    /// </summary>
    internal class OutOfProcWindowHost : HwndHost
    {
        private static readonly ILogger DbgLogger = LoggerManager.GetLogger(typeof(OutOfProcWindowHost));

        private readonly IVsThemeProvider themeProvider;
        private readonly ReentrantSyncContext syncContext;

        private IOutOfProcWindowService windowService;
        private OutOfProcWindowPane pane;
        private IntPtr remoteWindow;
        private ContainerWindow container;

        internal OutOfProcWindowHost(IVsThemeProvider themeProvider, ReentrantSyncContext syncContext)
        {
            this.themeProvider = themeProvider;
            this.syncContext = syncContext;
            if (this.themeProvider != null)
                this.themeProvider.ThemeChanged += this.ThemeProvider_ThemeChanged;
        }

        /// <summary>
        /// True once the profiler's window has been given by Init, until the connection is lost.
        /// </summary>
        internal bool IsConnected
        {
            get { return this.windowService != null && !this.IsConnectionLost; }
        }

        internal bool IsConnectionLost { get; private set; }

        internal OutOfProcWindowId WindowId { get; private set; }

        /// <summary>
        /// The pane given to Init, or null.
        /// </summary>
        internal OutOfProcWindowPane Pane
        {
            get { return this.pane; }
        }

        /// <summary>
        /// Attaches the profiler's window <paramref name="hwnd"/>. The pane, if given, is
        /// activated when the window is clicked.
        /// </summary>
        internal void Init(IOutOfProcWindowService windowService, OutOfProcWindowId windowId, IntPtr hwnd, OutOfProcWindowPane pane)
        {
            this.windowService = windowService;
            this.WindowId = windowId;
            this.remoteWindow = hwnd;
            this.pane = pane;

            if (this.container != null)
                this.AttachRemoteWindow();
        }

        /// <summary>
        /// The profiler process is gone, and its window with it.
        /// </summary>
        internal void NotifyConnectionLost()
        {
            this.IsConnectionLost = true;
            this.remoteWindow = IntPtr.Zero;
            this.container?.Invalidate();
        }

        /// <summary>
        /// Hands keyboard messages for the host's windows to the profiler's window, which runs
        /// its own message loop in the other process. Returns true when the message was handed on.
        /// </summary>
        internal bool PreProcessMessage(ref System.Windows.Forms.Message m)
        {
            if (!this.IsConnected || this.remoteWindow == IntPtr.Zero || this.container == null)
                return false;

            if (!EditorPane2.KeyMsgsToPreProcess.Contains((uint)m.Msg))
                return false;

            IntPtr containerHandle = this.container.Handle;
            if (m.HWnd != containerHandle && !NativeMethods.IsChild(containerHandle, m.HWnd))
                return false;

            return NativeMethods.PostMessage(this.remoteWindow, (uint)m.Msg, m.WParam, m.LParam);
        }

        protected override HandleRef BuildWindowCore(HandleRef hwndParent)
        {
            this.container = new ContainerWindow(this, hwndParent.Handle);
            this.UpdateBackground();
            this.container.CreateControl();

            if (this.remoteWindow != IntPtr.Zero)
                this.AttachRemoteWindow();

            return new HandleRef(this, this.container.Handle);
        }

        protected override void DestroyWindowCore(HandleRef hwnd)
        {
            this.container?.Dispose();
            this.container = null;
        }

        /// <summary>
        /// Closes the profiler's window, unless the connection to it is lost.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (this.themeProvider != null)
                    this.themeProvider.ThemeChanged -= this.ThemeProvider_ThemeChanged;

                if (this.IsConnected)
                    this.syncContext.CallReentrant(this.windowService, s => s.Close(this.WindowId));

                this.windowService = null;
                this.remoteWindow = IntPtr.Zero;
                this.pane = null;
            }

            base.Dispose(disposing);
        }

        private void AttachRemoteWindow()
        {
            IntPtr containerHandle = this.container.Handle;
            int style = NativeMethods.GetWindowLong(this.remoteWindow, NativeMethods.GWL_STYLE);
            style = (style & ~(NativeMethods.WS_POPUP | NativeMethods.WS_CAPTION | NativeMethods.WS_THICKFRAME)) | NativeMethods.WS_CHILD;
            NativeMethods.SetWindowLong(this.remoteWindow, NativeMethods.GWL_STYLE, style);
            NativeMethods.SetParent(this.remoteWindow, containerHandle);
            this.ResizeRemoteWindow();
            NativeMethods.ShowWindow(this.remoteWindow, NativeMethods.SW_SHOW);
        }

        private void ResizeRemoteWindow()
        {
            if (this.remoteWindow != IntPtr.Zero && this.container != null)
            {
                var size = this.container.ClientSize;
                NativeMethods.MoveWindow(this.remoteWindow, 0, 0, size.Width, size.Height, true);
            }
        }

        /// <summary>
        /// A click in the profiler's window activates the pane's document frame, as a click in
        /// one of the IDE's own windows would.
        /// </summary>
        private void OnChildClicked()
        {
            if (this.pane == null)
                return;

            try
            {
                var frame = ((IServiceProvider)this.pane).GetService(typeof(SVsWindowFrame)) as IVsWindowFrame;
                frame?.Show();
            }
            catch (Exception ex) when (!ExceptionManager.IsFatalException(ex))
            {
                DbgLogger.Warn("Failed to activate the window frame.", ex);
            }
        }

        private void ThemeProvider_ThemeChanged(object sender, EventArgs e)
        {
            this.UpdateBackground();
        }

        private void UpdateBackground()
        {
            if (this.container != null && this.themeProvider != null)
            {
                this.container.BackColor = this.themeProvider.DocumentBackgroundColor;
                this.container.Invalidate();
            }
        }

        /// <summary>
        /// The host's own window: a child of the pane's window, with the profiler's window as
        /// its child.
        /// </summary>
        private sealed class ContainerWindow : System.Windows.Forms.Control
        {
            private readonly OutOfProcWindowHost owner;
            private readonly IntPtr parent;

            internal ContainerWindow(OutOfProcWindowHost owner, IntPtr parent)
            {
                this.owner = owner;
                this.parent = parent;
            }

            protected override System.Windows.Forms.CreateParams CreateParams
            {
                get
                {
                    var cp = base.CreateParams;
                    cp.Parent = this.parent;
                    cp.Style = NativeMethods.WS_CHILD | NativeMethods.WS_VISIBLE | NativeMethods.WS_CLIPCHILDREN;
                    return cp;
                }
            }

            protected override void OnResize(EventArgs e)
            {
                base.OnResize(e);
                this.owner.ResizeRemoteWindow();
            }

            protected override void WndProc(ref System.Windows.Forms.Message m)
            {
                // Child windows report button presses to their parent, also across processes.
                if (m.Msg == NativeMethods.WM_PARENTNOTIFY)
                {
                    int childMessage = (int)((long)m.WParam & 0xFFFF);
                    if (childMessage == NativeMethods.WM_LBUTTONDOWN || childMessage == NativeMethods.WM_RBUTTONDOWN
                        || childMessage == NativeMethods.WM_MBUTTONDOWN)
                    {
                        this.owner.OnChildClicked();
                    }
                }

                base.WndProc(ref m);
            }
        }

        private static class NativeMethods
        {
            internal const int GWL_STYLE = -16;
            internal const int WS_CHILD = 0x40000000;
            internal const int WS_VISIBLE = 0x10000000;
            internal const int WS_CLIPCHILDREN = 0x02000000;
            internal const int WS_POPUP = unchecked((int)0x80000000);
            internal const int WS_CAPTION = 0x00C00000;
            internal const int WS_THICKFRAME = 0x00040000;
            internal const int SW_SHOW = 5;
            internal const int WM_PARENTNOTIFY = 0x0210;
            internal const int WM_LBUTTONDOWN = 0x0201;
            internal const int WM_RBUTTONDOWN = 0x0204;
            internal const int WM_MBUTTONDOWN = 0x0207;

            [DllImport("user32.dll")]
            internal static extern int GetWindowLong(IntPtr hWnd, int nIndex);

            [DllImport("user32.dll")]
            internal static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

            [DllImport("user32.dll")]
            internal static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);

            [DllImport("user32.dll")]
            [return: MarshalAs(UnmanagedType.Bool)]
            internal static extern bool MoveWindow(IntPtr hWnd, int x, int y, int width, int height, [MarshalAs(UnmanagedType.Bool)] bool repaint);

            [DllImport("user32.dll")]
            [return: MarshalAs(UnmanagedType.Bool)]
            internal static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

            [DllImport("user32.dll")]
            [return: MarshalAs(UnmanagedType.Bool)]
            internal static extern bool IsChild(IntPtr hWndParent, IntPtr hWnd);

            [DllImport("user32.dll")]
            [return: MarshalAs(UnmanagedType.Bool)]
            internal static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
        }
    }
}
