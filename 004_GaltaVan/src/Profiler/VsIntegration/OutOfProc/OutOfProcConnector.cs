using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

using GaltaVan.Diagnostics;
using GaltaVan.Threading;

namespace GaltaVan.Profiler.VsIntegration.OutOfProc
{
    /// <summary>
    /// Connects the package to the profiler process over WCF named pipes.
    /// </summary>
    /// <remarks>
    /// On the first connect the connector hosts <see cref="OutOfProcVsService"/> at
    /// net.pipe://localhost/GaltaVan.Profiler/&lt;id&gt;/Vs, for the profiler to call back. It then
    /// starts the profiler program (NmpProfiler.exe in the folder that the profiler's registry
    /// keys name) with the arguments "&lt;base address&gt;" "&lt;ready event name&gt;" &lt;IDE process
    /// id&gt;. The profiler hosts its five services at &lt;base address&gt;Profiler/&lt;contract
    /// name&gt; and signals the event; the connector then opens a channel to each of them.
    /// When the profiler ends or a channel faults, the connection is lost: ConnectedServices
    /// turns null, ConnectionLost is raised, and the next connect starts the profiler again.
    /// </remarks>
    internal class OutOfProcConnector : IOutOfProcConnector
    {
        private static readonly ILogger DbgLogger = LoggerManager.GetLogger(typeof(OutOfProcConnector));

        internal const string ProfilerProgramName = "NmpProfiler.exe";

        /// <summary>
        /// How long the profiler may take to start and host its services.
        /// </summary>
        private static readonly TimeSpan ProfilerStartTimeout = TimeSpan.FromSeconds(60);

        private readonly MemProfilerVsPackage package;
        private readonly ISyncContextEx syncContext;
        private readonly ISyncContextEx reentrantSyncContext;

        /// <summary>
        /// Serializes connection attempts, so that only one profiler is started at a time.
        /// </summary>
        private readonly SemaphoreSlim connectLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Guards the connection state below, which the connection-lost handlers change from
        /// other threads.
        /// </summary>
        private readonly object stateLock = new object();

        private readonly string baseAddress;

        private ServiceHost vsServiceHost;
        private Process profilerProcess;
        private List<ICommunicationObject> channels;
        private volatile OutOfProcServices connectedServices;
        private bool isDisposed;

        internal OutOfProcConnector(MemProfilerVsPackage package, ISyncContextEx syncContext, ISyncContextEx reentrantSyncContext)
        {
            this.package = package;
            this.syncContext = syncContext;
            this.reentrantSyncContext = reentrantSyncContext;
            this.baseAddress = "net.pipe://localhost/GaltaVan.Profiler/" + Guid.NewGuid().ToString("N") + "/";
        }

        /// <summary>
        /// Raised, through the UI sync context, when the profiler's services have been connected.
        /// </summary>
        public event EventHandler Connected;

        /// <summary>
        /// Raised, through the UI sync context, when the profiler process ends or a channel to it
        /// faults.
        /// </summary>
        public event EventHandler ConnectionLost;

        /// <summary>
        /// The profiler's services, or null when not connected.
        /// </summary>
        public OutOfProcServices ConnectedServices
        {
            get { return this.connectedServices; }
        }

        /// <summary>
        /// Connects unless already connected. Returns false when the profiler can't be reached;
        /// throws OperationCanceledException when cancelled.
        /// </summary>
        public async Task<bool> ConnectAsync(CancellationToken cancellationToken)
        {
            if (this.connectedServices != null)
                return true;

            await this.connectLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (this.connectedServices != null)
                    return true;
                if (this.isDisposed)
                    return false;

                string profilerPath = FindProfilerProgram();
                if (profilerPath == null)
                {
                    DbgLogger.Error("The profiler program was not found.");
                    return false;
                }

                if (!this.OpenVsServiceHost())
                    return false;

                return await this.StartProfilerAsync(profilerPath, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                this.connectLock.Release();
            }
        }

        public bool Connect()
        {
            return this.ConnectAsync(CancellationToken.None).GetAwaiter().GetResult();
        }

        /// <summary>
        /// The connected services, connecting first if needed; null when the profiler can't be
        /// reached.
        /// </summary>
        public async Task<OutOfProcServices> GetConnectedServicesAsync(CancellationToken cancellationToken)
        {
            var services = this.connectedServices;
            if (services == null && await this.ConnectAsync(cancellationToken).ConfigureAwait(false))
                services = this.connectedServices;

            return services;
        }

