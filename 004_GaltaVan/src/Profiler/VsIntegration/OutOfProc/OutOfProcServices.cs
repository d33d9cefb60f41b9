/*
 * Bundles the five profiler service proxies so callers pass one object and reach each service
 * through its own property; the set is fixed at construction and cannot change afterwards.
 */
namespace GaltaVan.Profiler.VsIntegration.OutOfProc
{
    /// <summary>
    /// The profiler's services, one channel each, as opened by the connector.
    /// </summary>
    public class OutOfProcServices
    {
        /// <summary>
        /// Stores each argument as given; a null one is accepted here and only shows when its
        /// property is used.
        /// </summary>
        public OutOfProcServices(IOutOfProcService outOfProcService, IOutOfProcSessionService sessionService,
            IOutOfProcProjectService projectService, IOutOfProcWindowService windowService, IOutOfProcCommandService commandService)
        {
            this.OutOfProcService = outOfProcService;
            this.SessionService = sessionService;
            this.ProjectService = projectService;
            this.WindowService = windowService;
            this.CommandService = commandService;
        }

        public IOutOfProcService OutOfProcService { get; }

        public IOutOfProcSessionService SessionService { get; }

        public IOutOfProcProjectService ProjectService { get; }

        public IOutOfProcWindowService WindowService { get; }

        public IOutOfProcCommandService CommandService { get; }
    }
}
