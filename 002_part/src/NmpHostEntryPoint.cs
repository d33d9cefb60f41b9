using System;
using System.IO;
using System.Reflection;

///////////////////////////////////////////////////////////////////////////////////////////////

/// <summary>
/// The host executable that NmpHostCreator compiles beside a program. It runs that program inside
/// its own process, so the profiler can start the host in the program's place. The creator
/// defines STA or MTA from the program's entry point, and always CLR2.
/// </summary>
internal class NmpHostEntryPoint {
    #region Private Entry Point

#if STA
    [STAThread]
#elif MTA
    [MTAThread]
#endif
    private static int Main(string[] args) {
        // "C:\apps\tool.nmphost.exe" runs "C:\apps\tool.exe".
        string hostPath = Assembly.GetExecutingAssembly().Location;
        string programName = Path.GetFileNameWithoutExtension(
            Path.GetFileNameWithoutExtension(hostPath)) + ".exe";
        string programPath = Path.Combine(Path.GetDirectoryName(hostPath), programName);

        // The program's Main gets the host's arguments, and its exit code becomes the host's.
        return AppDomain.CurrentDomain.ExecuteAssembly(programPath, args);
    }

    #endregion
}
