using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceModel;
using System.Threading.Tasks;

using GaltaVan.Diagnostics;

namespace GaltaVan.Profiler.VsIntegration.OutOfProc
{
    /// <summary>
    /// The IDE's service, called back by the profiler process. Calls that fail with a
    /// ProfilerException return an OutOfProcFault fault, and cancelled calls an
    /// OperationCancelledFault.
    /// </summary>
    [ServiceContract]
    [ServiceKnownType(typeof(Serialization.VsProjectProfileProcessStartInfo))]
    [ServiceKnownType(typeof(Serialization.AzureComputeEmulatorStartInfo))]
    public interface IOutOfProcVsService
    {
        #region Process, debugger and build

        /// <summary>
        /// Takes the wire form of a process, as ProcessInfo.GetSerializationData produces it, so
        /// only the id crosses the channel and never a handle.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(OutOfProcFault))]
        [FaultContract(typeof(OperationCancelledFault))]
        StartedProcessInfo AttachDebugger(Serialization.ProcessInfo procInfo, ProcessType processType);

        [OperationContract]
        [FaultContract(typeof(OutOfProcFault))]
        [FaultContract(typeof(OperationCancelledFault))]
        Task<BuildProjectResult> BuildProjectAsync(VsProject project, bool needDeploy);

        [OperationContract]
        [FaultContract(typeof(OutOfProcFault))]
        [FaultContract(typeof(OperationCancelledFault))]
        Task<BuildProjectResult> BuildSolutionAsync(bool needDeploy);

        [OperationContract]
        [FaultContract(typeof(OutOfProcFault))]
        [FaultContract(typeof(OperationCancelledFault))]
        Task<Serialization.ProfileProcessStartInfo> ExtractProcessStartInfoAsync(VsProject project);

        /// <summary>
        /// Declares no typed fault, unlike its neighbours, so an error here cannot reach the caller
        /// as OutOfProcFault; the same holds for every operation below without FaultContract.
        /// </summary>
        [OperationContract]
        bool GetIsBuilding();

        [OperationContract]
        [FaultContract(typeof(OutOfProcFault))]
        [FaultContract(typeof(OperationCancelledFault))]
        bool GetIsSolutionLoaded();

        [OperationContract]
        [FaultContract(typeof(OutOfProcFault))]
        [FaultContract(typeof(OperationCancelledFault))]
        VsProject GetSelectedProject(bool allowItem);

        [OperationContract]
        [FaultContract(typeof(OutOfProcFault))]
        [FaultContract(typeof(OperationCancelledFault))]
        VsProject[] GetStartupProjects();

        [OperationContract]
        [FaultContract(typeof(OutOfProcFault))]
        [FaultContract(typeof(OperationCancelledFault))]
        Task<StartedProcessInfo> LaunchAppPackageAsync(WinStoreAppCollection appCollection, IDictionary<string, string> environment, bool anyCpuAs32Bit);

        [OperationContract]
        [FaultContract(typeof(OutOfProcFault))]
        [FaultContract(typeof(OperationCancelledFault))]
        Task<StartedProcessInfo> LaunchDebuggerAsync(ProcessStartInfo startInfo, ProcessType processType, string options, bool anyCpuAs32Bit);

        [OperationContract]
        Version GetDevEnvVersion();

        [OperationContract]
        int GetCurrentDbgProcessId();

        [OperationContract]
        [FaultContract(typeof(OutOfProcFault))]
        [FaultContract(typeof(OperationCancelledFault))]
        DebuggingState GetDebuggingState();

        [OperationContract]
        [FaultContract(typeof(OutOfProcFault))]
        [FaultContract(typeof(OperationCancelledFault))]
        bool IsDebuggingProcess(int processId);

        [OperationContract]
        [FaultContract(typeof(OutOfProcFault))]
        [FaultContract(typeof(OperationCancelledFault))]
        Task BeginCollectSnapshotAsync(int processId, bool inspectionOnly);

        /// <summary>
        /// One-way: the call returns once the message is sent, so the caller learns of no result or
        /// error, and WCF allows no fault contract on it.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void EndCollectSnapshot();

        /// <summary>
        /// Also one-way, while RemoveProfiledProcess is two-way and blocks until the IDE replies;
        /// the entry point travels as a long, wide enough for a 64-bit value.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void AddProfiledProcess(int procId, long fnDebuggerExchangeEntryPoint);

        [OperationContract]
        void RemoveProfiledProcess(int procId);

        [OperationContract]
        [FaultContract(typeof(OutOfProcFault))]
        [FaultContract(typeof(OperationCancelledFault))]
        Task StartProjectAsync(string sessionId, VsProject project, bool isDebugging, bool resourceTrackerEnabled);

        #endregion

        #region Test runner and UI

        [OperationContract]
        [FaultContract(typeof(OutOfProcFault))]
        [FaultContract(typeof(OperationCancelledFault))]
        bool InitTestRunnerClient(bool throwOnError);

        [OperationContract]
        [FaultContract(typeof(OutOfProcFault))]
        [FaultContract(typeof(OperationCancelledFault))]
        void UpdateTestRunnerEnvironment(OutOfProcSessionInformation testSessionInfo);

        /// <summary>
        /// The parameterless overload keeps the default operation name; the overload below needs
        /// its own Name because one WCF contract cannot hold two operations with the same name.
        /// </summary>
        [OperationContract]
        void UpdateUI();

        /// <summary>
        /// Updates a part of the UI (for example "StatusBar") of the IDE window that shows the
        /// profiler's window <paramref name="windowId"/>.
        /// </summary>
        [OperationContract(Name = "UpdateWindowUI")]
        void UpdateUI(OutOfProcWindowId windowId, string uiIdentifier);

        #endregion

        #region Source and decompilation

        [OperationContract]
        Task ShowSourceDocumentAsync(string documentName, int sourceLine);

        [OperationContract]
        Task ShowSourceAsync(string sourceCode, string language);

        [OperationContract]
        bool CanDecompile();

        [OperationContract]
        Task ShowDecompiledAsync(string assemblyPath, int token);

        /// <summary>
        /// Decompiles the method; CancelAsync with the same id cancels it.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(OutOfProcFault))]
        [FaultContract(typeof(OperationCancelledFault))]
        Task<string> GetDecompiledAsync(string assemblyPath, int token, Guid cancellationTokenId);

        [OperationContract]
        void CancelAsync(Guid cancellationTokenId);

        #endregion
    }
}
