using System;
using System.ServiceModel;

namespace GaltaVan.Profiler.VsIntegration.OutOfProc
{
    /// <summary>
    /// IDE commands forwarded to the profiler. OutOfProcWindowId.Empty addresses the profiler
    /// itself instead of one of its windows.
    /// </summary>
    [ServiceContract]
    public interface IOutOfProcCommandService
    {
        /// <summary>
        /// Runs the command; false when the profiler did not handle it.
        /// </summary>
        [OperationContract]
        bool ExecuteCommand(OutOfProcWindowId windowId, Guid cmdSetId, int cmdId);

        [OperationContract(IsOneWay = true)]
        void ExecuteOneWayCommand(OutOfProcWindowId windowId, Guid cmdSetId, int cmdId);

        [OperationContract]
        UpdateCommandResult UpdateCommand(OutOfProcWindowId windowId, Guid cmdSetId, int cmdId, out RemoteCommandData cmdData);
    }
}
