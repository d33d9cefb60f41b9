/*
 * Runs NmpHostCreator.exe as a separate process on a copy of the ConsoleApp fixture in a fresh
 * temp folder. It then starts the ConsoleApp.nmphost.exe written beside that copy and expects the
 * two arguments echoed one per line, exit code 2 and an entry point marked STAThread. A second
 * test expects exit code 1 when the creator gets no argument.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace GaltaVan.Tests
{
    /// <summary>
    /// Runs the real NmpHostCreator on a small console program, then the host it produced.
    /// </summary>
    public class HostCreatorTests
    {
        private static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// UseShellExecute must be false for output redirection. Standard output is read to the end
        /// before WaitForExit, so a child that fills the pipe cannot block. A null directory
        /// becomes "", which leaves the test process's current directory in use.
        /// </summary>
        private static int Run(string exe, string arguments, out string output, string directory = null)
        {
            var startInfo = new ProcessStartInfo(exe, arguments)
            {
                WorkingDirectory = directory ?? "",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
            };
            using (Process process = Process.Start(startInfo))
            {
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        [Fact]
        public void HostRunsTheProgramWithItsArgumentsAndExitCode()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                // Working on a copy in a throwaway folder keeps the generated host out of the
                // fixture folder and lets the finally block remove everything.
                string program = Path.Combine(dir, "ConsoleApp.exe");
                File.Copy(Path.Combine(BaseDir, "ConsoleApp.exe"), program);

                // The program is named relative to the current directory.
                Assert.Equal(0, Run(Path.Combine(BaseDir, "NmpHostCreator.exe"), "ConsoleApp.exe console", out _, dir));

                string host = Path.Combine(dir, "ConsoleApp.nmphost.exe");
                Assert.True(File.Exists(host));
                // The quoted second argument must reach the program as the single argument "second
                // arg". Splitting on both \r and \n with empty entries removed accepts either line
                // ending.
                int exitCode = Run(host, "first \"second arg\"", out string output);

                Assert.Equal(2, exitCode);
                Assert.Equal(new[] { "first", "second arg" },
                    output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
                // Loads the generated host as an assembly only to read the attributes on its entry
                // point.
                Assert.NotEmpty(System.Reflection.Assembly.LoadFile(host).EntryPoint
                    .GetCustomAttributes(typeof(STAThreadAttribute), false));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void CreatorWithoutArgumentExitsWithOne()
        {
            // No working directory is passed, so the creator runs in the test process's current
            // directory.
            Assert.Equal(1, Run(Path.Combine(BaseDir, "NmpHostCreator.exe"), "", out _));
        }
    }
}
