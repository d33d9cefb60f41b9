/*
 * Reads the assembly named by the first argument without running it, looks for an STA or MTA
 * attribute on its entry point, and compiles NmpHostEntryPoint.cs with csc into a host executable
 * beside that assembly. The apartment found, plus the optional "console" argument, picks the
 * compiler defines and target kind. The compiler's exit code is returned as this program's exit
 * code, or 1 if anything throws first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

///////////////////////////////////////////////////////////////////////////////////////////////

internal class NmpHostCreator {
    #region Private Entry Point And Helper Methods

    private static int Main(string[] args) {
        try
        {
            // csc.exe is taken from the directory of the runtime this program is running on.
            string runtimeDirectory = RuntimeEnvironment.GetRuntimeDirectory();
            // A relative name is taken from the current directory, not the compiler's.
            string fileName = Path.GetFullPath(args[0]);

            // Only a second argument equal to "console", in any letter case, gives a console
            // target; no second argument or any other value gives /t:winexe.
            bool console = (args.Length > 1) &&
                args[1].Equals("console", StringComparison.OrdinalIgnoreCase);

            string directory = Path.GetDirectoryName(fileName);
            string baseName = Path.GetFileNameWithoutExtension(fileName);
            // Example: "C:\app\Foo.exe" gives "C:\app\Foo.nmphost.exe".
            string outputFileName = Path.Combine(directory, baseName + ".nmphost.exe");

            Uri codeBaseUri = new Uri(
                Assembly.GetExecutingAssembly().CodeBase, UriKind.Absolute);

            // The compiler runs in the directory holding this program, so the relative source name
            // NmpHostEntryPoint.cs is looked up there.
            string workingDirectory = Path.GetDirectoryName(codeBaseUri.LocalPath);
            ApartmentState apartmentState = ApartmentState.Unknown;

            // Reflection-only loading does not resolve references by itself, so this handler loads
            // each one by its display name when the entry point's attributes are read.
            AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve +=
                new ResolveEventHandler(CurrentDomain_ReflectionOnlyAssemblyResolve);

            IList<CustomAttributeData> customAttributes =
                CustomAttributeData.GetCustomAttributes(
                    Assembly.ReflectionOnlyLoadFrom(args[0]).EntryPoint);

            if (customAttributes != null)
            {
                // The first STA or MTA attribute found wins; with neither, the state stays Unknown
                // and no apartment define is passed.
                foreach (CustomAttributeData customAttribute in customAttributes)
                {
                    string attributeName = customAttribute.Constructor.DeclaringType.Name;

                    if (attributeName == "STAThreadAttribute")
                    {
                        apartmentState = ApartmentState.STA;
                        break;
                    }

                    if (attributeName == "MTAThreadAttribute")
                    {
                        apartmentState = ApartmentState.MTA;
                        break;
                    }
                }
            }

            StringBuilder arguments = new StringBuilder();

            // The quotes keep an output path that contains spaces together as one argument.
            arguments.Append("/platform:x86 \"/out:" + outputFileName + "\"");

            if (console)
                arguments.Append(" /t:exe");
            else
                arguments.Append(" /t:winexe");

            if (apartmentState == ApartmentState.STA)
                arguments.Append(" /d:STA");
            else if (apartmentState == ApartmentState.MTA)
                arguments.Append(" /d:MTA");

            arguments.Append(" /d:CLR2");
            arguments.Append(" NmpHostEntryPoint.cs");

            ProcessStartInfo startInfo = new ProcessStartInfo(
                Path.Combine(runtimeDirectory, "csc.exe"));

            startInfo.UseShellExecute = false;
            startInfo.Arguments = arguments.ToString();
            startInfo.CreateNoWindow = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.WorkingDirectory = workingDirectory;

            using (Process process = Process.Start(startInfo))
            {
                // The compiler's text output is read and discarded; only its exit code is
                // reported.
                process.StandardOutput.ReadToEnd();
                process.StandardError.ReadToEnd();
                process.WaitForExit();

                return process.ExitCode;
            }
        }
        catch (Exception)
        {
        }

        // Any exception, such as a missing first argument, an unreadable assembly or csc failing
        // to start, ends here with 1.
        return 1;
    }

    ///////////////////////////////////////////////////////////////////////////////////////

    private static Assembly CurrentDomain_ReflectionOnlyAssemblyResolve(
        object sender,
        ResolveEventArgs args
    )
    {
        return Assembly.ReflectionOnlyLoad(args.Name);
    }

    #endregion
}
