using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.VisualStudio.Shell.Interop;

namespace GaltaVan.Profiler.VsIntegration
{
    /// <summary>
    /// One launch target of a project, as reported by the project's debug configuration or its
    /// launch profile, in a form that can be turned back into a debugger launch target.
    /// </summary>
    public class ProjectLaunchSettings
    {
        public ProjectLaunchSettings()
        {
        }

        /// <summary>
        /// Copies a target reported by IVsQueryDebuggableProjectCfg2. With freeNativeMemory set,
        /// the engine list and startup info that the target points to are released afterwards.
        /// </summary>
        public ProjectLaunchSettings(VsDebugTargetInfo4 targetInfo, bool freeNativeMemory)
        {
            this.LaunchOperation = (ProjectLaunchOperation)targetInfo.dlo;
            this.LaunchOptions = targetInfo.LaunchFlags;
            this.RemoteMachine = targetInfo.bstrRemoteMachine;
            this.Executable = targetInfo.bstrExe;
            this.Arguments = targetInfo.bstrArg;
            this.CurrentDirectory = targetInfo.bstrCurDir;
            this.Environment = ParseEnvironmentString(targetInfo.bstrEnv);
            this.ProcessId = (int)targetInfo.dwProcessId;
            if (targetInfo.pStartupInfo != IntPtr.Zero)
            {
                var startupInfo = (VsDebugStartupInfo)Marshal.PtrToStructure(targetInfo.pStartupInfo, typeof(VsDebugStartupInfo));
                this.StandardInputHandle = startupInfo.hStdInput;
                this.StandardOutputHandle = startupInfo.hStdOutput;
                this.StandardErrorHandle = startupInfo.hStdError;
            }

            this.LaunchDebugEngineGuid = targetInfo.guidLaunchDebugEngine;
            this.AdditionalDebugEngines = ReadAdditionalEngines(targetInfo.pDebugEngines, targetInfo.dwDebugEngineCount, targetInfo.guidLaunchDebugEngine);
            this.PortSupplierGuid = targetInfo.guidPortSupplier;
            this.PortName = targetInfo.bstrPortName;
            this.Options = targetInfo.bstrOptions;
            this.SendToOutputWindow = targetInfo.fSendToOutputWindow;
            this.Unknown = targetInfo.pUnknown;
            this.ProcessLanguageGuid = targetInfo.guidProcessLanguage;
            this.AppPackageLaunchInfo = targetInfo.AppPackageLaunchInfo;
            this.Project = targetInfo.project;

            if (freeNativeMemory)
            {
                FreeTargetInfo(targetInfo);
            }
        }

        /// <summary>
        /// Copies a target reported by the older IVsQueryDebuggableProjectCfg. With
        /// freeNativeMemory set, the engine list that the target points to is released afterwards.
        /// </summary>
        public ProjectLaunchSettings(VsDebugTargetInfo2 targetInfo, bool freeNativeMemory)
        {
            this.LaunchOperation = (ProjectLaunchOperation)targetInfo.dlo;
            this.LaunchOptions = targetInfo.LaunchFlags;
            this.RemoteMachine = targetInfo.bstrRemoteMachine;
            this.Executable = targetInfo.bstrExe;
            this.Arguments = targetInfo.bstrArg;
            this.CurrentDirectory = targetInfo.bstrCurDir;
            this.Environment = ParseEnvironmentString(targetInfo.bstrEnv);
            this.LaunchDebugEngineGuid = targetInfo.guidLaunchDebugEngine;
            this.AdditionalDebugEngines = ReadAdditionalEngines(targetInfo.pDebugEngines, targetInfo.dwDebugEngineCount, targetInfo.guidLaunchDebugEngine);
            this.PortSupplierGuid = targetInfo.guidPortSupplier;
            this.PortName = targetInfo.bstrPortName;
            this.Options = targetInfo.bstrOptions;
            this.StandardInputHandle = targetInfo.hStdInput;
            this.StandardOutputHandle = targetInfo.hStdOutput;
            this.StandardErrorHandle = targetInfo.hStdError;
            this.SendToOutputWindow = targetInfo.fSendToOutputWindow;
            this.ProcessId = (int)targetInfo.dwProcessId;
            this.Unknown = targetInfo.pUnknown;
            this.ProcessLanguageGuid = targetInfo.guidProcessLanguage;

            if (freeNativeMemory && targetInfo.pDebugEngines != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(targetInfo.pDebugEngines);
            }
        }

        /// <summary>
        /// Engines debugged besides LaunchDebugEngineGuid.
        /// </summary>
        public IList<Guid> AdditionalDebugEngines { get; set; }

        public VsAppPackageLaunchInfo AppPackageLaunchInfo { get; set; }

        public string Arguments { get; set; }

        public string CurrentDirectory { get; set; }

        public IDictionary<string, string> Environment { get; set; }

        public string Executable { get; set; }

        public Guid LaunchDebugEngineGuid { get; set; }

        public ProjectLaunchOperation LaunchOperation { get; set; }

        /// <summary>
        /// The debugger launch flags (DBGLAUNCH_*).
        /// </summary>
        public uint LaunchOptions { get; set; }

        public string Options { get; set; }

