/*
 * Checks that AssemblyDetails.FromFile reads the target CPU, the 32-bit preference, the console
 * subsystem and the framework version from prebuilt fixture programs, and that it gives null for a
 * file that is not an executable. Each fixture is looked up by name in the test assembly's base
 * directory.
 */
using System;
using System.IO;
using GaltaVan.Diagnostics;
using Xunit;

namespace GaltaVan.Tests
{
    /// <summary>
    /// AssemblyDetails.FromFile on the fixture programs that the build copies beside the tests.
    /// </summary>
    public class AssemblyDetailsTests
    {
        /// <summary>
        /// The folder the test assembly runs from, not the working directory, so the fixtures are
        /// found however the test runner was started.
        /// </summary>
        private static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Every 4.x build carries the metadata version v4.0.30319, which reads as Net4_0.
        /// </summary>
        [Theory]
        [InlineData("ConsoleApp.exe", "AnyCPU", false)]
        [InlineData("ConsoleAppX86.exe", "x86", false)]
        [InlineData("ConsoleAppX64.exe", "x64", false)]
        [InlineData("ConsoleAppPrefer32.exe", "AnyCPU", true)]
        public void ManagedConsoleProgramIsRead(string exe, string cpuVersion, bool prefer32Bit)
        {
            AssemblyDetails details = AssemblyDetails.FromFile(Path.Combine(BaseDir, exe), false);

            // CPUVersion is compared through ToString, so the expected text must match the enum
            // member name exactly. The Prefer32 fixture still reads as AnyCPU, and its preference
            // shows only in Prefer32Bit.
            Assert.Equal(cpuVersion, details.CPUVersion.ToString());
            Assert.Equal(prefer32Bit, details.Prefer32Bit);
            Assert.Equal(PESubSystem.Console, details.SubSystem);
            Assert.Equal(FrameworkVersion.Net4_0, details.FrameworkVersion);
        }

        [Fact]
        public void FileThatIsNotAnExecutableGivesNull()
        {
            // GetTempFileName creates an empty file; the text written next gives it content that
            // does not begin like a PE image.
            string file = Path.GetTempFileName();
            try
            {
                File.WriteAllText(file, "This is not an executable.");

                Assert.Null(AssemblyDetails.FromFile(file, true));
            }
            finally
            {
                // Runs even when the assertion fails, so no temp file is left behind.
                File.Delete(file);
            }
        }
    }
}
