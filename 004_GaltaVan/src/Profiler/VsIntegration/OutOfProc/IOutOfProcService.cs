using System.ServiceModel;
using System.Threading.Tasks;

namespace GaltaVan.Profiler.VsIntegration.OutOfProc
{
    /// <summary>
    /// The profiler's general service.
    /// </summary>
    [ServiceContract]
    public interface IOutOfProcService
    {
        /// <summary>
        /// Prepares the profiler to serve the IDE's test tools; false when it can't.
        /// </summary>
        [OperationContract]
        Task<bool> InitializeProfilerServiceAsync();
    }
}
