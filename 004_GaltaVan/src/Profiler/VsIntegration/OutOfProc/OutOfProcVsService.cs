using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.ServiceModel;

using EnvDTE;
using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.CallStack;
using Microsoft.VisualStudio.Debugger.Clr;
using Microsoft.VisualStudio.Debugger.Evaluation;
using Microsoft.VisualStudio.Shell.Interop;
using GaltaVan.Diagnostics;
using GaltaVan.Threading;
using GaltaVan.Util;

namespace GaltaVan.Profiler.VsIntegration.OutOfProc
{
	/// <summary>
	/// Class implementing IOutOfProcVsService. This class simply delegate the calls
	/// to the provided MemProfilerVsPackage/VsProfilerTestRunner instances.
	/// All public methods should catch and rethrow any exceptions as FaultExceptions.
	/// This is required for exceptions to be serialized properly across
	/// the named-pipe/local service boundary.
	/// </summary>
	[ServiceBehavior(UseSynchronizationContext = false, InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true)]
	internal class OutOfProcVsService : IOutOfProcVsService
    {
		private const string CSharpEvalPrefix = "@C#-eval@";

		private readonly OutOfProcCancellationHelper cancellationHelper = new OutOfProcCancellationHelper();
		private readonly MemProfilerVsPackage package;
        private readonly VsProjectStarter projectStarter;
        private ISyncContextEx reentrantSyncContext;
        /// <summary>
        /// Used by LaunchAppPackageAsync and every InvokeAsync wrapper, which in turn serve
        /// LaunchDebuggerAsync and the snapshot methods.
        /// </summary>
        private ISyncContextEx syncContext;

		internal OutOfProcVsService(MemProfilerVsPackage package, VsProjectStarter projectStarter, ISyncContextEx syncContext, ISyncContextEx reentrantSyncContext)
		{
			this.package = package;
            this.projectStarter = projectStarter;
            this.reentrantSyncContext = reentrantSyncContext;
            this.syncContext = syncContext;
            InitCanDecompile();
		}

		public StartedProcessInfo AttachDebugger(Serialization.ProcessInfo procInfo, ProcessType processType)
		{
			// Calls the context directly without the wrappers' logging; HandleHostException turns
			// a ProfilerException or cancellation into a fault, and any other exception is
			// rethrown unchanged.
			return reentrantSyncContext.Invoke(() =>
			{
				try
				{
					return package.AttachDebugger(new ProcessInfo(procInfo), processType);
				}
				catch (Exception ex)
				{
					this.HandleHostException(ex);
					throw;
				}
			});
		}

		public Task<BuildProjectResult> BuildProjectAsync(VsProject project, bool needDeploy)
		{
			return ReentrantInvokeAsync(
				nameof(BuildProjectAsync),
				() => package.BuildProjectAsync(project, needDeploy));
		}

		public Task<BuildProjectResult> BuildSolutionAsync(bool needDeploy)
		{
			return ReentrantInvokeAsync(
				nameof(BuildSolutionAsync),
				() => package.BuildSolutionAsync(needDeploy));
		}

		public Task<Serialization.ProfileProcessStartInfo> ExtractProcessStartInfoAsync(
			VsProject project)
		{
			// A null project yields an empty start-info object instead of a call into the package,
			// so the client receives a default result.
			return ReentrantInvokeAsync(nameof(ExtractProcessStartInfoAsync), () =>
				project != null
					? package.ExtractProcessStartInfoAsync(project)
					: Task.FromResult(new Serialization.ProfileProcessStartInfo()));
		}

		public bool GetIsBuilding()
		{
			// Reads the flag on the calling WCF thread without going through either sync context.
			DbgLogger.Debug($"GetIsBuilding: {package.IsBuilding}");
			return package.IsBuilding;
		}

		public bool GetIsSolutionLoaded()
		{
			return ReentrantInvoke(() => package.IsSolutionLoaded);
		}

		public VsProject GetSelectedProject(bool allowItem)
		{
			return ReentrantInvoke(() => package.GetSelectedProject(allowItem));
		}