        public OutOfProcServices GetConnectedServices()
        {
            var services = this.connectedServices;
            if (services == null && this.Connect())
                services = this.connectedServices;

            return services;
        }

        /// <summary>
        /// Closes the channels and the host, without raising ConnectionLost. The profiler ends by
        /// itself when the IDE process ends.
        /// </summary>
        public void Dispose()
        {
            Process process;
            List<ICommunicationObject> oldChannels;
            lock (this.stateLock)
            {
                this.isDisposed = true;
                this.connectedServices = null;
                process = this.profilerProcess;
                oldChannels = this.channels;
                this.profilerProcess = null;
                this.channels = null;
            }

            this.ReleaseConnection(process, oldChannels, false);

            this.vsServiceHost?.Abort();
            this.vsServiceHost = null;
        }

        /// <summary>
        /// The profiler program in the folder named by BaseProfilerPath under the current user's
        /// or the machine's profiler key; null when neither names an existing program.
        /// </summary>
        private static string FindProfilerProgram()
        {
            foreach (RegistryKey root in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                using (RegistryKey key = root.OpenSubKey(ProfilerRegistryKeys.BaseKeyName))
                {
                    if (key?.GetValue(ProfilerRegistryKeys.BaseProfilerPathValue) is string basePath && basePath.Length > 0)
                    {
                        string path = Path.Combine(basePath, ProfilerProgramName);
                        if (File.Exists(path))
                            return path;
                    }
                }
            }

            return null;
        }

        private static NetNamedPipeBinding CreateBinding()
        {
            // Calls wait for the other side as long as it takes (for example for a build or a
            // user's answer); a lost connection is detected by the faulted channel instead.
            return new NetNamedPipeBinding()
            {
                SendTimeout = TimeSpan.MaxValue,
                ReceiveTimeout = TimeSpan.MaxValue,
                MaxReceivedMessageSize = int.MaxValue,
                ReaderQuotas = XmlDictionaryReaderQuotas.Max,
            };
        }

        /// <summary>
        /// Hosts the IDE's service once, at the first connect; later connects reuse it.
        /// </summary>
        private bool OpenVsServiceHost()
        {
            if (this.vsServiceHost != null)
                return true;

            var vsService = new OutOfProcVsService(this.package, this.package.ProjectStarter, this.syncContext, this.reentrantSyncContext);
            var host = new ServiceHost(vsService, new Uri(this.baseAddress));
            try
            {
                host.AddServiceEndpoint(typeof(IOutOfProcVsService), CreateBinding(), "Vs");
                host.Open();
            }
            catch (Exception ex) when (!ExceptionManager.IsFatalException(ex))
            {
                DbgLogger.Error("Failed to host the out-of-proc VS service.", ex);
                host.Abort();
                return false;
            }

            this.vsServiceHost = host;
            return true;
        }

