using System;
using System.Drawing;

using Microsoft.VisualStudio.Shell.Interop;

namespace GaltaVan.Profiler.VsIntegration
{
    /// <summary>
    /// Tells the profiler's windows which IDE theme is active and which colours documents use.
    /// The implementation lives in the versioned services library, since the colour keys differ
    /// between IDE versions.
    /// </summary>
    public interface IVsThemeProvider
    {
        /// <summary>
        /// Raised when the IDE's colour theme changes.
        /// </summary>
        event EventHandler ThemeChanged;

        IVsUIShell UiShell { get; set; }

        Color DocumentBackgroundColor { get; }

        Color DocumentForegroundColor { get; }

        /// <summary>
        /// Gets the name of the IDE theme that matches the current colours best.
        /// </summary>
        string GetMatchingThemeName();
    }
}
