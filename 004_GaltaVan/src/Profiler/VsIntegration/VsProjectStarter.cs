/*
 * Starts a Visual Studio project under the profiler by opening a profiling session start context
 * through the out-of-proc session service, resolving the project's launch targets and starting or
 * debugging each one. StartProjectAsync first asks a project helper for launch settings and falls
 * back to querying the project's debuggable configuration. StartProcesses then gives every target
 * its own start context and launches it directly or through the VS debugger. Every context opened
 * is later either ended, if its process was reported as started, or aborted, so the session
 * service never keeps a pending start. The static helpers build debugger target data: merged
 * environment, debug engine GUID blocks and process lookups.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using EnvDTE;
using Microsoft.VisualStudio.Shell.Interop;
using GaltaVan.Diagnostics;
using GaltaVan.Profiler.VsIntegration.OutOfProc;

namespace GaltaVan.Profiler.VsIntegration
{
    internal class VsProjectStarter
    {
        /// <summary>
        /// The logger name is the full type name with a leading "-" prepended.
        /// </summary>
        private static readonly ILogger DbgLogger = LoggerManager.GetLogger(
            "-" + typeof(VsProjectStarter).FullName);

        /// <summary>
        /// Gives access to the out-of-proc session service; StartProjectAsync requires it to be
        /// connected.
        /// </summary>
        private readonly OutOfProcConnector connector;
        private IVsSolutionBuildManager2 buildManager;

        /// <summary>
        /// Used to find the DTE project by name, extract its start info and reach the versioned
        /// service provider.
        /// </summary>
        private MemProfilerVsPackage projectLocator;
        /// <summary>
        /// Used only for debugger launches, when targets have been collected into the debug list in
        /// StartProcesses.
        /// </summary>
        private IVsDebugger4 vsDebugger;

        public VsProjectStarter(
            MemProfilerVsPackage projectLocator,
            IVsDebugger4 vsDebugger,
            IVsSolutionBuildManager2 buildManager,
            OutOfProcConnector connector
            )
        {
            // Null checks run before any field is assigned, so a failed construction leaves no
            // partly set instance.
            ArgumentChecker.NotNull(projectLocator, nameof(projectLocator));
            ArgumentChecker.NotNull(buildManager, nameof(buildManager));
            ArgumentChecker.NotNull(connector, nameof(connector));

            this.connector = connector;
            this.vsDebugger = vsDebugger ?? throw new ArgumentNullException(nameof(vsDebugger));
            this.projectLocator = projectLocator;
            this.buildManager = buildManager;
        }

        internal async Task StartProjectAsync(string sessionId, VsProject projectDescr, bool isDebugging, bool resourceTrackerEnabled)
        {
            // A null ConnectedServices or SessionService both mean not connected and lead to the
            // exception below.
            var sessionService = this.connector.ConnectedServices?.SessionService;
            if (sessionService == null)
                throw new InvalidOperationException("Out-of-proc process must be connected when calling StartProjectInMainThreadAsync.");

            var dteProject = this.projectLocator.LocateProject(projectDescr.ProjectName);

            var projectHelper = this.projectLocator.VsVersionedServiceProvider.CreateService<IVsProjectHelper>(
                "GaltaVan.Profiler.VsIntegration.VsProjectHelper");

            bool startedSession = false;
            // The project-level start context is opened before any launch settings are read; the
            // finally block below aborts it unless processes were handed over to StartProcesses.
            var projectStartContext = await sessionService.BeginStartProcessAsync(sessionId, false, DbgLaunchAction.Profile);

            try
            {
                // The helper gets the profiler environment from the start context so the returned
                // settings can carry it; a null result means it could not supply settings.
                var targets = await projectHelper.TryGetProjectLaunchSettingsAsync(
                    dteProject, projectStartContext.ProfilerEnvironment, isDebugging);

                if (targets == null)
                   targets = QueryLaunchSettings(sessionService, dteProject, projectDescr.ProjectItemName, isDebugging);

                // With no targets from either source nothing is launched, and because
                // startedSession is still false the finally block aborts the project context.
                if (targets == null)
                    return;
                
                // Set before StartProcesses runs, because StartProcesses ends or aborts
                // projectStartContext itself; aborting it here too would act on it twice.
                startedSession = true;
                await this.StartProcesses(sessionId, sessionService, isDebugging, projectStartContext, targets);
            }
            catch (ProjectLaunchException ex)
            {   
                // Launch failures are rewrapped with the same message so callers only need to
                // handle ProfilerException.
                throw new ProfilerException(ex.Message, ex);
            }
            catch (Exception profEx) when (!(profEx is ProfilerException) && !ExceptionManager.IsFatalException(profEx))
            {
                // This code catches most exceptions from above.
                // We cannot save the error messages directly to RemoteProcessInfo, as
                // all subsequent attempts to save to RemoteProcessInfo will fail.
                throw new ProfilerException("Failed to start project for profiling. " + profEx.Message, profEx);
            }
            finally
            {
                // True only when the code returned early with no targets or failed before reaching
                // StartProcesses.
                if (!startedSession)
                {
                    await sessionService.AbortStartProcessAsync(projectStartContext.Id);
                }
            }
        }

        /// <summary>
        /// Asks the project configuration for its debug targets, preferring the newer
        /// QueryDebuggableProjectCfg2 interface and using QueryDebuggableProjectCfg only when the
        /// newer one is not available. Returns null when start info is missing or the configuration
        /// reports zero targets.
        /// </summary>
        private IReadOnlyList<ProjectLaunchSettings>? QueryLaunchSettings(IOutOfProcSessionService sessionService, Project dteProject, string projectItemName, bool isDebugging)
        {
            IReadOnlyList<ProjectLaunchSettings>? targets = null;

            // Without debugging, NoDebug is set so the project reports targets for a plain run.
            uint launchFlags = 0;
            if (!isDebugging)
                launchFlags |= (uint)__VSDBGLAUNCHFLAGS.DBGLAUNCH_NoDebug;

            var startInfo = this.projectLocator.TryExtractVsProjectStartInfo(dteProject);

            var qdebugCfg2 = startInfo?.QueryDebuggableProjectCfg2;
            if (qdebugCfg2 != null)
            {
                // The buffer holds at most 10 targets; cActual[0] receives how many were filled,
                // and Take limits the copy to that count.
                var availTargets = new VsDebugTargetInfo4[10];
                uint[] cActual = new uint[1];
                qdebugCfg2.QueryDebugTargets(launchFlags, (uint)availTargets.Length, availTargets, cActual);
                
                if (cActual[0] > 0)
                {
                    // Each native target info becomes a ProjectLaunchSettings; the true argument
                    // is the same in both branches.
                    targets = availTargets.Take((int)cActual[0]).Select(t => new ProjectLaunchSettings(t, true)).ToList();
                }
            }
            else
            {
                var qdebugCfg = startInfo?.QueryDebuggableProjectCfg;
                if (qdebugCfg != null)
                {
                    var availTargets = new VsDebugTargetInfo2[10];
                    uint[] cActual = new uint[1];

                    qdebugCfg.QueryDebugTargets(launchFlags, (uint)availTargets.Length, availTargets, cActual);
                    if (cActual[0] > 0)
                    {
                        targets = availTargets.Take((int)cActual[0]).Select(t => new ProjectLaunchSettings(t, true)).ToList();
                    }
                }

            }

            return targets;
        }

        /// <summary>
        /// Opens one start context per target and dispatches on the launch operation. Targets that
        /// are already running or created suspended are reported at once, direct launches go
        /// through the session service, and with debugging every target is collected and launched
        /// together through the VS debugger. Returns whether the project-level context was reported
        /// as started.
        /// </summary>
        private async Task<bool> StartProcesses(string sessionId, IOutOfProcSessionService sessionService, bool isDebugging, OutOfProcStartProcessContext projectStartContext, IEnumerable<ProjectLaunchSettings> targets)
        {
            List<OutOfProcStartProcessContext> startContexts = new List<OutOfProcStartProcessContext>();
            // The project context is in startContexts from the start, so the final cleanup aborts
            // it unless it also reaches startedContexts.
            startContexts.Add(projectStartContext);
            List<OutOfProcStartProcessContext> startedContexts = new List<OutOfProcStartProcessContext>();
            List<(ProjectLaunchSettings Settings, OutOfProcStartProcessContext StartContext)> debugTargets = new List<(ProjectLaunchSettings, OutOfProcStartProcessContext)>();

            // Processes to resume after all project processes has been started.
            var resumeProcesses = new List<ProcessInfo>();

            bool hasStartedProjectProcess = false;

            try
            {
                foreach (var target in targets)
                {
                    // Each target gets its own start context even when it is later launched
                    // through the debugger.
                    var startContext = await sessionService.BeginStartProcessAsync(sessionId, true, DbgLaunchAction.Profile);
                    startContexts.Add(startContext);

                    switch (target.LaunchOperation)
                    {
                        case ProjectLaunchOperation.ProcessId:
                        case ProjectLaunchOperation.CreateProcessSuspended:
                            {
                                // Both operations refer to a process that already exists,
                                // identified by target.ProcessId; a lookup failure yields null and
                                // the process is still reported, with null details.
                                var procInfo = TryGetProcessInfo(target.ProcessId);
                                try
                                {
                                    StartedProcessInfo? startedProcess = null;
                                    if (procInfo != null)
                                    {
                                        startedProcess = new StartedProcessInfo
                                        {
                                            LaunchAction = DbgLaunchAction.Profile,
                                            ProcessInfo = procInfo.GetSerializationData()
                                        };

                                        // Only a process created suspended needs the profiler
                                        // callback injected; a failed injection is logged and
                                        // launching continues.
                                        if (target.LaunchOperation == ProjectLaunchOperation.CreateProcessSuspended)
                                        {
                                            if (!await sessionService.InjectCallbackAsync(startContext.Id, procInfo.Id))
                                            {
                                                DbgLogger.Error("Failed to inject profiler callback in already launched process.");
                                            }
                                        }
                                    }
                                    else
                                    {
                                        DbgLogger.Warn("Failed to find already running process.");
                                    }

                                    // The first already-existing process also stands for the
                                    // project itself, so the project context is reported once
                                    // using that process's details.
                                    if (!hasStartedProjectProcess)
                                    {
                                        // While technically the project process might not exist,
                                        // it's necessary to inform that a process with that moniker
                                        // has been started, so ATProfiler/RemoteProcessInfo etc. 
                                        // that wait for the profiled project to start can continue.

                                        await sessionService.NotifyProcessStartedAsync(projectStartContext.Id, startedProcess);
                                        startedContexts.Add(projectStartContext);
                                        hasStartedProjectProcess = true;
                                    }

                                    if (isDebugging)
                                    {
                                        debugTargets.Add((target, startContext));
                                    }
                                    else
                                    {
                                        // Without debugging the process already exists, so it is
                                        // reported started directly instead of through the
                                        // debugger loop.
                                        await sessionService.NotifyProcessStartedAsync(startContext.Id, startedProcess);
                                        startedContexts.Add(startContext);
                                    }

                                    if (target.LaunchOperation == ProjectLaunchOperation.CreateProcessSuspended && procInfo != null)
                                    {
                                        // We must transfer ownership of procInfo, so it isn't disposed in finally clause.
                                        resumeProcesses.Add(procInfo);
                                        procInfo = null;
                                    }

                                    startedProcess = null;
                                }
                                finally
                                {
                                    // procInfo is disposed here unless it was moved into
                                    // resumeProcesses above, in which case it is null.
                                    procInfo?.Dispose();
                                }
                            }
                            break;
                        // Without debugging, the session service starts the executable; the
                        // null-forgiving operators assume these settings always carry an
                        // executable, directory and arguments.
                        case ProjectLaunchOperation.CreateProcess:
                        case ProjectLaunchOperation.LaunchOutOfProc:
                            if (isDebugging)
                            {
                                debugTargets.Add((target, startContext));
                            }
                            else
                            {
                                await sessionService.StartProcessAsync(startContext.Id, target.Executable!, target.CurrentDirectory!, target.Arguments!, target.Environment);
                                startedContexts.Add(startContext);
                            }
                            break;
                        case ProjectLaunchOperation.LaunchInternetExplorer:
                            if (isDebugging)
                            {
                                debugTargets.Add((target, startContext));
                            }
                            else
                            {
                                await sessionService.LaunchIEAsync(startContext.Id, target.Executable!);
                            }
                            break;
                        case ProjectLaunchOperation.LaunchWindowsStoreApp:
                            if (isDebugging)
                            {
                                debugTargets.Add((target, startContext));
                            }
                            else
                            {
                                // A store app is started by package moniker and app user model ID
                                // rather than by executable path.
                                await sessionService.StartWinStoreAppAsync(startContext.Id, target.AppPackageLaunchInfo.PackageMoniker, target.AppPackageLaunchInfo.AppUserModelID, target.Environment);
                                startedContexts.Add(startContext);
                            }
                            break;
                        default:
                            // Unknown launch operations always go through the debugger, even when
                            // isDebugging is false.
                            debugTargets.Add((target, startContext));
                            break;
                    }
                }

                try
                {
                    // Launch "old-style" debug targets.
                    if (debugTargets.Count > 0)
                    {
                        // LaunchDebugTargets4 fills launchTargets in the same order as
                        // targetsArray, so index i in both arrays matches debugTargets[i].
                        var launchTargets = new VsDebugTargetProcessInfo[debugTargets.Count];
                        var targetsArray = debugTargets.Select(t => CreateDebugTarget(t.StartContext, t.Settings)).ToArray();
                        try
                        {
                            vsDebugger.LaunchDebugTargets4((uint)targetsArray.Length, targetsArray, launchTargets);

                            for (int targetIndex = 0; targetIndex < launchTargets.Length; targetIndex++)
                            {
                                var (debugTarget, startContext) = debugTargets[targetIndex];
                                // A zero process ID from the debugger falls back to the ID in the
                                // settings; if that is also 0, TryGetProcessInfo returns null and
                                // the process is reported with no details.
                                var processId = (int)launchTargets[targetIndex].dwProcessId;
                                if (processId == 0)
                                    processId = debugTarget.ProcessId;
                                using (var procInfo = TryGetProcessInfo(processId))
                                {
                                    StartedProcessInfo? startedProcess = null;
                                    if (procInfo != null)
                                    {
                                        startedProcess = new StartedProcessInfo
                                        {
                                            LaunchAction = DbgLaunchAction.Profile,
                                            ProcessInfo = procInfo.GetSerializationData()
                                        };
                                    }

                                    await sessionService.NotifyProcessStartedAsync(startContext.Id, startedProcess);
                                    startedContexts.Add(startContext);
                                }
                            }
                        }
                        finally
                        {
                            // The native target infos are released even if the debugger launch
                            // throws.
                            foreach (var target in targetsArray)
                            {
                                ProjectLaunchSettings.FreeTargetInfo(target);
                            }
                        }
                    }
                }
                finally
                {
                    // Suspended processes are resumed only after all targets were handled, and
                    // this runs even if the debugger launch fails, so none stays suspended.
                    foreach (var resumeProcess in resumeProcesses)
                    {
                        resumeProcess.ResumePrimaryThread();
                        resumeProcess.Dispose();
                    }
                }

            }
            finally
            {
                // Make sure that all Started sessions are ended before we
                // abort non-started sessions.

                foreach (var startContext in startedContexts)
                {
                    // Started contexts are ended first, matching the comment above, before any
                    // leftover context is aborted.
                    await sessionService.EndStartProcessAsync(startContext.Id);
                }

                foreach (var startContext in startContexts)
                {
                    // A context not in startedContexts, such as the project context when no
                    // existing process was reported, is aborted here.
                    if (!startedContexts.Contains(startContext))
                    {
                        await sessionService.AbortStartProcessAsync(startContext.Id);
                    }
                }
            }

            return hasStartedProjectProcess;
        }

        /// <summary>
        /// Splits a NUL-separated block of NAME=VALUE entries into a dictionary; a null input gives
        /// an empty one. For "A=1\0B=2\0" the result maps A to 1 and B to 2. Only entries that
        /// split into exactly two parts on '=' with a non-empty name are kept, so "X=y=z" or a bare
        /// "X" is skipped, and a later duplicate name overwrites an earlier one.
        /// </summary>
        protected static StringDictionary SplitEnvironmentString(string fullEnvString)
        {
            StringDictionary envs = new StringDictionary();
            if (fullEnvString != null)
            {
                string[] separators = { "\0" };

                string[] envVars = fullEnvString.Split(separators, StringSplitOptions.RemoveEmptyEntries);
                foreach (string envVar in envVars)
                {
                    string[] tokens = envVar.Split(new char[] { '=' });
                    if (tokens.Length == 2 && !string.IsNullOrEmpty(tokens[0]))
                    {
                        envs[tokens[0]] = tokens[1];
                    }
                }
            }

            return envs;
        }

        /// <summary>
        /// Copies the GUIDs into one unmanaged block allocated with AllocCoTaskMem; the block is
        /// not freed here, so whoever receives the pointer owns it.
        /// </summary>
        internal static IntPtr GetDebugEngineBytes(IList<Guid> guids)
        {
            byte[] guidBytes = GetGuidBytes(guids);
            IntPtr result = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(guidBytes.Length);
            System.Runtime.InteropServices.Marshal.Copy(guidBytes, 0, result, guidBytes.Length);
            return result;
        }

        internal static IList<Guid> GetDebugEngines(ProjectLaunchSettings info)
        {
            // The launch engine is always first, followed by any additional engines in their given
            // order; the capacity is sized for exactly that count.
            var list = new List<Guid>(1 + (info.AdditionalDebugEngines?.Count ?? 0)) { info.LaunchDebugEngineGuid };
            if (info.AdditionalDebugEngines != null)
                list.AddRange(info.AdditionalDebugEngines);
            return list;
        }

        private static byte[] GetGuidBytes(IList<Guid> guids)
        {
            // Each GUID takes 16 bytes, so two GUIDs give a 32-byte array with the second starting
            // at offset 16.
            var byteLen = Guid.Empty.ToByteArray().Length;
            var bytes = new byte[guids.Count * byteLen];
            for (int i = 0; i < guids.Count; i++)
            {
                guids[i].ToByteArray().CopyTo(bytes, i * byteLen);
            }
            return bytes;
        }

        /// <summary>
        /// Returns null for process ID 0 without a lookup, and also when the lookup throws; the
        /// failure is logged. The caller owns and must dispose a non-null result.
        /// </summary>
        private static ProcessInfo? TryGetProcessInfo(int processId)
        {
            ProcessInfo? procInfo = null;
            if (processId != 0)
            {
                try
                {
                    procInfo = ProcessInfo.FromProcessId(processId);
                }
                catch (Exception ex)
                {
                    DbgLogger.Warn("Failed to retrieve ProcessInfo from started processId, " + processId, ex);
                }
            }

            return procInfo;
        }

        /// <summary>
        /// Builds the native debugger target from the settings and replaces its environment with a
        /// merge of the target's own variables and the profiler's variables.
        /// </summary>
        private static VsDebugTargetInfo4 CreateDebugTarget(OutOfProcStartProcessContext startContext, ProjectLaunchSettings settings)
        {
            var target = settings.ToTargetInfo();

            var envs = new Dictionary<string, string>();
            // With no explicit working directory, NoCurrentDirectory is set. The target's own
            // variables are copied first.
            if (String.IsNullOrEmpty(settings.CurrentDirectory))
            {
                // Sometimes the default VS logic (when NoCurrentDirectory is not set) for deciding
                // what directory to use (sometimes the project directory is used, sometimes not depending
                // on how the application was run) doesn't seem to work for modern UI apps. Setting this
                // flag for apps with no explicit working directory seems to help.
                //
                // The flag does cause some warnings in app.UWP.debug.js in the VSEmulatorTools\Scripts\Extensions\Microsoft\VSEmulation\UWP directory.
                target.LaunchFlags |= (uint)_DEBUG_LAUNCH_FLAGS2.DBGLAUNCH_NoCurrentDirectory;
            }

            // Settings without an environment contribute nothing, and the target gets only the
            // profiler variables.
            if (settings.Environment != null)
            {
                foreach (string key in settings.Environment.Keys)
                {
                    envs[key] = settings.Environment[key];
                }
            }

            // Profiler variables are copied last, so on a duplicate name the profiler value
            // replaces the target's own.
            var profEnvs = startContext.ProfilerEnvironment;
            foreach (string key in profEnvs.Keys)
            {
                envs[key] = profEnvs[key];
            }

            // The merged dictionary is serialized into bstrEnv, replacing whatever environment
            // ToTargetInfo set.
            target.bstrEnv = ProjectLaunchSettings.GetSerializedEnvironmentString(envs);



            return target;
        }
    }
}