		public VsProject[] GetStartupProjects()
		{
			// Passing log:false disables the begin and end markers for this call, while the other
			// callers get their member name as the log label.
			return ReentrantInvoke(package.GetStartupProjects, log:false);
		}

		public bool InitTestRunnerClient(bool throwOnError)
		{
			try
			{
				// HandleHostException throws a FaultException for cancellation or
				// ProfilerException and returns false otherwise, so every other exception is
				// rethrown here.
				return reentrantSyncContext.Invoke<bool>(() => package.InitTestRunnerClient(throwOnError));
			}
			catch (Exception ex)
			{
				if (!HandleHostException(ex))
					throw;
			}

			return false;
		}

		public async Task<StartedProcessInfo> LaunchAppPackageAsync(WinStoreAppCollection appCollection, IDictionary<string, string>? environment, bool anyCpuAs32Bit)
        {
            try
            {
                // A null Apps array makes the null-conditional length null, which is not equal to
                // 1, so a missing array and a count other than one both fall through to the
                // InvalidOperationException; for example, two apps throw.
                if (appCollection.Apps?.Length == 1)
                    return await syncContext.InvokeAsync(() => package.LaunchAppPackage(appCollection.Apps[0], environment, anyCpuAs32Bit));

				throw new InvalidOperationException("LaunchAppPackageAsync should be called with an App collection containing a single app");
			}
            catch (Exception ex)
            {
                // InvalidOperationException is not converted by HandleHostException and is
                // rethrown as is.
                this.HandleHostException(ex);
                throw;
            }
        }

        public Task<StartedProcessInfo> LaunchDebuggerAsync(ProcessStartInfo startInfo,
			ProcessType processType, string options, bool anyCpuAs32Bit)
		{
			// LaunchDebugger is synchronous, so this uses the Func<T> InvokeAsync overload on
			// syncContext.
			return InvokeAsync(nameof(LaunchDebuggerAsync), () => package.LaunchDebugger(startInfo, processType, options, anyCpuAs32Bit));
		}

		public Version GetDevEnvVersion()
		{
			return package.DevEnvVersion;
		}

		public void UpdateTestRunnerEnvironment(OutOfProcSessionInformation testSessionInfo)
		{
			try
			{
				reentrantSyncContext.Invoke(() =>
				{
					// Default may be null when no test runner exists; in that case the session
					// info is dropped without error.
					VsProfilerTestRunner testRunner = VsProfilerTestRunner.Default;
					if (testRunner != null)
						testRunner.ActiveTestSession = testSessionInfo;
				});
			}
			catch (Exception ex)
			{
				if (!HandleHostException(ex))
					throw;
			}
		}

		public int GetCurrentDbgProcessId()
		{
			return package.GetCurrentDbgProcessId();
		}

		public DebuggingState GetDebuggingState()
		{
			return ReentrantInvoke(() =>
			{
				// Debugger is null-conditional, so a missing debugger makes the switch value null
				// and it matches no case, giving None; design mode also ends at None.
				switch (package.DTE.Debugger?.CurrentMode)
				{
					case dbgDebugMode.dbgBreakMode:

						// Break mode is reported as StoppedNative if any process known to the
						// debugger has native debugging enabled, not only the profiled one; for
						// example, a managed target plus a second native-enabled process gives
						// StoppedNative.
						var processes = DkmProcess.GetProcesses();
						foreach (DkmProcess p in processes)
                        {
							if (p.IsNativeDebuggingEnabled)
								return DebuggingState.StoppedNative;
						}

						return DebuggingState.Stopped;
					case dbgDebugMode.dbgRunMode:
						return DebuggingState.Profiling;
				}

				// No break or debugging…
				return DebuggingState.None;
			});
		}

