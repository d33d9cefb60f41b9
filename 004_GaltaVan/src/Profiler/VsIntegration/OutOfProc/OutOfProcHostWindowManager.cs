using System.Collections.Generic;

namespace GaltaVan.Profiler.VsIntegration.OutOfProc
{
    /// <summary>
    /// The host windows of the open panes, by the id of the profiler window they show.
    /// </summary>
    internal class OutOfProcHostWindowManager : IOutOfProcHostWindowManager
    {
        private readonly Dictionary<OutOfProcWindowId, OutOfProcWindowHost> hostWindows = new Dictionary<OutOfProcWindowId, OutOfProcWindowHost>();

        public void AddHostWindow(OutOfProcWindowHost win)
        {
            this.hostWindows[win.WindowId] = win;
        }

        /// <summary>
        /// Removes the window only if it is still the one registered for its id.
        /// </summary>
        public void RemoveHostWindow(OutOfProcWindowHost win)
        {
            if (this.hostWindows.TryGetValue(win.WindowId, out var registered) && registered == win)
                this.hostWindows.Remove(win.WindowId);
        }

        /// <summary>
        /// The host showing the window, or null.
        /// </summary>
        public OutOfProcWindowHost GetHostWindow(OutOfProcWindowId winId)
        {
            this.hostWindows.TryGetValue(winId, out var win);
            return win;
        }
    }
}
