namespace GaltaVan.Profiler.VsIntegration
{
    using GaltaVan.Profiler.VsIntegration.OutOfProc;
    using GaltaVan.Threading;
    using System;
    using System.ComponentModel.Design;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Threading;
    using EnvDTE;
    using Microsoft.VisualStudio.Shell.Interop;

    /// <summary>
    /// The package's start: gets the IDE's services and creates and joins the parts the package
    /// works with.
    /// </summary>
    public sealed partial class MemProfilerVsPackage
    {
        /// <summary>
        /// Runs on the main thread. When the package loads asynchronously the IDE's services are
        /// fetched through the async service provider; otherwise through GetService, so every
        /// await here completes at once and the synchronous Initialize can wait for it.
        /// </summary>
        private async Task MainThreadInitialization(bool async)
        {
            this.dte = await this.GetIdeServiceAsync<DTE>(typeof(SDTE), async);

            await this.InitDevEnvVersionAsync();
            this.VsVersionedServiceProvider = new VsVersionedServiceProvider(this.devEnvVersion);

            this.Edition = this.GetProfilerEdition();

            Dispatcher mainDispatcher = Dispatcher.CurrentDispatcher;
            this.reentrantSyncContext = new ReentrantSyncContext(mainDispatcher, this.RemoteCallExceptionHandler);
            this.syncContext = new MainThreadSyncContext(mainDispatcher);

            this.vsSolution = await this.GetIdeServiceAsync<IVsSolution>(typeof(SVsSolution), async);
            this.solutionBuildManager = await this.GetIdeServiceAsync<IVsSolutionBuildManager2>(typeof(SVsSolutionBuildManager), async);
            IVsDebugger4 vsDebugger = await this.GetIdeServiceAsync<IVsDebugger4>(typeof(SVsShellDebugger), async);

            // The theme provider comes from the library of the running IDE version; without it the
            // profiler's windows keep their own theme.
            this.VsThemeProvider = this.VsVersionedServiceProvider.CreateService<IVsThemeProvider>(
                "GaltaVan.Profiler.VsIntegration.VsThemeProvider");
            if (this.VsThemeProvider != null)
            {
                this.VsThemeProvider.UiShell = await this.GetIdeServiceAsync<IVsUIShell>(typeof(SVsUIShell), async);
                this.VsThemeProvider.ThemeChanged += this.VsThemeProvider_ThemeChanged;
                this.currentTheme = this.VsThemeProvider.GetMatchingThemeName();
            }

            this.WindowManager = new OutOfProcHostWindowManager();
            this.OutOfProcConnector = new OutOfProcConnector(this, this.syncContext, this.reentrantSyncContext);
            this.OutOfProcConnector.Connected += this.OutOfProcConnector_Connected;

            this.ProjectStarter = new VsProjectStarter(this, vsDebugger, this.solutionBuildManager, this.OutOfProcConnector);

            this.lazyProfilerVsService = new Lazy<ProfilerVsService>(
                () => new ProfilerVsService(this, this.OutOfProcConnector));
            ((IServiceContainer)this).AddService(typeof(SProfilerService2), this.CreateProfilerService, true);

            this.RegisterEditorFactory(new SessionEditorFactory(this, this.OutOfProcConnector, this.WindowManager));
            this.RegisterEditorFactory(new ProjectEditorFactory(this, this.OutOfProcConnector, this.WindowManager));

            this.vsSolution.AdviseSolutionEvents(this, out this.solutionEventsCookie);

            this.dteEvents = this.dte.Events;
            this.debuggerEvents = this.dteEvents.DebuggerEvents;
            this.debuggerEvents.OnEnterRunMode += this.DebuggerEvents_OnEnterRunMode;
            this.debuggerEvents.OnEnterBreakMode += this.DebuggerEvents_OnEnterBreakMode;

            // The connection is not awaited: the IDE's start does not wait for the profiler.
            this.OutOfProcConnector.ConnectAsync(CancellationToken.None).Forget(this.HandleRemoteCallException);
        }

        private async Task<TService> GetIdeServiceAsync<TService>(Type serviceType, bool async)
            where TService : class
        {
            if (async)
            {
                return await this.GetServiceAsync<TService>(serviceType);
            }

            return this.GetService(serviceType) as TService;
        }

        /// <summary>
        /// The build events are hooked on the first build the profiler asks for, and only once.
        /// </summary>
        /// <returns>Whether the build events are hooked; false before the package is initialized.</returns>
        private bool HookBuildEvents()
        {
            if (this.dteBuildEvents == null && this.dteEvents != null)
            {
                BuildEvents buildEvents = this.dteEvents.BuildEvents;
                buildEvents.OnBuildDone += this.dteBuildEvents_OnBuildDone;
                buildEvents.OnBuildProjConfigDone += this.BuildEvents_OnBuildProjConfigDone;
                // The events object is kept in a field, since the DTE stops raising the events once
                // it has been collected.
                this.dteBuildEvents = buildEvents;
            }

            return this.dteBuildEvents != null;
        }

        /// <summary>
        /// Invokes on the main thread, through its dispatcher; calls made on the main thread run
        /// at once.
        /// </summary>
        private sealed class MainThreadSyncContext : ISyncContextEx
        {
            private readonly Dispatcher dispatcher;

            internal MainThreadSyncContext(Dispatcher dispatcher)
            {
                this.dispatcher = dispatcher;
            }

            public bool InvokeRequired
            {
                get { return !this.dispatcher.CheckAccess(); }
            }

            public void BeginInvokeAlways(Action action)
            {
                this.dispatcher.BeginInvoke(action);
            }

            public void BeginInvokeIfRequired(Action action)
            {
                if (this.InvokeRequired)
                {
                    this.dispatcher.BeginInvoke(action);
                }
                else
                {
                    action();
                }
            }

            public void Invoke(Action action)
            {
                if (this.InvokeRequired)
                {
                    this.dispatcher.Invoke(action);
                }
                else
                {
                    action();
                }
            }
        }
    }
}