		public bool IsDebuggingProcess(int processId)
		{
			return ReentrantInvoke(() =>
			{
				EnvDTE.Debugger debugger = package.DTE.Debugger;
				// Only run and break modes are searched; in any other mode the process list is not
				// read and the result is false.
				if (debugger.CurrentMode == dbgDebugMode.dbgRunMode
					|| debugger.CurrentMode == dbgDebugMode.dbgBreakMode)
				{
					foreach (EnvDTE.Process p in debugger.DebuggedProcesses)
					{
						if (p.ProcessID == processId)
							return true;
					}
				}

				return false;
			});
		}

		public void UpdateUI()
		{
			// UpdateCommandUI(0) asks the shell to refresh command state without forcing an
			// immediate update; a missing shell service is ignored.
			IVsUIShell? vsShell = package.GetService<IVsUIShell>(typeof(SVsUIShell));
			vsShell?.UpdateCommandUI(0);
		}

		public void UpdateUI(OutOfProcWindowId windowId, string uiIdentifier)
		{
			// Fire-and-forget on the main thread; an unknown window id does nothing.
			reentrantSyncContext.InvokeAsync(() =>
				(package.WindowManager.GetHostWindow(windowId)?.Pane as IOutOfProcHostDocWindow)?.UpdateUI(uiIdentifier)).Forget();
		}

