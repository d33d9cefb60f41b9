/*
 * Code-behind for a XAML-defined control whose only logic is the constructor, which builds the
 * markup's visual tree.
 */
namespace GaltaVan.Profiler.VsIntegration
{
	using System.ComponentModel.Design;
	using System.Diagnostics.CodeAnalysis;

#pragma warning disable VSTHRD010 // Invoke single-threaded types on Main thread
	using EnvDTE;
#pragma warning restore VSTHRD010 // Invoke single-threaded types on Main thread

	using Microsoft.VisualStudio;
	using Microsoft.VisualStudio.OLE.Interop;
	using Microsoft.VisualStudio.Shell;
	using Microsoft.VisualStudio.Shell.Interop;

	using Task = System.Threading.Tasks.Task;

	/// <summary>
	/// Interaction logic for EditorHostControl.xaml.
	/// </summary>
	public partial class EditorHostControl
	{
		public EditorHostControl()
		{
			// InitializeComponent comes from the partial class generated from the XAML and loads
			// the declared elements; without it the control stays empty.
			this.InitializeComponent();
		}
	}
}
