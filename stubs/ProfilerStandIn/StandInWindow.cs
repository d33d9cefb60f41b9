// Stand-in for the profiler's session and project windows: a plain text window whose text loads
// from and saves to the session or project file. See Program.cs.
using System.Drawing;
using System.IO;
using System.Windows.Forms;

using GaltaVan.Profiler.VsIntegration.OutOfProc;

namespace GaltaVan.ProfilerStandIn
{
    /// <summary>
    /// Loading and saving both clear the text box's modified flag, which IsModified reports, and
    /// set the window title to the file name; any theme name containing "Dark", in any case, gives
    /// dark colors.
    /// </summary>
    internal sealed class StandInWindow : Form
    {
        private readonly TextBox textBox;

        internal StandInWindow(OutOfProcWindowId id, string windowType)
        {
            this.Id = id;
            this.WindowType = windowType;
            // No frame: the package's host makes the window a child of its pane.
            this.FormBorderStyle = FormBorderStyle.None;
            this.ShowInTaskbar = false;
            this.Text = windowType + " " + id;
            this.textBox = new TextBox() { Multiline = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Both };
            this.Controls.Add(this.textBox);
            this.CreateControl();
        }

        internal OutOfProcWindowId Id { get; }

        internal string WindowType { get; }

        internal FieldSet? FieldSet { get; set; }

        internal bool IsActive { get; private set; }

        internal bool IsModified
        {
            get { return this.textBox.Modified; }
        }

        internal void LoadFile(string filePath)
        {
            this.textBox.Text = File.ReadAllText(filePath);
            this.textBox.Modified = false;
            this.Text = Path.GetFileName(filePath);
        }

        internal void SaveFile(string filePath)
        {
            File.WriteAllText(filePath, this.textBox.Text);
            this.textBox.Modified = false;
            this.Text = Path.GetFileName(filePath);
        }

        internal void SetActive(bool isActive)
        {
            this.IsActive = isActive;
            if (isActive)
                this.textBox.Focus();
        }

        internal void SetTheme(string themeName)
        {
            bool dark = themeName != null && themeName.IndexOf("Dark", System.StringComparison.OrdinalIgnoreCase) >= 0;
            this.textBox.BackColor = dark ? Color.FromArgb(30, 30, 30) : SystemColors.Window;
            this.textBox.ForeColor = dark ? Color.Gainsboro : SystemColors.WindowText;
        }
    }
}
