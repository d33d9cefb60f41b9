/*
 * Declares a disposable connector to out-of-process services, offering both blocking and
 * cancellable asynchronous ways to connect and to obtain the connected OutOfProcServices, plus a
 * ConnectionLost event.
 */
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Process = System.Diagnostics.Process;
using GaltaVan.Diagnostics;
using System;
using System.Runtime.InteropServices.ComTypes;
using System.ServiceModel;
using GaltaVan.Profiler.Remote;
using System.Threading;
using GaltaVan.Profiler.Remote.Client;
using System.Diagnostics;
using Tasks = System.Threading.Tasks;

namespace GaltaVan.Profiler.VsIntegration.OutOfProc
{
    internal interface IOutOfProcConnector : IDisposable
    {
        event EventHandler ConnectionLost;
        OutOfProcServices ConnectedServices { get; }

#pragma warning disable VSTHRD200 // Use "Async" suffix for async methods
        Tasks.Task<bool> ConnectAsync(CancellationToken cancellationToken);
#pragma warning restore VSTHRD200 // Use "Async" suffix for async methods

        bool Connect();

        Tasks.Task<OutOfProcServices> GetConnectedServicesAsync(CancellationToken cancellationToken);
        OutOfProcServices GetConnectedServices();
    }
}
