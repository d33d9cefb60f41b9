using System.ServiceModel;
using System.Threading.Tasks;

namespace GaltaVan.Profiler.VsIntegration.OutOfProc
{
    /// <summary>
    /// Profiler projects shown in project windows, and the profiler's per-solution user options.
    /// </summary>
    [ServiceContract]
    public interface IOutOfProcProjectService
    {
        [OperationContract]
        bool IsProjectDirty(OutOfProcWindowId windowId);

        [OperationContract]
        Task LoadProjectAsync(OutOfProcWindowId windowId, string filePath);

        [OperationContract]
        bool SaveProject(OutOfProcWindowId windowId, string filePath);

        /// <summary>
        /// The options that the IDE stores in the solution's user options file.
        /// </summary>
        [OperationContract]
        byte[] GetUserOptionsData();

        [OperationContract]
        void SetUserOptionsData(byte[] data);

        [OperationContract]
        void SolutionClosed();
    }
}
