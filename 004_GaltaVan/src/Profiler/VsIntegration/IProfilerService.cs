using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace GaltaVan.Profiler.VsIntegration
{
    /// <summary>
    /// Profiler sessions for the IDE's test tools: a test run creates a session, runs its tests
    /// with the session's environment and stops the session afterwards.
    /// </summary>
    public interface IProfilerService
    {
        /// <summary>
        /// Whether the licensed edition allows sessions to be created.
        /// </summary>
        bool CanCreateSession { get; }

        bool IsProfilerAvailable { get; }

        /// <summary>
        /// Returns null when no session could be started.
        /// </summary>
        Task<SessionInformation> CreateSessionAsync(string title, SessionCreateAction documentCreateAction);

        bool IsSessionAvailable(SessionId sessionId);

        Task StopSessionAsync(SessionId sessionId, SessionCloseAction documentCloseAction);
    }

    /// <summary>
    /// The service type under which IProfilerService is offered.
    /// </summary>
    [Guid("3C2E5B1A-7F64-4D0B-9A8E-2B6D1F0C4E71")]
    public interface SProfilerService2
    {
    }

    /// <summary>
    /// How the session document is created.
    /// </summary>
    public enum SessionCreateAction
    {
        /// <summary>
        /// The tests run without the debugger.
        /// </summary>
        Run,

        /// <summary>
        /// The tests run under the debugger.
        /// </summary>
        Debug,
    }

    /// <summary>
    /// What happens to the session document when the session stops.
    /// </summary>
    public enum SessionCloseAction
    {
        KeepOpen,

        Close,
    }

    /// <summary>
    /// Identifies a profiler session.
    /// </summary>
    public sealed class SessionId
    {
        private readonly string id;

        public SessionId(string id)
        {
            this.id = id;
        }

        /// <summary>
        /// Returns the id itself.
        /// </summary>
        public override string ToString()
        {
            return this.id;
        }
    }

    /// <summary>
    /// A started session and the environment variables that a test process needs to be
    /// profiled in it.
    /// </summary>
    public sealed class SessionInformation
    {
        public SessionInformation(SessionId sessionId, IReadOnlyDictionary<string, string> environmentVariables)
        {
            this.SessionId = sessionId;
            this.EnvironmentVariables = environmentVariables;
        }

        public SessionId SessionId { get; }

        public IReadOnlyDictionary<string, string> EnvironmentVariables { get; }
    }
}
