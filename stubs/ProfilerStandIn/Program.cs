// Stand-in for the profiler program (NmpProfiler.exe), which is not available here. The package
// starts it and talks to it over WCF named pipes; see the README. It needs Windows named pipes,
// so it does not run under Mono.
using System;
using System.Diagnostics;
using System.ServiceModel;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

using GaltaVan.Profiler.VsIntegration.OutOfProc;

namespace GaltaVan.ProfilerStandIn
{
    internal static class Program
    {
        /// <summary>
        /// Arguments, as the package's connector passes them: "&lt;base address&gt;"
        /// "&lt;ready event name&gt;" &lt;IDE process id&gt;. The services are hosted at
        /// &lt;base address&gt;Profiler/&lt;contract name&gt;; the event is signalled once they
        /// are open, and the program ends when the IDE process ends.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length != 3 || !int.TryParse(args[2], out int idePid))
            {
                Console.Error.WriteLine("Usage: NmpProfiler <base address> <ready event name> <IDE process id>");
                return 1;
            }

            string baseAddress = args[0];
            Application.EnableVisualStyles();
            // Service calls run on this thread, which owns the windows.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());

            var service = new StandInProfilerService();
            var host = new ServiceHost(service, new Uri(baseAddress));
            var binding = new NetNamedPipeBinding()
            {
                SendTimeout = TimeSpan.MaxValue,
                ReceiveTimeout = TimeSpan.MaxValue,
                MaxReceivedMessageSize = int.MaxValue,
                ReaderQuotas = XmlDictionaryReaderQuotas.Max,
            };
            foreach (Type contract in new[] { typeof(IOutOfProcService), typeof(IOutOfProcSessionService),
                typeof(IOutOfProcProjectService), typeof(IOutOfProcWindowService), typeof(IOutOfProcCommandService) })
            {
                host.AddServiceEndpoint(contract, binding, "Profiler/" + contract.Name);
            }
            host.Open();

            using (Process ide = Process.GetProcessById(idePid))
            {
                ide.EnableRaisingEvents = true;
                ide.Exited += (s, e) => Application.Exit();
                using (var readyEvent = EventWaitHandle.OpenExisting(args[1]))
                {
                    readyEvent.Set();
                }

                Application.Run();
            }

            host.Abort();
            service.CloseAllWindows();
            return 0;
        }
    }
}
