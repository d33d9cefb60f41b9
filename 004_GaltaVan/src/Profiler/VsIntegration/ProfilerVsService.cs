/*
 * Implements the profiler service on top of an out-of-process connector. Session creation first
 * initializes the remote profiler service, then opens a session editor in the package and starts a
 * test-runner session parented to that editor's window. Availability and stop requests go to the
 * remote session service using the session id's string form. Failures are logged and become null,
 * false or a silent no-op rather than being thrown.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

using GaltaVan.Diagnostics;

namespace GaltaVan.Profiler.VsIntegration
{
	using OutOfProc;

    class ProfilerVsService : IProfilerService
    {
		private static readonly ILogger DbgLogger = LoggerManager.GetLogger("-GaltaVan.Profiler.VsIntegration.ProfilerVsService");
		private readonly OutOfProcConnector outOfProcConnector;
		private MemProfilerVsPackage vsPackage;

		internal ProfilerVsService(MemProfilerVsPackage vsPackage, OutOfProcConnector outOfProcConnector)
        {
			this.vsPackage = vsPackage;
			this.outOfProcConnector = outOfProcConnector;
		}

        #region IProfilerService
        /// <inheritdoc />
        public bool CanCreateSession => vsPackage.Edition >= ProfilerEdition.Professional;

        /// <inheritdoc />
        public bool IsProfilerAvailable => true;

        /// <inheritdoc />
        #pragma warning disable CA1031 // Do not catch general exception types
        [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification ="Ok")]
		public async Task<SessionInformation> CreateSessionAsync( string title, SessionCreateAction documentCreateAction)
        {
			using (Logger.LogScope(DbgLogger, "CreateSession"))
			{
				try
				{
					OutOfProcServices connectedServices = this.outOfProcConnector.GetConnectedServices();
					bool proxySet = false;
					if (connectedServices != null)
					{
						// ConfigureAwait(true) resumes on the captured context, so the editor
						// created below is made there; the later awaits use false and may continue
						// on any thread.
						proxySet = await connectedServices.OutOfProcService.InitializeProfilerServiceAsync().ConfigureAwait(true);
					}

					if (proxySet)
					{
						// The editor is created before the session so its window id can be passed
						// as the session's parent; a Debug create action becomes the boolean
						// argument.
						EditorPane2 sessionEditor = vsPackage.CreateSessionEditor(OutOfProcWindowId.Empty, documentCreateAction == SessionCreateAction.Debug);
						OutOfProcWindowId parentWindowId = await sessionEditor.GetWindowIdAsync().ConfigureAwait(false);

						OutOfProcSessionInformation sessionInfo = await connectedServices.SessionService.StartTestRunnerSessionAsync(parentWindowId, title ).ConfigureAwait(false);
						if (sessionInfo is object)
						{
							// The environment variables are exposed to callers through a read-only
							// dictionary view.
							return new SessionInformation(new SessionId(sessionInfo.SessionId), new ReadOnlyDictionary<string, string>(sessionInfo.EnvironmentVariables));
						}
						else
						{
							DbgLogger.Error("Failed to start test runner session.");
						}
					}
				}
				catch (Exception x)
				{
					DbgLogger.Error("CreateSessionAsync call failed.", x);
				}
			}

			// Reached on every failure: no connection, initialization returning false, a null
			// session, or an exception.
			return null;
		}

        /// <inheritdoc />
        public bool IsSessionAvailable(SessionId sessionId)
        {
			ArgumentChecker.NotNull(sessionId, nameof(sessionId));

			var connectedServices = outOfProcConnector.ConnectedServices;
			try
			{
				// The short-circuit means a missing connection yields false without touching
				// SessionService.
				return connectedServices != null && connectedServices.SessionService.IsSessionAvailable(sessionId.ToString());
			}
			catch (Exception x)
			{
				DbgLogger.Error("IsSessionAvailable call failed.", x);
			}

			return false;
		}

        /// <inheritdoc />
        public async Task StopSessionAsync(SessionId sessionId, SessionCloseAction documentCloseAction)
        {
			ArgumentChecker.NotNull(sessionId, nameof(sessionId));

			OutOfProcServices connectedServices = this.outOfProcConnector.ConnectedServices;
			try
			{
				if (connectedServices != null)
				{
					await connectedServices.SessionService.StopSessionAsync(sessionId.ToString(), documentCloseAction).
						ConfigureAwait(false);
				}
			}
			catch (Exception x)
			{
				DbgLogger.Error("StopSessionAsync call failed.", x);
			}
		}
		#endregion
	}
}
