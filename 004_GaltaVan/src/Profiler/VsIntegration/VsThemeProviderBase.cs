using System;
using System.Drawing;

using Microsoft.VisualStudio.Shell.Interop;

namespace GaltaVan.Profiler.VsIntegration
{
    /// <summary>
    /// Base of the versioned theme providers: names the IDE theme that a set of theme colours
    /// belongs to.
    /// </summary>
    public abstract class VsThemeProviderBase
    {
        /// <summary>
        /// The window panel colour and the menu background colour (the menu gradient's begin and end
        /// are the same colour) of each IDE theme.
        /// </summary>
        private static readonly ThemeColors[] Themes =
        {
            new ThemeColors("Light", Color.FromArgb(0xEE, 0xEE, 0xF2), Color.FromArgb(0xF6, 0xF6, 0xF6)),
            new ThemeColors("Dark", Color.FromArgb(0x2D, 0x2D, 0x30), Color.FromArgb(0x1B, 0x1B, 0x1C)),
            new ThemeColors("Blue", Color.FromArgb(0xCF, 0xD6, 0xE5), Color.FromArgb(0xE9, 0xEC, 0xEE)),
        };

        protected VsThemeProviderBase()
        {
        }

        public IVsUIShell UiShell { get; set; }

        /// <summary>
        /// Names the IDE theme whose colours these are. Colours of no known theme (a custom theme)
        /// get the theme with the nearest colours, by RGB distance summed over the three colours.
        /// </summary>
        protected internal static string GetMatchingThemeName(Color windowPanel, Color menuBegin, Color menuEnd)
        {
            string bestThemeName = null;
            int bestDistance = int.MaxValue;
            foreach (ThemeColors theme in Themes)
            {
                int distance = GetDistance(windowPanel, theme.WindowPanel)
                    + GetDistance(menuBegin, theme.Menu)
                    + GetDistance(menuEnd, theme.Menu);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    bestThemeName = theme.Name;
                }
            }

            return bestThemeName;
        }

        private static int GetDistance(Color c1, Color c2)
        {
            int r = c1.R - c2.R;
            int g = c1.G - c2.G;
            int b = c1.B - c2.B;
            return r * r + g * g + b * b;
        }

        private sealed class ThemeColors
        {
            internal readonly string Name;
            internal readonly Color WindowPanel;
            internal readonly Color Menu;

            internal ThemeColors(string name, Color windowPanel, Color menu)
            {
                this.Name = name;
                this.WindowPanel = windowPanel;
                this.Menu = menu;
            }
        }
    }
}