        public string PortName { get; set; }

        public Guid PortSupplierGuid { get; set; }

        public int ProcessId { get; set; }

        public Guid ProcessLanguageGuid { get; set; }

        public IVsHierarchy Project { get; set; }

        public string RemoteMachine { get; set; }

        public bool SendToOutputWindow { get; set; }

        public IntPtr StandardErrorHandle { get; set; }

        public IntPtr StandardInputHandle { get; set; }

        public IntPtr StandardOutputHandle { get; set; }

        public object Unknown { get; set; }

        /// <summary>
        /// Builds a debugger launch target. The engine list, and the startup info when a standard
        /// handle is set, are native memory that FreeTargetInfo releases.
        /// </summary>
        public VsDebugTargetInfo4 ToTargetInfo()
        {
            IList<Guid> engines = VsProjectStarter.GetDebugEngines(this);
            var targetInfo = new VsDebugTargetInfo4
            {
                dlo = (uint)this.LaunchOperation,
                LaunchFlags = this.LaunchOptions,
                bstrRemoteMachine = this.RemoteMachine,
                bstrExe = this.Executable,
                bstrArg = this.Arguments,
                bstrCurDir = this.CurrentDirectory,
                bstrEnv = this.Environment != null && this.Environment.Count > 0
                    ? GetSerializedEnvironmentString(new Dictionary<string, string>(this.Environment))
                    : null,
                dwProcessId = (uint)this.ProcessId,
                guidLaunchDebugEngine = this.LaunchDebugEngineGuid,
                dwDebugEngineCount = (uint)engines.Count,
                pDebugEngines = VsProjectStarter.GetDebugEngineBytes(engines),
                guidPortSupplier = this.PortSupplierGuid,
                bstrPortName = this.PortName,
                bstrOptions = this.Options,
                fSendToOutputWindow = this.SendToOutputWindow,
                pUnknown = this.Unknown,
                guidProcessLanguage = this.ProcessLanguageGuid,
                AppPackageLaunchInfo = this.AppPackageLaunchInfo,
                project = this.Project,
            };

            if (this.StandardInputHandle != IntPtr.Zero || this.StandardOutputHandle != IntPtr.Zero || this.StandardErrorHandle != IntPtr.Zero)
            {
                var startupInfo = new VsDebugStartupInfo
                {
                    flags = (uint)__DSI_FLAGS.DSI_USESTDHANDLES,
                    hStdInput = this.StandardInputHandle,
                    hStdOutput = this.StandardOutputHandle,
                    hStdError = this.StandardErrorHandle,
                };
                targetInfo.pStartupInfo = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(VsDebugStartupInfo)));
                Marshal.StructureToPtr(startupInfo, targetInfo.pStartupInfo, false);
            }

            return targetInfo;
        }

        /// <summary>
        /// Releases the native engine list and startup info of a launch target.
        /// </summary>
        public static void FreeTargetInfo(VsDebugTargetInfo4 targetInfo)
        {
            if (targetInfo.pDebugEngines != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(targetInfo.pDebugEngines);
            }

            if (targetInfo.pStartupInfo != IntPtr.Zero)
            {
                Marshal.DestroyStructure(targetInfo.pStartupInfo, typeof(VsDebugStartupInfo));
                Marshal.FreeCoTaskMem(targetInfo.pStartupInfo);
            }
        }

        /// <summary>
        /// Builds the environment block of a launch target: "name=value" entries sorted by name,
        /// ignoring case, each ended by a NUL, and one more NUL ending the block. Example:
        /// {"b":"2","A":"1"} gives "A=1\0b=2\0\0".
        /// </summary>
        public static string GetSerializedEnvironmentString(Dictionary<string, string> environment)
        {
            var sb = new StringBuilder();
            foreach (var variable in environment.OrderBy(v => v.Key, StringComparer.OrdinalIgnoreCase))
            {
                sb.Append(variable.Key).Append('=').Append(variable.Value).Append('\0');
            }

            sb.Append('\0');
            return sb.ToString();
        }

        /// <summary>
        /// Reads an environment block back; entries without a name are skipped. A null block gives
        /// an empty dictionary.
        /// </summary>
        private static IDictionary<string, string> ParseEnvironmentString(string environmentBlock)
        {
            var environment = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (environmentBlock != null)
            {
                foreach (string entry in environmentBlock.Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int separator = entry.IndexOf('=');
                    if (separator > 0)
                    {
                        environment[entry.Substring(0, separator)] = entry.Substring(separator + 1);
                    }
                }
            }

            return environment;
        }

        /// <summary>
        /// The native list holds the launch engine first (see VsProjectStarter.GetDebugEngines);
        /// the launch engine is left out of the additional engines.
        /// </summary>
        private static IList<Guid> ReadAdditionalEngines(IntPtr engines, uint count, Guid launchEngine)
        {
            var result = new List<Guid>();
            var guidBytes = new byte[16];
            for (int i = 0; i < count; i++)
            {
                Marshal.Copy(engines + i * guidBytes.Length, guidBytes, 0, guidBytes.Length);
                var engine = new Guid(guidBytes);
                if (engine != launchEngine)
                {
                    result.Add(engine);
                }
            }

            return result;
        }
    }
}
