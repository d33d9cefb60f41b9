using System.ServiceModel;
using System.Threading.Tasks;

namespace GaltaVan.Profiler.VsIntegration.OutOfProc
{
    /// <summary>
    /// The profiler's windows, shown inside the IDE's document panes.
    /// </summary>
    [ServiceContract]
    public interface IOutOfProcWindowService
    {
        /// <summary>
        /// Creates a window of the given type ("ProfilerSession" or "ProfilerProject").
        /// </summary>
        [OperationContract]
        Task<OutOfProcWindowId> CreateWindowAsync(string windowType);

        /// <summary>
        /// The window's handle as a 32-bit value; widen it with OutOfProcParameter.WidenSigned.
        /// </summary>
        [OperationContract]
        Task<int> GetWindowHandleAsync(OutOfProcWindowId windowId);

        [OperationContract]
        Task<string> GetWindowCaptionAsync(OutOfProcWindowId windowId);

        [OperationContract]
        void Close(OutOfProcWindowId windowId);

        [OperationContract]
        void OnWindowActivated(OutOfProcWindowId windowId);

        [OperationContract]
        void OnWindowDeactivated(OutOfProcWindowId windowId);

        /// <summary>
        /// Asks the window (or, for OutOfProcWindowId.Empty, all windows) whether it may close;
        /// false keeps it open.
        /// </summary>
        [OperationContract]
        bool PrepareClose(OutOfProcWindowId windowId);

        [OperationContract]
        void SetHostThemeName(string themeName);
    }
}