		/// <summary>
		/// Returns a frame belonging to the CLR runtime so a managed expression can be evaluated
		/// there. It tries the debugger's current frame first, then the top frame of each thread of
		/// dkmProcess in enumeration order, and returns null if none qualifies. Failures of the
		/// first lookup and of single threads are logged and skipped, so one failing thread does
		/// not end the search.
		/// </summary>
		private DkmStackWalkFrame FindClrFrame(DkmProcess dkmProcess)
		{
			try
			{
				EnvDTE.StackFrame frame = package.DTE.Debugger.CurrentStackFrame;
				if (frame != null)
				{
					// ExtractFromDTEObject maps the automation-model frame to the debugger-engine
					// frame, whose RuntimeInstance separates managed frames from native ones.
					DkmStackFrame dkmFrame = DkmStackFrame.ExtractFromDTEObject(frame);
					if (dkmFrame != null)
					{
						if (dkmFrame.RuntimeInstance is DkmClrRuntimeInstance)
							return dkmFrame;
					}
				}
			}
			catch (Exception ex)
			{
				DbgLogger.Warn("Failed to retrieve DkmStackFrame in FindClrFrame.", ex);
			}

			if (dkmProcess != null)
			{
				foreach (DkmThread t in dkmProcess.GetThreads())
				{
					try
					{
						DkmStackWalkFrame dkmFrame = t.GetTopStackFrame();
						if (dkmFrame.RuntimeInstance is DkmClrRuntimeInstance)
						{
							return dkmFrame;
						}
					}
					catch (Exception ex)
					{
						DbgLogger.Warn("Failed to GetTopStackFrame.", ex);
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Evaluates one C# expression in dkmFrame with a new inspection session and reports only
		/// whether the debugger produced a success result; the value itself is discarded. The task
		/// is completed from the debugger's callback, not by this method.
		/// </summary>
		private Task<bool> EvaluateExpressionAsync(string expression, DkmStackWalkFrame dkmFrame)
		{
			var inspectionSession = DkmInspectionSession.Create(dkmFrame.Process, null);
			DkmLanguage cSharpLanguage = DkmLanguage.Create("C#", new DkmCompilerId(new Guid("{994b45c4-e6e9-11d2-903f-00c04fa302a1}"), new Guid("{3f5162f8-07c6-11d3-9053-00c04fa302a1}")));
			
			// The 120000 ms timeout bounds each evaluation, so the longest Thread.Sleep that
			// RunEvaluationLoop requests, 1000 ms, fits well inside it.
			var inspectionContext = DkmInspectionContext.Create(                
                inspectionSession, 
                dkmFrame.RuntimeInstance,
                dkmFrame.Thread,
                120000, // Timeout in ms
				DkmEvaluationFlags.ForceEvaluationNow | DkmEvaluationFlags.ForceRealFuncEval | DkmEvaluationFlags.NoToString | DkmEvaluationFlags.NoExpansion,
				DkmFuncEvalFlags.None,
				10, // EvaluationPriority
				cSharpLanguage,
				null /* raw return options */);

			// RunContinuationsAsynchronously keeps awaiting code from running inline inside the
			// debugger's completion callback when SetResult is called.
			var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            DkmWorkList workList = DkmWorkList.Create(null);
			DkmLanguageExpression languageExpression = DkmLanguageExpression.Create(cSharpLanguage, DkmEvaluationFlags.ForceEvaluationNow | DkmEvaluationFlags.ForceRealFuncEval | DkmEvaluationFlags.NoToString | DkmEvaluationFlags.NoExpansion, expression, null);
			inspectionContext.EvaluateExpression(
				workList,
				languageExpression,
				dkmFrame,
				(DkmEvaluateExpressionAsyncResult r) =>
				{
					try
					{
						// Any result other than DkmSuccessEvaluationResult maps to false.
						if (r.ResultObject is DkmSuccessEvaluationResult result)
						{
							tcs.SetResult(true);
						}
						else
						{
							tcs.SetResult(false);
						}

                    }
                    catch (Exception)
					{
						tcs.SetResult(false);
					}

					// The session is opened for this one evaluation.
					inspectionSession.Close();
					DbgLogger.Info("Done");
				});

			// The work list only runs once BeginExecution is called; the callback above fires
			// later, so tcs.Task is returned before it completes.
			workList.BeginExecution();

			return tcs.Task;
		}

		/// <summary>
		/// Keeps the stopped thread busy with repeated Thread.Sleep evaluations until
		/// EndCollectSnapshot sets m_snapshotFinished or a newer BeginCollectSnapshotAsync
		/// increments m_snapshotCount. Because the method is async void, its caller cannot await
		/// it, so every error ends the loop here and is only logged.
		/// </summary>
		private async void RunEvaluationLoop(DkmStackWalkFrame dkmFrame)
		{
			try
			{
				int nEvaluations = 0;
				int snapshot = m_snapshotCount;
				while (!m_snapshotFinished && snapshot == m_snapshotCount)
				{
					// The sleep grows by 1 ms per evaluation and is capped at 1000 ms: evaluation
					// 0 sleeps 100 ms, evaluation 50 sleeps 150 ms, and from evaluation 900 on it
					// sleeps 1000 ms.
					int sleepTime = Math.Min(100 + nEvaluations, 1000);
					TickCount start = TickCount.Now;
					bool success = await EvaluateExpressionAsync($"System.Threading.Thread.Sleep({sleepTime})", dkmFrame).WithContext();
					// Checked again after the await so that a loop ended during the sleep exits
					// without judging its timing.
					if (m_snapshotFinished || snapshot != m_snapshotCount) break;

					var end = TickCount.Now;
					var span = end - start;
					// An evaluation that failed, or that returned more than 10 ms early, counts as
					// not having run: with sleepTime 150, a span of 139 ms throws while 141 ms
					// passes.
					if (!success || span.TotalMilliseconds < (sleepTime-10))
					{
						throw new ProfilerException("A snapshot cannot be collected due to the current state of the debugger.");
					}

					nEvaluations++;
				}
			}
			catch (Exception ex)
			{
				DbgLogger.Error("Error while running evaluation loop.", ex);
			}
		}

		/// <summary>
		/// Set by EndCollectSnapshot and cleared by BeginCollectSnapshotAsync on WCF threads;
		/// volatile makes the loop's reads see the latest write.
		/// </summary>
		volatile bool m_snapshotFinished;

		/// <summary>
		/// Counts begun snapshots, so a loop of an earlier snapshot stops when another begins.
		/// </summary>
		int m_snapshotCount;

		/// <summary>
		/// The flag reset and counter increment happen on the WCF thread before the work is
		/// marshalled, so a loop from an earlier snapshot sees a changed count at its next check
		/// and stops. In break mode, unless inspectionOnly is set, the thread must evaluate
		/// Thread.Yield and then Thread.Sleep(0) before the background loop starts. Otherwise a
		/// ProfilerException is thrown, which InvokeAsync turns into an OutOfProcFault.
		/// </summary>
		public Task BeginCollectSnapshotAsync(int processId, bool inspectionOnly)
		{
			m_snapshotFinished = false;
			Interlocked.Increment(ref m_snapshotCount);
			return InvokeAsync(nameof(BeginCollectSnapshotAsync), async () =>
            {
				try
				{
					// Outside break mode nothing is checked and the task completes with true.
					if (package.DTE.Debugger.CurrentMode == dbgDebugMode.dbgBreakMode)
					{
						DkmProcess[] processes = DkmProcess.GetProcesses();

						// Processes without a live part are skipped; if no process matches
						// processId, the method completes without error.
						DkmProcess dkmProcess = processes.FirstOrDefault(dkmp =>
						{
							var liveProcess = dkmp.LivePart;
							if (liveProcess == null)
								return false;
							return liveProcess.Id == processId;
						});

						if (dkmProcess != null)
						{
							// Native debugging will hang on this call.
							if (dkmProcess.IsNativeDebuggingEnabled)
							{
								throw new ProfilerException("A snapshot cannot be collected when stopped at a breakpoint while native debugging is enabled.");
							}

							// With inspectionOnly set, no evaluation runs, so a process at a
							// breakpoint without native debugging is accepted as is.
							if (!inspectionOnly)
							{
								// We need to evaluate an expression to keep the thread going.
								DkmStackWalkFrame dkmFrame = FindClrFrame(dkmProcess);
								bool success = false;
								if (dkmFrame != null)
								{
									if (!dkmProcess.IsNativeDebuggingEnabled)
									{
										success = await EvaluateExpressionAsync("System.Threading.Thread.Yield()", dkmFrame).WithContext();
										if (success) {
											success = await EvaluateExpressionAsync("System.Threading.Thread.Sleep(0)", dkmFrame).WithContext();
										}

										// If it succeded, keep evaluating in a loop in the background to make sure it can evaluate.
										if (success)
										{
											RunEvaluationLoop(dkmFrame);
										}
									}
								}

								if (!success)
								{
									throw new ProfilerException("A snapshot cannot be collected due to the current state of the debugger.");
								}
							}
						}
					}

					return true;
				}
				catch (Exception ex) when (!(ex is ProfilerException))
				{
						// The filter lets ProfilerException pass untouched so its message reaches
						// the client; any other exception is wrapped so that HandleHostException
						// converts it into a fault.
						throw new ProfilerException(
							"Failed to retrieve information about debugged processes.",
							ex);
				}
			});
		}

		public void EndCollectSnapshot()
		{
			// Set before the work is queued so a running RunEvaluationLoop stops after its current
			// evaluation returns.
			m_snapshotFinished = true;
			// Queues a read of the debugger mode on syncContext without waiting for it; the value
			// is unused and any exception from the read is ignored.
			InvokeAsync(nameof(BeginCollectSnapshotAsync), () =>
			{
				try
				{
					dbgDebugMode mode = package.DTE.Debugger.CurrentMode;
				}
				catch
				{
					// Nothing we can do here. Stop trying.
				}
			}).Forget();
		}

		#region Source Code File Related Methods

		private void InitCanDecompile()
        {
            try
            {
				var decompiler = package.GetService<DevExpress.CodeRush.Decompiler.VsService.IDecompilerService>(typeof(DevExpress.CodeRush.Decompiler.VsService.SDecompilerService));
				if(decompiler!=null)
                {
					canDecompile = true;
                }
                else
                {
					canDecompile = false;
                }
            }
			catch(Exception ex)
            {
				if(ExceptionManager.IsFatalException(ex))
                {
					ExceptionManager.UnexpectedException(ex);
				}
				canDecompile = false;
            }
		}

		#endregion Source Code File Related Methods

		#region Profiling Support methods

		/// <summary>
		/// P/Invoke declarations into the ProfilerDbgEngine library; SuppressUnmanagedCodeSecurity
		/// skips the runtime's security stack walk on each native call.
		/// </summary>
		[System.Security.SuppressUnmanagedCodeSecurity]
        private static class UnsafeNativeMethods
        {
			[DllImport("ProfilerDbgEngine", EntryPoint = "AddProfiledProcess")]
			internal static extern int AddProfiledProcess(int procId, long fnDebuggerExchangeEntryPoint);

			[DllImport("ProfilerDbgEngine", EntryPoint = "RemoveProfiledProcess")]
			internal static extern int RemoveProfiledProcess(int procId);
		}

		public void AddProfiledProcess(int procId, long fnDebuggerExchangeEntryPoint)
		{
			// Forget lets the WCF call return before the package registers the process, so errors
			// raised there do not reach the client.
			reentrantSyncContext.InvokeAsync(() => this.package.AddProfiledProcess(procId, fnDebuggerExchangeEntryPoint)).Forget();
		}

		public void RemoveProfiledProcess(int procId)
		{
			reentrantSyncContext.InvokeAsync(() =>
			{
				this.package.RemoveProfiledProcess(procId);

			});
		}

		private static readonly ILogger DbgLogger = LoggerManager.GetLogger(typeof(OutOfProcVsService));

		#endregion Profiling Support methods


		#region ShowSourceDocumentAsync Methods

		public async Task ShowSourceDocumentAsync(string documentName, int sourceLine)
        {
            try
            {
                // Relative paths and missing files return silently, so the client gets no signal
                // that nothing was opened.
                await reentrantSyncContext.InvokeAsync(() =>
                 {
                     if (!Path.IsPathRooted(documentName))
                         return;

                     if (!File.Exists(documentName))
                         return;

                     DTE? dte = package.DTE;
                     if (dte != null)
                     {
                         var window = dte.ItemOperations.OpenFile(documentName, null);
                         if (window != null)
                         {
                             if (window.Selection is TextSelection selection)
                             {
                                 EditPoint start = selection.Parent.CreateEditPoint();
                                 if (start != null)
                                 {
                                     // The edit point is moved to column 1 of sourceLine and
                                     // scrolled into view, while GotoLine moves the selection to
                                     // that line.
                                     start.MoveToLineAndOffset(sourceLine, 1);
                                     selection.GotoLine(sourceLine);
                                     start.TryToShow();
                                 }
                             }
                         }
                     }
                 });
            }
            catch (Exception ex)
            {
                // Non-fatal errors, including failures to open the file, are swallowed; only fatal
                // ones are reported.
                if (ExceptionManager.IsFatalException(ex))
                    ExceptionManager.UnexpectedException(ex);
            }
        }

		public Task ShowSourceAsync(string sourceCode, string language)
		{
			return Task.FromResult(false);
		}

		#endregion  ShowSourceDocumentAsync Methods

		private bool canDecompile;

		/// <summary>
		/// Indicates whether decompilation can be performed by the VS extension.
		/// </summary>
		public bool CanDecompile()
        {
			return canDecompile;
        }

		public Task ShowDecompiledAsync(string assemblyPath, int token)
		{
			return Task.FromResult(false);
		}

		public async Task<string> GetDecompiledAsync(string assemblyPath, int token, CancellationToken cancellationToken)
		{
			try
			{
				var decompiler = await package.GetServiceAsync<DevExpress.CodeRush.Decompiler.VsService.IDecompilerService>(typeof(DevExpress.CodeRush.Decompiler.VsService.SDecompilerService));
				if (decompiler != null)
				{
					string text = await Task.Run(() => decompiler.Decompile(assemblyPath, token, cancellationToken, "C#"));
					cancellationToken.ThrowIfCancellationRequested();
					return text ?? string.Empty;
				}
			}
			catch (OperationCanceledException)
			{
				throw;
			}
			catch (Exception ex)
			{
				if (ExceptionManager.IsFatalException(ex))
					ExceptionManager.UnexpectedException(ex);

				DbgLogger.Warn($"Failed to decompile method with token {token} '{assemblyPath}'.", ex);
			}

			return string.Empty;
		}

		public async Task<string> GetDecompiledAsync(string assemblyPath, int token, Guid cancellationTokenId)
		{
			if (!canDecompile)
				return "";

			var cancellationToken = this.cancellationHelper.CreateCancellationToken(cancellationTokenId);
			try
			{
				return await reentrantSyncContext.InvokeAsync(() => GetDecompiledAsync(assemblyPath, token, cancellationToken));
			}
			catch(Exception ex)
			{
				// A cancellation or ProfilerException leaves as a fault; other errors are reported
				// if fatal and end in an empty string.
				if (!this.HandleHostException(ex) && ExceptionManager.IsFatalException(ex))
					ExceptionManager.UnexpectedException(ex);
			}
			finally
			{
				this.cancellationHelper.RemoveCancellationToken(cancellationTokenId);
			}

			return "";
		}

		public void CancelAsync(Guid cancellationTokenId)
		{
			this.cancellationHelper.CancelAsync(cancellationTokenId);
		}

		#region Start Project Methods

		public Task StartProjectAsync(
			string sessionId,
			VsProject project,
			bool isDebugging,
			bool resourceTrackerEnabled)
		{
			return ReentrantInvokeAsync(
				nameof(StartProjectAsync),
				() => this.projectStarter.StartProjectAsync(
					sessionId,
					project,
					isDebugging,
					resourceTrackerEnabled));
		}

		#endregion Start Project Methods

		#region ReentrantInvoke

		/// <summary>
		/// Logs under the given name instead of the caller's member name.
		/// </summary>
		private T ReentrantInvoke<T>(string name, Func<T> func)
		{
			return ReentrantInvoke(func, true, name);
		}

		/// <summary>
		/// Runs func synchronously on reentrantSyncContext and returns its value; name defaults to
		/// the calling member through CallerMemberName, and an empty name turns logging off. The
		/// begin and end markers bracket the call on the calling thread, the UI begin and end
		/// markers bracket it inside the context, and the finally blocks write both pairs even when
		/// func throws.
		/// </summary>
		private T ReentrantInvoke<T>(Func<T> func, bool log = true, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
		{
			if (string.IsNullOrEmpty(name))
				log = false;

			if (log)
				LogInvoke(name + " begin");
			try
			{
				return reentrantSyncContext.Invoke(() =>
				{
					if (log)
						LogInvoke(name + " UI begin");
					try
					{
						return func();
					}
					finally
					{
						if (log)
							LogInvoke(name + " UI end");
					}
				});
			}
			catch (Exception ex)
			{
				// ProfilerException and OperationCanceledException leave as FaultExceptions;
				// everything else is rethrown unchanged by the throw below.
				this.HandleHostException(ex);
				throw;
			}
			finally
			{
				if (log)
					LogInvoke(name + " end");
			}
		}

		/// <summary>
		/// Async counterpart of ReentrantInvoke for work that returns a Task; the UI end marker is
		/// logged only after that task finishes, not when func returns it.
		/// </summary>
		private async Task<T> ReentrantInvokeAsync<T>(string name, Func<Task<T>> func)
		{
			this.LogInvoke(name + " begin");
			try
			{
				return await reentrantSyncContext.InvokeAsync(async () =>
				{
					this.LogInvoke(name + " UI begin");
					try
					{
						return await func().WithContext();
					}
					finally
					{
						this.LogInvoke(name + " UI end");
					}
				}).ContextFree();
			}
			catch (Exception ex)
			{
				this.HandleHostException(ex);
				throw;
			}
			finally
			{
				this.LogInvoke(name + " end");
			}
		}

		/// <summary>
		/// Same as the generic overload, for work that has no result.
		/// </summary>
		private async Task ReentrantInvokeAsync(string name, Func<Task> func)
		{
			this.LogInvoke(name + " begin");
			try
			{
				await reentrantSyncContext.InvokeAsync(async () =>
				{
					this.LogInvoke(name + " UI begin");
					try
					{
						await func().WithContext();
					}
					finally
					{
						this.LogInvoke(name + " UI end");
					}
				}).ContextFree();
			}
			catch (Exception ex)
			{
				this.HandleHostException(ex);
				throw;
			}
			finally
			{
				this.LogInvoke(name + " end");
			}
		}

		/// <summary>
		/// Awaitable form of ReentrantInvoke for a synchronous func; exceptions are converted in
		/// the same way.
		/// </summary>
		private async Task<T> ReentrantInvokeAsync<T>(string name, Func<T> func)
		{
			this.LogInvoke(name + " begin");
			try
			{
				return await reentrantSyncContext.InvokeAsync(() =>
				{
					this.LogInvoke(name + " UI begin");
					try
					{
						return func();
					}
					finally
					{
						this.LogInvoke(name + " UI end");
					}
				}).ContextFree();
			}
			catch (Exception ex)
			{
			    this.HandleHostException(ex);
				throw;
			}
			finally
			{
				this.LogInvoke(name + " end");
			}
		}

		#endregion ReentrantInvoke

		#region Private Invoke impl

		/// <summary>
		/// The InvokeAsync wrappers mirror the ReentrantInvokeAsync ones but marshal through
		/// syncContext instead of reentrantSyncContext.
		/// </summary>
		private async Task<T> InvokeAsync<T>(string name, Func<T> func)
		{
			this.LogInvoke(name + " begin");
			try
			{
				return await syncContext.InvokeAsync(() =>
				{
					this.LogInvoke(name + " UI begin");
					try
					{
						return func();
					}
					finally
					{
						this.LogInvoke(name + " UI end");
					}
				}).ContextFree();
			}
			catch (Exception ex)
			{
				this.HandleHostException(ex);
				throw;
			}
			finally
			{
				this.LogInvoke(name + " end");
			}
		}

		private async Task InvokeAsync(string name, Action action)
		{
			this.LogInvoke(name + " begin");
			try
			{
				await syncContext.InvokeAsync(() =>
				{
					this.LogInvoke(name + " UI begin");
					try
					{
						action();
					}
					finally
					{
						this.LogInvoke(name + " UI end");
					}
				}).ContextFree();
			}
			catch (Exception ex)
			{
				HandleHostException(ex);
				throw;
			}
			finally
			{
				this.LogInvoke(name + " end");
			}
		}

		/// <summary>
		/// Task-returning variant; the UI end marker follows completion of the returned task.
		/// </summary>
		private async Task<T> InvokeAsync<T>(string name, Func<Task<T>> func)
		{
			this.LogInvoke(name + " begin");
			try
			{
				return await syncContext.InvokeAsync(async () =>
				{
					this.LogInvoke(name + " UI begin");
					try
					{
						return await func().WithContext();
					}
					finally
					{
						this.LogInvoke(name + " UI end");
					}
				}).ContextFree();
			}
			catch (Exception ex)
			{
				this.HandleHostException(ex);
				throw;
			}
			finally
			{
				this.LogInvoke(name + " end");
			}
		}

		/// <summary>
		/// Converts the two exception kinds the client expects into FaultExceptions by throwing
		/// them, and returns false for every other exception so the caller rethrows the original.
		/// For example, a ProfilerException with message M becomes
		/// FaultException&lt;OutOfProcFault&gt; with M as both detail and reason. It never returns
		/// true.
		/// </summary>
		private bool HandleHostException(Exception exception)
		{
			if (exception is OperationCanceledException)
			{
				throw new FaultException<OperationCancelledFault>(new OperationCancelledFault());
			}
			else if (exception is ProfilerException)
			{
				throw new FaultException<OutOfProcFault>(new OutOfProcFault(exception.Message), exception.Message);
			}
			return false;
		}

		private void LogInvoke(string text)
		{
		}

		#endregion Private Invoke impl
	}
}
