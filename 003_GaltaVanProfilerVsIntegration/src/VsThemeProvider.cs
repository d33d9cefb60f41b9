/*
 * Maps Visual Studio's current color theme onto the profiler's theme interface: it re-raises theme
 * change notifications and reads themed colors fresh on each call.
 */
using System;


using Microsoft.VisualStudio.PlatformUI;

namespace GaltaVan.Profiler.VsIntegration
{
#pragma warning disable CA1001 // Types that own disposable fields should be disposable - no need to unregister
	public class VsThemeProvider : VsThemeProviderBase, IVsThemeProvider
#pragma warning restore CA1001 // Types that own disposable fields should be disposable
{
		public VsThemeProvider()
		{
			// Subscribed once per instance, so ThemeChanged reports only theme switches that
			// happen after construction.
			VSColorTheme.ThemeChanged += this.VSColorTheme_ThemeChanged;
		}

		private void VSColorTheme_ThemeChanged(ThemeChangedEventArgs e)
		{
			// The Visual Studio event arguments are dropped, so listeners must re-read colors or
			// theme name themselves.
			this.ThemeChanged?.Invoke(this, EventArgs.Empty);
		}

#region IVsThemeProvider Members
		public event EventHandler ThemeChanged;

		Microsoft.VisualStudio.Shell.Interop.IVsUIShell IVsThemeProvider.UiShell
		{
			get => this.UiShell;

			set => this.UiShell = value;
		}

		/// <summary>
		/// The document colors come from the tool window color keys, not from editor keys.
		/// </summary>
		public System.Drawing.Color DocumentBackgroundColor
		{
			get
			{
				return VSColorTheme.GetThemedColor(EnvironmentColors.ToolWindowBackgroundColorKey);
			}
		}

		public System.Drawing.Color DocumentForegroundColor
		{
			get
			{
				return VSColorTheme.GetThemedColor(EnvironmentColors.ToolWindowTextColorKey);
			}
		}

		public string GetMatchingThemeName()
		{
			// The colors are sampled at call time and passed to the three-color overload, which
			// picks the name.
			System.Drawing.Color windowPanelColor = VSColorTheme.GetThemedColor(ThemedDialogColors.WindowPanelColorKey);
			System.Drawing.Color menuBackgroundBeginColor = VSColorTheme.GetThemedColor(EnvironmentColors.CommandBarMenuBackgroundGradientBeginColorKey);
			System.Drawing.Color menuBackgroundEndColor = VSColorTheme.GetThemedColor(EnvironmentColors.CommandBarMenuBackgroundGradientEndColorKey);

			return GetMatchingThemeName(windowPanelColor, menuBackgroundBeginColor, menuBackgroundEndColor);
		}
	}

#endregion
}
