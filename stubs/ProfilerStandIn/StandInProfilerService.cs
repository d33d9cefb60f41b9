// Stand-in for the profiler's five services (see Program.cs). One instance serves all five
// contracts; its calls run on the program's window thread.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;

using GaltaVan.Profiler.VsIntegration;
using GaltaVan.Profiler.VsIntegration.OutOfProc;

namespace GaltaVan.ProfilerStandIn
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true)]
    internal sealed class StandInProfilerService : IOutOfProcService, IOutOfProcSessionService, IOutOfProcProjectService,
        IOutOfProcWindowService, IOutOfProcCommandService
    {
        /// <summary>
        /// The variable that tells a process started for a session which session it belongs to.
        /// </summary>
        internal const string SessionEnvironmentVariable = "GALTAVAN_PROFILER_SESSION";

        private readonly Dictionary<OutOfProcWindowId, StandInWindow> windows = new Dictionary<OutOfProcWindowId, StandInWindow>();
        private readonly Dictionary<string, OutOfProcSessionInformation> testRunnerSessions = new Dictionary<string, OutOfProcSessionInformation>();
        private readonly Dictionary<Guid, string> startContexts = new Dictionary<Guid, string>();
        private readonly Dictionary<Guid, StartedProcessInfo> startedProcesses = new Dictionary<Guid, StartedProcessInfo>();
        private int lastWindowId;
        private byte[] userOptionsData;
        private string themeName;

        internal void CloseAllWindows()
        {
            foreach (var window in this.windows.Values.ToList())
                window.Dispose();
            this.windows.Clear();
        }

        private StandInWindow GetWindow(OutOfProcWindowId windowId)
        {
            if (!this.windows.TryGetValue(windowId, out var window))
                throw new FaultException("No window " + windowId + ".");
            return window;
        }

        private static IDictionary<string, string> CreateSessionEnvironment(string sessionId)
        {
            return new Dictionary<string, string>() { { SessionEnvironmentVariable, sessionId } };
        }

        #region IOutOfProcService

        public Task<bool> InitializeProfilerServiceAsync()
        {
            return Task.FromResult(true);
        }

        #endregion

        #region IOutOfProcWindowService

        public Task<OutOfProcWindowId> CreateWindowAsync(string windowType)
        {
            var id = new OutOfProcWindowId(++this.lastWindowId);
            var window = new StandInWindow(id, windowType);
            window.SetTheme(this.themeName);
            this.windows.Add(id, window);
            return Task.FromResult(id);
        }

        public Task<int> GetWindowHandleAsync(OutOfProcWindowId windowId)
        {
            // Window handles have 32 significant bits, also in 64-bit processes.
            return Task.FromResult(unchecked((int)this.GetWindow(windowId).Handle.ToInt64()));
        }

        public Task<string> GetWindowCaptionAsync(OutOfProcWindowId windowId)
        {
            return Task.FromResult(this.GetWindow(windowId).Text);
        }

        public void Close(OutOfProcWindowId windowId)
        {
            if (this.windows.TryGetValue(windowId, out var window))
            {
                this.windows.Remove(windowId);
                window.Dispose();
            }
        }

        public void OnWindowActivated(OutOfProcWindowId windowId)
        {
            this.GetWindow(windowId).SetActive(true);
        }

        public void OnWindowDeactivated(OutOfProcWindowId windowId)
        {
            this.GetWindow(windowId).SetActive(false);
        }

        /// <summary>
        /// The windows always agree: asking to save a modified document is the IDE's part.
        /// </summary>
        public bool PrepareClose(OutOfProcWindowId windowId)
        {
            return true;
        }

        public void SetHostThemeName(string themeName)
        {
            this.themeName = themeName;
            foreach (var window in this.windows.Values)
                window.SetTheme(themeName);
        }

        #endregion

        #region IOutOfProcCommandService

        public bool ExecuteCommand(OutOfProcWindowId windowId, Guid cmdSetId, int cmdId)
        {
            return false;
        }

        public void ExecuteOneWayCommand(OutOfProcWindowId windowId, Guid cmdSetId, int cmdId)
        {
            Trace.WriteLine($"Command {cmdSetId}:{cmdId} not handled.");
        }

        public UpdateCommandResult UpdateCommand(OutOfProcWindowId windowId, Guid cmdSetId, int cmdId, out RemoteCommandData cmdData)
        {
            cmdData = null;
            return UpdateCommandResult.NotHandled;
        }

        #endregion

        #region IOutOfProcProjectService

        public bool IsProjectDirty(OutOfProcWindowId windowId)
        {
            return this.GetWindow(windowId).IsModified;
        }

        public Task LoadProjectAsync(OutOfProcWindowId windowId, string filePath)
        {
            this.GetWindow(windowId).LoadFile(filePath);
            return Task.FromResult(true);
        }

        public bool SaveProject(OutOfProcWindowId windowId, string filePath)
        {
            this.GetWindow(windowId).SaveFile(filePath);
            return true;
        }

        public byte[] GetUserOptionsData()
        {
            return this.userOptionsData;
        }

        public void SetUserOptionsData(byte[] data)
        {
            this.userOptionsData = data;
        }

        /// <summary>
        /// The options belong to the solution, so they go with it.
        /// </summary>
        public void SolutionClosed()
        {
            this.userOptionsData = null;
        }

        #endregion

        #region IOutOfProcSessionService

        public bool IsSessionModified(OutOfProcWindowId windowId)
        {
            return this.GetWindow(windowId).IsModified;
        }

        public Task LoadSessionAsync(OutOfProcWindowId windowId, string filePath)
        {
            this.GetWindow(windowId).LoadFile(filePath);
            return Task.FromResult(true);
        }

        public bool SaveSession(OutOfProcWindowId windowId, string filePath)
        {
            this.GetWindow(windowId).SaveFile(filePath);
            return true;
        }

        public FieldSet[] GetAvailableFieldSets(OutOfProcWindowId windowId)
        {
            this.GetWindow(windowId);
            return (FieldSet[])Enum.GetValues(typeof(FieldSet));
        }

        public void SetFieldSet(OutOfProcWindowId windowId, FieldSet fieldSet, bool isOnlyFieldSet)
        {
            this.GetWindow(windowId).FieldSet = fieldSet;
        }

        public FieldSet? GetFieldSet(OutOfProcWindowId windowId)
        {
            return this.GetWindow(windowId).FieldSet;
        }

        public Task<SessionStatus> GetSessionStatusAsync(OutOfProcWindowId windowId)
        {
            var window = this.GetWindow(windowId);
            return Task.FromResult(new SessionStatus()
            {
                Message = window.Text + (window.IsModified ? " (modified)" : ""),
                WantAnimation = false,
            });
        }

        public Task<OutOfProcSessionInformation> StartTestRunnerSessionAsync(OutOfProcWindowId parentWindowId, string title)
        {
            string sessionId = Guid.NewGuid().ToString("N");
            string sessionFolder = Path.Combine(Path.GetTempPath(), "NmpProfiler", sessionId);
            Directory.CreateDirectory(sessionFolder);
            var info = new OutOfProcSessionInformation()
            {
                SessionId = sessionId,
                EnvironmentVariables = CreateSessionEnvironment(sessionId),
                TestSessionFilePath = Path.Combine(sessionFolder, "TestSession.prfsession"),
                TestCaseSessionFilePath = Path.Combine(sessionFolder, "TestCase.prfsession"),
                TestSessionFileEvent = "GaltaVan.Profiler." + sessionId + ".TestSessionFile",
            };
            this.testRunnerSessions.Add(sessionId, info);
            this.GetWindow(parentWindowId).Text = title;
            return Task.FromResult(info);
        }

        public bool IsSessionAvailable(string sessionId)
        {
            return this.testRunnerSessions.ContainsKey(sessionId);
        }

        public Task StopSessionAsync(string sessionId, SessionCloseAction closeAction)
        {
            this.testRunnerSessions.Remove(sessionId);
            return Task.FromResult(true);
        }

        public Task<OutOfProcStartProcessContext> BeginStartProcessAsync(string sessionId, bool isTargetProcess, DbgLaunchAction launchAction)
        {
            var context = new OutOfProcStartProcessContext(Guid.NewGuid(), CreateSessionEnvironment(sessionId));
            this.startContexts.Add(context.Id, sessionId);
            return Task.FromResult(context);
        }

        public Task AbortStartProcessAsync(Guid contextId)
        {
            this.startContexts.Remove(contextId);
            this.startedProcesses.Remove(contextId);
            return Task.FromResult(true);
        }

        public Task EndStartProcessAsync(Guid contextId)
        {
            this.startContexts.Remove(contextId);
            if (this.startedProcesses.TryGetValue(contextId, out var started))
            {
                this.startedProcesses.Remove(contextId);
                Trace.WriteLine($"Process started for the session: {started?.ProcessInfo}");
            }
            return Task.FromResult(true);
        }

        /// <summary>
        /// The stand-in has no profiler to inject.
        /// </summary>
        public Task<bool> InjectCallbackAsync(Guid contextId, int processId)
        {
            return Task.FromResult(false);
        }

        public Task NotifyProcessStartedAsync(Guid contextId, StartedProcessInfo startedProcess)
        {
            this.startedProcesses[contextId] = startedProcess;
            return Task.FromResult(true);
        }

        public Task StartProcessAsync(Guid contextId, string executable, string directory, string arguments, IDictionary<string, string> environment)
        {
            var startInfo = new ProcessStartInfo(executable, arguments) { WorkingDirectory = directory, UseShellExecute = false };
            // The session's variables come last, so they win over the program's own.
            foreach (var variable in (environment ?? new Dictionary<string, string>()).Concat(this.GetContextEnvironment(contextId)))
                startInfo.EnvironmentVariables[variable.Key] = variable.Value;
            Process.Start(startInfo)?.Dispose();
            return Task.FromResult(true);
        }

        public Task LaunchIEAsync(Guid contextId, string url)
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
            return Task.FromResult(true);
        }

        public Task StartWinStoreAppAsync(Guid contextId, string packageMoniker, string appUserModelId, IDictionary<string, string> environment)
        {
            Process.Start(new ProcessStartInfo("explorer.exe", @"shell:AppsFolder\" + appUserModelId) { UseShellExecute = true })?.Dispose();
            return Task.FromResult(true);
        }

        public void OnDebugContinue()
        {
            Trace.WriteLine("The debugger continued.");
        }

        private IDictionary<string, string> GetContextEnvironment(Guid contextId)
        {
            if (!this.startContexts.TryGetValue(contextId, out var sessionId))
                throw new FaultException("No process start " + contextId + ".");
            return CreateSessionEnvironment(sessionId);
        }

        #endregion
    }
}
