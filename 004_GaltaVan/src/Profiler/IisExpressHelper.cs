using System;
using System.IO;

namespace GaltaVan.Profiler
{
    /// <summary>
    /// Finds IIS Express, which installs into "IIS Express" under Program Files: the 64-bit
    /// build under the 64-bit Program Files folder, the 32-bit build under Program Files (x86).
    /// </summary>
    public static class IisExpressHelper
    {
        public static bool IsIisExpressInstalled
        {
            get { return File.Exists( GetIisExpressPath( false ) ) || File.Exists( GetIisExpressPath( true ) ); }
        }

        public static string GetIisExpressPath( bool use64Bit )
        {
            // ProgramW6432 names the 64-bit Program Files folder also in a 32-bit process; a
            // 32-bit Windows has no such variable and only one Program Files folder.
            string programFiles = use64Bit
                ? Environment.GetEnvironmentVariable( "ProgramW6432" ) ?? Environment.GetFolderPath( Environment.SpecialFolder.ProgramFiles )
                : Environment.GetFolderPath( Environment.SpecialFolder.ProgramFilesX86 );
            return Path.Combine( Path.Combine( programFiles, "IIS Express" ), "iisexpress.exe" );
        }
    }
}
