using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading.Tasks;

namespace GaltaVan.Profiler.VsIntegration.OutOfProc
{
    /// <summary>
    /// Profiler sessions: the session windows, test-runner sessions and the processes that
    /// the IDE starts for a session.
    /// </summary>
    [ServiceContract]
    public interface IOutOfProcSessionService
    {
        [OperationContract]
        bool IsSessionModified(OutOfProcWindowId windowId);

        [OperationContract]
        Task LoadSessionAsync(OutOfProcWindowId windowId, string filePath);

        [OperationContract]
        bool SaveSession(OutOfProcWindowId windowId, string filePath);

        [OperationContract]
        FieldSet[] GetAvailableFieldSets(OutOfProcWindowId windowId);

        /// <param name="isOnlyFieldSet">True when the field set is the only one available.</param>
        [OperationContract]
        void SetFieldSet(OutOfProcWindowId windowId, FieldSet fieldSet, bool isOnlyFieldSet);

        /// <summary>
        /// The window's current field set, or null when it has none.
        /// </summary>
        [OperationContract]
        FieldSet? GetFieldSet(OutOfProcWindowId windowId);

        [OperationContract]
        Task<SessionStatus> GetSessionStatusAsync(OutOfProcWindowId windowId);

        /// <summary>
        /// Starts a test-runner session in the window <paramref name="parentWindowId"/>.
        /// </summary>
        [OperationContract]
        Task<OutOfProcSessionInformation> StartTestRunnerSessionAsync(OutOfProcWindowId parentWindowId, string title);

        [OperationContract]
        bool IsSessionAvailable(string sessionId);

        [OperationContract]
        Task StopSessionAsync(string sessionId, SessionCloseAction closeAction);

        /// <summary>
        /// Begins starting a process for the session: the project as a whole (isTargetProcess
        /// false) or one of its launch targets (true). The context's id names the start in the
        /// calls below, which end with EndStartProcessAsync or AbortStartProcessAsync.
        /// </summary>
        [OperationContract]
        Task<OutOfProcStartProcessContext> BeginStartProcessAsync(string sessionId, bool isTargetProcess, DbgLaunchAction launchAction);

        [OperationContract]
        Task AbortStartProcessAsync(Guid contextId);

        [OperationContract]
        Task EndStartProcessAsync(Guid contextId);

        /// <summary>
        /// Injects the profiler into a process started suspended.
        /// </summary>
        [OperationContract]
        Task<bool> InjectCallbackAsync(Guid contextId, int processId);

        /// <summary>
        /// Tells the profiler which process the IDE started; null when it could not be found.
        /// </summary>
        [OperationContract]
        Task NotifyProcessStartedAsync(Guid contextId, StartedProcessInfo startedProcess);

        [OperationContract]
        Task StartProcessAsync(Guid contextId, string executable, string directory, string arguments, IDictionary<string, string> environment);

        [OperationContract]
        Task LaunchIEAsync(Guid contextId, string url);

        [OperationContract]
        Task StartWinStoreAppAsync(Guid contextId, string packageMoniker, string appUserModelId, IDictionary<string, string> environment);

        /// <summary>
        /// The debugger continued after a break.
        /// </summary>
        [OperationContract]
        void OnDebugContinue();
    }
}