        private async Task<bool> StartProfilerAsync(string profilerPath, CancellationToken cancellationToken)
        {
            string readyEventName = "GaltaVan.Profiler." + Guid.NewGuid().ToString("N") + ".Ready";
            using (var readyEvent = new EventWaitHandle(false, EventResetMode.ManualReset, readyEventName))
            {
                Process process;
                try
                {
                    var startInfo = new ProcessStartInfo(profilerPath,
                        $"\"{this.baseAddress}\" \"{readyEventName}\" {Process.GetCurrentProcess().Id}")
                    {
                        UseShellExecute = false,
                        WorkingDirectory = Path.GetDirectoryName(profilerPath),
                    };
                    process = Process.Start(startInfo);
                }
                catch (Exception ex) when (!ExceptionManager.IsFatalException(ex))
                {
                    DbgLogger.Error("Failed to start the profiler program.", ex);
                    return false;
                }

                // A profiler that was started but not connected is killed, so it does not keep
                // the pipe addresses of the next attempt.
                bool isConnected = false;
                List<ICommunicationObject> openedChannels = new List<ICommunicationObject>();
                try
                {
                    int signalled;
                    using (var exitedHandle = new ProcessWaitHandle(process))
                    {
                        signalled = await Task.Run(() => WaitHandle.WaitAny(
                            new WaitHandle[] { readyEvent, exitedHandle, cancellationToken.WaitHandle },
                            ProfilerStartTimeout)).ConfigureAwait(false);
                    }

                    cancellationToken.ThrowIfCancellationRequested();
                    if (signalled != 0)
                    {
                        DbgLogger.Error(signalled == 1 ? "The profiler program ended before it was ready." : "The profiler program was not ready in time.");
                        return false;
                    }

                    OutOfProcServices services;
                    try
                    {
                        services = new OutOfProcServices(
                            this.OpenChannel<IOutOfProcService>(openedChannels),
                            this.OpenChannel<IOutOfProcSessionService>(openedChannels),
                            this.OpenChannel<IOutOfProcProjectService>(openedChannels),
                            this.OpenChannel<IOutOfProcWindowService>(openedChannels),
                            this.OpenChannel<IOutOfProcCommandService>(openedChannels));
                    }
                    catch (Exception ex) when (!ExceptionManager.IsFatalException(ex))
                    {
                        DbgLogger.Error("Failed to open the channels to the profiler.", ex);
                        return false;
                    }

                    lock (this.stateLock)
                    {
                        if (this.isDisposed)
                            return false;

                        this.profilerProcess = process;
                        this.channels = openedChannels;
                        this.connectedServices = services;
                        isConnected = true;
                    }

                    foreach (var channel in openedChannels)
                        channel.Faulted += this.OnConnectionLost;
                    process.Exited += this.OnConnectionLost;
                    // Raises Exited at once if the profiler has already ended.
                    process.EnableRaisingEvents = true;

                    this.syncContext.BeginInvokeAlways(() => this.Connected?.Invoke(this, EventArgs.Empty));
                    return true;
                }
                finally
                {
                    if (!isConnected)
                        this.ReleaseConnection(process, openedChannels, true);
                }
            }
        }

        private T OpenChannel<T>(List<ICommunicationObject> openedChannels)
        {
            var factory = new ChannelFactory<T>(CreateBinding(), new EndpointAddress(this.baseAddress + "Profiler/" + typeof(T).Name));
            // The factory is kept beside its channel, so that aborting the list frees both.
            openedChannels.Add(factory);
            T channel = factory.CreateChannel();
            var communicationObject = (ICommunicationObject)channel;
            openedChannels.Add(communicationObject);
            communicationObject.Open();
            return channel;
        }

        private void OnConnectionLost(object sender, EventArgs e)
        {
            Process process;
            List<ICommunicationObject> oldChannels;
            lock (this.stateLock)
            {
                // Only the first report of a connection counts; the process and the channels may
                // all report the same loss.
                if (this.connectedServices == null || (sender is Process p && p != this.profilerProcess)
                    || (sender is ICommunicationObject c && this.channels?.Contains(c) != true))
                    return;

                this.connectedServices = null;
                process = this.profilerProcess;
                oldChannels = this.channels;
                this.profilerProcess = null;
                this.channels = null;
            }

            DbgLogger.Warn("The connection to the profiler was lost.");
            // A profiler that can no longer be reached is ended, so a new one can take its pipes.
            this.ReleaseConnection(process, oldChannels, true);
            this.syncContext.BeginInvokeAlways(() => this.ConnectionLost?.Invoke(this, EventArgs.Empty));
        }

        private void ReleaseConnection(Process process, List<ICommunicationObject> oldChannels, bool killProcess)
        {
            if (oldChannels != null)
            {
                foreach (var channel in oldChannels)
                {
                    channel.Faulted -= this.OnConnectionLost;
                    channel.Abort();
                }
            }

            if (process != null)
            {
                process.Exited -= this.OnConnectionLost;
                try
                {
                    if (killProcess && !process.HasExited)
                        process.Kill();
                }
                catch (Exception ex) when (!ExceptionManager.IsFatalException(ex))
                {
                    DbgLogger.Warn("Failed to end the profiler process.", ex);
                }

                process.Dispose();
            }
        }

        /// <summary>
        /// Signalled when the process ends.
        /// </summary>
        private sealed class ProcessWaitHandle : WaitHandle
        {
            internal ProcessWaitHandle(Process process)
            {
                this.SafeWaitHandle = new SafeWaitHandle(process.Handle, false);
            }
        }
    }
}
