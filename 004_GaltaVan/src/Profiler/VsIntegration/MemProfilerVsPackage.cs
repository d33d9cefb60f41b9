namespace GaltaVan.Profiler.VsIntegration
{
    using GaltaVan.Collections;
    using GaltaVan.Diagnostics;
    using GaltaVan.Profiler;
    using GaltaVan.Profiler.VsIntegration.Debugging;
    using GaltaVan.Profiler.VsIntegration.OutOfProc;
    using GaltaVan.Profiler.VsIntegration.Serialization;
    using GaltaVan.Threading;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel.Design;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Runtime.InteropServices;
    using System.Security;
    using System.Threading;
    using System.Threading.Tasks;
    using EnvDTE;
    using EnvDTE80;
    using Microsoft.VisualStudio;
    using Microsoft.VisualStudio.OLE.Interop;
    using Microsoft.VisualStudio.Debugger.CallStack;
    using Microsoft.VisualStudio.Debugger.Clr;
    using Microsoft.VisualStudio.Debugger.Evaluation;
    using Microsoft.VisualStudio.Debugger.Evaluation.ClrCompilation;
    using Microsoft.VisualStudio.Debugger;
    using Microsoft.VisualStudio.Shell;
    using Microsoft.VisualStudio.Shell.Interop;
    using Microsoft.VisualStudio.AsyncPackageHelpers;
    using IAsyncServiceProvider = Microsoft.VisualStudio.Shell.Interop.COMAsyncServiceProvider.IAsyncServiceProvider;
    using GaltaVan.Licensing;
    using GaltaVan.NetMemProfiler.Licensing;

    // Background loading is what makes the IDE call IAsyncLoadablePackageInitialize.Initialize;
    // the analyzer only knows of AsyncPackage.
#pragma warning disable VSSDK002
    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
#pragma warning restore VSSDK002
    // This attribute is used to register the informations needed to show the this package
    // in the Help/About dialog of Visual Studio.
    [InstalledProductRegistration(
        "#110", // .NET Memory Profiler
        "#112", // .NET Memory Profiler details
        "1.0", IconResourceID = 400)]

    // This attribute is needed to let the shell know that this package exposes some menus.
    [ProvideMenuResource("Menus.ctmenu", 1)]

    // Lets the IDE load the package when the profiler service is asked for.
    [ProvideService(typeof(SProfilerService2))]

    // Register Profiling Session Editor
    [ProvideEditorExtensionAttribute("B3EEC10E-D4FF-4DA0-8734-EE3E4859022C", ".prfsession", 100, ProjectGuid = "{A2FE74E1-B743-11d0-AE1A-00A0C90FFFC3}", DefaultName=".NET Memory Profiler Session")]

    // Register file extensions for our package project system
    [ProvideEditorExtensionAttribute("3020F44A-8468-4FE3-9645-23CE6D4CB399", ".prfproj", 1000, DefaultName=".NET Memory Profiler Project")]

    [ProvideToolWindow(  typeof(ProjectsToolWindow),
        Style = VsDockStyle.Tabbed, 
        Window = "3AE79031-E1BC-11D0-8F78-00A0C9110057")]
    [Guid("5A8DE6A5-8D4B-4538-8F87-854535F4228F")]
    public sealed partial class MemProfilerVsPackage : Package, IVsPersistSolutionOpts, IOleCommandTarget,
        IVsSolutionEvents, IAsyncLoadablePackageInitialize
    {
        /// <summary>
        /// IsWebApplication looks for this GUID in the project's aggregate type list. A match sends
        /// the project down the web start-info path even when it has no WebSiteType property.
        /// </summary>
        private static readonly Guid WebApplicationProjectTypeGuid = new Guid("{349C5851-65DF-11DA-9384-00065B846F21}");
        /// <summary>
        /// IsSilverlightApplication matches against this GUID. Among projects that are not web
        /// projects, ExtractLegacyProcessStartInfo tests it first.
        /// </summary>
        private static readonly Guid SilverlightApplicationProjectTypeGuid = new Guid("{A1591282-1198-4647-A2B1-27E5FF5F6F3B}");
        /// <summary>
        /// IsFSharpApplication matches against this GUID. Such projects get their build settings
        /// from a non-public configuration field, which ExtractFSharpStartInfo reads by reflection.
        /// </summary>
        private static readonly Guid FSharpApplicationProjectTypeGuid = new Guid("{F2A71F9B-5D33-465A-A702-920D77279786}");
        /// <summary>
        /// A project counts as a Windows Store app when either of these GUIDs appears anywhere in
        /// its aggregate type list.
        /// </summary>
        private static readonly Guid[] WinStoreAppProjectTypeGuids = {
            new Guid("{BC8A1FFA-BEE3-4634-8014-F334798102B3}"),
            new Guid("{A5A43C5B-DE2A-4C0C-9213-0A381AF9435A}")   // Universal apps
        };
        /// <summary>
        /// IsAzureProject matches against this GUID. It is tested after Silverlight, F# and Windows
        /// Store, so a project that also carries one of those GUIDs takes that earlier path.
        /// </summary>
        private static readonly Guid AzureProjectTypeGuid = new Guid("{CC5FD16D-436D-48AD-A40C-5A424C6E3E79}");
        const string WebDevPrefix = "http://<webdev>/";

        private static Regex urlRegEx = new Regex("^(http|https)://([^/:]+)(?:\\:(\\d+))?((?:/[^:/]+)+)/?", RegexOptions.IgnoreCase);

        /// <summary>
        /// The profiler's per-solution options are saved under this stream key and read back from
        /// it. WriteUserOptions and ReadUserOptions answer S_FALSE for any other key.
        /// </summary>
        private const string SolutionProjectOptsKey = "NETMemProfilerProjects";

        /// <summary>
        /// GetVSVersionAsync passes this property id to IVsAppId.GetProperty and parses the string
        /// it returns into a Version.
        /// </summary>
        private const int ProductDisplayVersionPropertyId = -8642;

        /// <summary>
        /// Starts as an empty Version and keeps that value unless InitDevEnvVersionAsync gets a
        /// parsable version from the app id service or from DTE.Version.
        /// </summary>
        private Version devEnvVersion = new Version();

        /// <summary>
        /// This lock guards debuggerExchangeEntryPoints. AddProfiledProcess and
        /// RemoveProfiledProcess write the table while ProcessDebugExchangeRetriever reads it,
        /// possibly on another thread.
        /// </summary>
        private readonly object syncRoot = new object();

        /// <summary>
        /// Maps a profiled process id to its debugger exchange entry point address. Looking up an
        /// id that is not registered yields 0 through TryGetValue.
        /// </summary>
        private readonly Dictionary<int, long> debuggerExchangeEntryPoints =
            new Dictionary<int, long>();

        /// <summary>
        /// Holds the most recent options blob for the open solution. ReadUserOptions or the project
        /// service during WriteUserOptions fills it, UpdateUserOptions pushes it out, and
        /// OnAfterCloseSolution clears it.
        /// </summary>
        private byte[] activeUserOptionsData;

        /// <summary>
        /// True from the start of a build request until EndBuild runs or starting the build fails.
        /// IsBuilding reads it with Volatile.
        /// </summary>
        private bool building;
        /// <summary>
        /// Set when a project of the pending build reports failure. dteBuildEvents_OnBuildDone
        /// turns it into the Failed or Success result.
        /// </summary>
        private bool buildFailed;
        private BuildEvents dteBuildEvents;
        /// <summary>
        /// The build methods hand out this task's source, and the build event handlers complete it.
        /// EndBuild clears it, and each new build request replaces it, so only the latest request
        /// can be completed.
        /// </summary>
        private TaskCompletionSource<BuildProjectResult> pendingBuildCompletionSource;
        /// <summary>
        /// Set only for a single-project build. BuildEvents_OnBuildProjConfigDone compares its
        /// UniqueName with the finished project so it can report a failure before the whole build
        /// ends.
        /// </summary>
        private Project pendingProfileProject;
        /// <summary>
        /// Set only for a solution build. It makes OnBuildDone complete the task and makes failures
        /// of individual projects mark the whole build as failed.
        /// </summary>
        private bool pendingProfileSolution;

        /// <summary>
        /// Holds property names, not values. Two instances map the same roles to the names used by
        /// web site projects and by web application projects, so ExtractWebProject2StartInfo reads
        /// either kind through one code path.
        /// </summary>
        private class WebSiteProperties
        {
            internal string BrowseUrl;
            public string DynamicPort;
            public string ServerPort;
            public string FullPath;
            internal string StartAction;
            internal string StartPage;
        }
        /// <summary>
        /// Property names as web site projects expose them.
        /// </summary>
        private static readonly WebSiteProperties WebSiteProps =
            new WebSiteProperties()
            {
                BrowseUrl = "BrowseURL",
                DynamicPort = "EnableVsWebServerDynamicPort",
                ServerPort = "VsWebServerPort",
                FullPath = "FullPath",
                StartAction = "StartAction",
                StartPage = "StartPage",
            };

        /// <summary>
        /// Property names as web application projects expose them. They carry the WebApplication.
        /// prefix, except for FullPath, which both kinds share.
        /// </summary>
        private static readonly WebSiteProperties WebAppProps =
            new WebSiteProperties()
            {
                BrowseUrl = "WebApplication.BrowseURL",
                DynamicPort = "WebApplication.AutoAssignPort",
                ServerPort = "WebApplication.DevelopmentServerPort",
                FullPath = "FullPath",
                StartAction = "WebApplication.DebugStartAction",
                StartPage = "WebApplication.StartPageUrl",
            };

        /// <summary>
        /// MemProfilerVsPackage GUID.
        /// </summary>
        public static readonly Guid PackageGuid = GuidList.guidMemProfilerVSPackagePkg;

        public Version DevEnvVersion
        {
            // Stays at its initial empty value until InitDevEnvVersionAsync sets it, so callers
            // that run earlier see an empty version.
            get { return devEnvVersion; }
        }

        /// <summary>
        /// Lower-case extensions of items that can serve as a start page. GetSelectedProject and
        /// GetValidPageName compare lower-cased extensions against this list.
        /// </summary>
        internal static readonly string[] ValidPageExtensions =
            new string[] { ".aspx", ".asp", ".asmx", ".html", ".htm" };

        /// <summary>
        /// ExtractIisExpressArgument searches the development server command line for these names
        /// in the form /name:value.
        /// </summary>
        private const string IisExpressSiteArg = "site";
        private const string IisExpressConfigArg = "config";
        private const string IisExpressAppPoolArg = "apppool";

        internal VsProjectStarter ProjectStarter
        {
            get;
            private set;
        }

        /// <summary>
        /// Global instance of the package. There should only be one instance of this package (not loaded several times).
        /// </summary>
        internal static MemProfilerVsPackage Instance
        {
            get;
            private set;
        }

        /// <summary>
        /// The active profiler edition
        /// </summary>
        public ProfilerEdition Edition
        {
            get;
            private set;
        }

        /// <summary>
        /// Visual Studio sets this only when it calls the async Initialize. While it is null,
        /// GetServiceAsync falls back to the synchronous GetService.
        /// </summary>
        private IAsyncServiceProvider asyncServiceProvider;
        /// <summary>
        /// Initialize decides this value. When it is false the package initializes synchronously
        /// there, and the async Initialize refuses to run.
        /// </summary>
        private bool isAsyncLoadSupported;
        private static readonly ILogger DbgLogger = LoggerManager.GetLogger("-GaltaVan.Profiler.VsIntegration.MemProfilerVSPackage");

        internal DTE DTE
        {
            get
            {
                // May be null, and GetSelectedProject and GetStartupProjects check for that.
                // Several other members dereference dte without a check.
                return dte;
            }
        }

        private DTE dte;

        internal bool IsSolutionLoaded
        {
            get
            {
                // False when there is no DTE, no solution, or a solution whose top-level Projects
                // collection is empty.
                return this.dte != null && this.dte.Solution != null && this.dte.Solution.Projects.Count > 0;
            }
        }

        internal ReentrantSyncContext ReentrantSyncContext
        {
            get { return reentrantSyncContext; }
        }

        internal VsVersionedServiceProvider VsVersionedServiceProvider
        {
            get;
            private set;
        }

        private Events dteEvents;
        /// <summary>
        /// The last theme name from VsThemeProvider. OutOfProcConnector_Connected sends it again on
        /// every connection, so the out-of-proc side catches up after reconnecting.
        /// </summary>
        private string currentTheme;
        /// <summary>
        /// Built on the first request for SProfilerService2 through CreateProfilerService, and
        /// shared by every request after that.
        /// </summary>
        private Lazy<ProfilerVsService> lazyProfilerVsService;
        /// <summary>
        /// GetProjectConfiguration uses it to look up a hierarchy's active project configuration.
        /// </summary>
        private IVsSolutionBuildManager2 solutionBuildManager;
        private ISyncContextEx syncContext;
        /// <summary>
        /// Calls to out-of-proc services go through this context. Its
        /// CallReentrant/CallReentrantValue results are nullable, and the callers here supply
        /// defaults with ?? or GetValueOrDefault.
        /// </summary>
        private ReentrantSyncContext reentrantSyncContext;
        /// <summary>
        /// Maps a DTE project's unique name to its IVsHierarchy in GetVsProject and
        /// GetProjectTypeGuids.
        /// </summary>
        private IVsSolution vsSolution;
        private uint solutionEventsCookie;
        private DebuggerEvents debuggerEvents;
        /// <summary>
        /// Set when the debugger enters break mode and cleared on the next run-mode transition, so
        /// OnDebugContinue is forwarded once per break.
        /// </summary>
        private bool inBreakMode;

        /// <summary>
        /// Gets the OutOfProc Conector.
        /// </summary>
        internal OutOfProcConnector OutOfProcConnector { get; private set; }

        /// <summary>
        /// The constructor creates it with DbgLogger. HandleRemoteCallException passes failures of
        /// out-of-proc calls to it.
        /// </summary>
        internal IExceptionHandler RemoteCallExceptionHandler { get; }

        internal IVsThemeProvider VsThemeProvider { get; private set; }

        internal IOutOfProcHostWindowManager WindowManager { get; private set; }

        /// <summary>
        /// P/Invoke into the native ProfilerDbgEngine library's InitVsAccess export.
        /// SuppressUnmanagedCodeSecurity skips the runtime's security stack walk on each call.
        /// </summary>
        [DllImport("ProfilerDbgEngine", EntryPoint = "InitVsAccess")]
        [SuppressUnmanagedCodeSecurity]
        private static extern int InitVsAccess(IntPtr pVsAccess);

        static MemProfilerVsPackage()
        {
            // Sets up NLog once per AppDomain, before any package instance exists. It uses only
            // the file target and the default log path: no console target, no performance target.
            InitLogging(false, false, null);
        }

        internal EditorPane2 CreateSessionEditor(OutOfProcWindowId windowId, bool activate)
        {
            // Creates a session editor pane for an out-of-proc window and registers it with the
            // external files manager as an untitled document. On success it shows the frame, with
            // or without activation, and returns the pane. If registration fails, the pane is
            // disposed and null is returned.
            using (Logger.LogScope(DbgLogger, "CreateSessionEditor") )
            {
                IVsExternalFilesManager2 documentMgr = (IVsExternalFilesManager2)GetService(typeof(SVsExternalFilesManager));

                // A fresh GUID in every name keeps each editor's document moniker distinct, so
                // repeated calls never collide on one document.
                string baseFileName = "__NMP__" + String.Format(CultureInfo.InvariantCulture, "{0}.prfsession", Guid.NewGuid().ToString());

                var editor = new EditorPane2(this, OutOfProcConnector, WindowManager, windowId, reentrantSyncContext, baseFileName, true);

                editor.Init();

                // AddDocument takes raw IUnknown pointers for the document data and the document
                // view, and the same editor object serves as both. Each GetIUnknownForObject call
                // adds one reference, and the finally block releases both.
                IntPtr dataIntPtr = Marshal.GetIUnknownForObject(editor);
                IntPtr editorIntPtr = Marshal.GetIUnknownForObject(editor);

                try
                {
                    Guid editorType = Guid.Empty;
                    Guid cmdUIGuid = SessionEditorFactory.SessionEditorGuid;
                    int defaultPosition;
                    IVsWindowFrame newWindowFrame;
                    // Only S_OK counts as success. Any other HRESULT falls through to disposing
                    // the editor and returning null.
                    if (documentMgr.AddDocument(
                        8u,
                        baseFileName,
                        dataIntPtr,
                        editorIntPtr,
                        ref editorType,
                        null,
                        ref cmdUIGuid,
                        "New profiler session", //Logical view
                        "",
                        out defaultPosition,
                        out newWindowFrame) == VSConstants.S_OK)
                    {
                        // editor doc document was successfully registered.
                        if (activate)
                        {
                            newWindowFrame.Show();
                        }
                        else
                        {
                            newWindowFrame.ShowNoActivate();
                        }
                        return editor;
                    }

                    // Reached only when registration did not return S_OK. The pane never got a
                    // frame, so it is disposed here before null is returned.
                    editor.Dispose();
                }
                finally
                {
                    Marshal.Release(dataIntPtr);
                    Marshal.Release(editorIntPtr);
                }
                return null;
            }
        }

        internal OutOfProcServices ConnectedServices
        {
            get
            {
                return OutOfProcConnector.ConnectedServices;
            }
        }

        internal OutOfProcServices GetConnectedServices()
        {
            return OutOfProcConnector.GetConnectedServices();
        }

        internal VsProject GetSelectedProject(bool allowItem)
        {
            // Without DTE there is no selection to inspect.
            if (dte == null)
                return null;

            Project selectedProject = null;
            ProjectItem selectedProjItem = null;
            var selectedItems = dte.SelectedItems;
            // Only a single selection counts. Selecting nothing or several items gives null.
            if (selectedItems != null && selectedItems.Count == 1)
            {
                // DTE collections are 1-based, so Item(1) is the only selected entry.
                var sel = selectedItems.Item(1);
                // The selection can be a project item as well, so check that it's a project...
                if (sel.Project != null)
                {
                    selectedProject = sel.Project;
                }
                else if (allowItem && sel.ProjectItem != null)
                {
                    // When allowItem is true, a selected item whose extension is in
                    // ValidPageExtensions stands for its containing project, and its name is kept
                    // as the page to start. An item with another extension gives null. Non-fatal
                    // errors while reading the item are logged and treated as no selection.
                    try
                    {
                        selectedProjItem = sel.ProjectItem;
                        string ext = Path.GetExtension(selectedProjItem.Name).ToLowerInvariant();
                        if (Array.IndexOf(ValidPageExtensions, ext) >= 0)
                        {
                            selectedProject = selectedProjItem.ContainingProject;
                        }
                    }
                    catch (Exception ex)
                    {
                        if (ExceptionManager.IsFatalException(ex))
                            throw;

                        DbgLogger.Warn("Failed to retrieve project from projItem");
                    }
                }
            }

            if (selectedProject == null)
            {
                return null;
            }
            else
            {
                // For example, selecting Default.aspx in project Web gives a VsProject with Web's
                // unique name and the item name Default.aspx. Selecting the project itself gives a
                // null item name.
                return new VsProject(selectedProject.UniqueName, selectedProjItem != null ? selectedProjItem.Name : null);
            }
        }

        internal Task<TService> GetServiceAsync<TService>(Type serviceType)
            where TService : class
        {
            // After async initialization the async provider serves the request. On the synchronous
            // path a completed task wraps GetService, and the as cast turns a service of another
            // type into null.
            if (asyncServiceProvider != null)
            {
                return asyncServiceProvider.GetServiceAsync<TService>(serviceType);
            }
            else
            {
                return Task.FromResult(GetService(serviceType) as TService);
            }
        }

        internal TService GetService<TService>(Type serviceType)
            where TService : class
        {
            // The as cast gives null instead of throwing when the service is not a TService.
            return GetService(serviceType) as TService;
        }

        internal VsProject[] GetStartupProjects()
        {
            // Returns an empty array, never null, when there is no DTE, solution, build object or
            // startup list. DefaultUpdateCommand relies on this and checks only the Length.
            if (dte != null)
            {
                Solution sol = dte.Solution;
                if (sol != null)
                {
                    SolutionBuild build = sol.SolutionBuild;
                    if (build != null)
                    {
                        // DTE reports the startup projects as an object array of unique names. A
                        // value of any other shape makes the method return an empty array.
                        Object[] startupProjects = build.StartupProjects as Object[];
                        if (startupProjects != null)
                        {
                            var projects = new List<VsProject>();
                            foreach (Object startupProjObj in startupProjects)
                            {
                                // Entries that are not strings, and empty names, are skipped.
                                string uniqueName = startupProjObj as string;


                                if (!string.IsNullOrEmpty(uniqueName))
                                {

                                    // Names that no longer resolve to a project in the solution
                                    // tree are dropped instead of failing the whole list.
                                    Project proj = LocateProject(sol.Projects, uniqueName);
                                    if (proj != null)
                                    {
                                        projects.Add(new VsProject(proj.UniqueName, null));
                                    }
                                }
                            }
                            return projects.ToArray();
                        }
                    }
                }
            }
            return new VsProject[0];
        }

        #region Project start info

        internal async Task<ProfileProcessStartInfo> ExtractProcessStartInfoAsync(VsProject projectDescr)
        {
            // Resolves the description to a DTE project, then picks how to describe its start.
            // When the versioned project helper exists, says the project has launch settings, and
            // the project exposes a debuggable configuration, the result defers launching to the
            // project system and accepts any process. Otherwise the project's properties are read
            // by ExtractLegacyProcessStartInfo.
            Project project = LocateProject(projectDescr.ProjectName);
            // Created by type name through VsVersionedServiceProvider, so it can be null. A null
            // helper skips the launch-settings path.
            IVsProjectHelper projectHelper = this.VsVersionedServiceProvider.CreateService<IVsProjectHelper>("GaltaVan.Profiler.VsIntegration.VsProjectHelper");
            bool useLaunchSettings = projectHelper != null;
            if (useLaunchSettings)
            {
                // ConfigureAwait(true) resumes on the captured context, which keeps the later DTE
                // calls on the thread this method was called from.
                useLaunchSettings = await projectHelper.CanGetProjectLaunchSettingsAsync(project).ConfigureAwait(true);
            }

            if (useLaunchSettings)
            {
                VsProjectStartInfo vsStartInfo = TryExtractVsProjectStartInfo(project);
                if (vsStartInfo != null)
                {
                    ProfileProcessStartInfo startInfo = new VsProjectProfileProcessStartInfo(new VsProject(project.UniqueName, null), vsStartInfo.IsDotNetCore, vsStartInfo.CanDeploy);
                    startInfo.AllowedProcesses = AllowedProcess.Any;
                    return startInfo;
                }
            }

            return ExtractLegacyProcessStartInfo(project, projectDescr.ProjectItemName);
        }

        internal ProfileProcessStartInfo ExtractLegacyProcessStartInfo(Project project, string projectItemName)
        {
            // Dispatches on project kind. A WebSiteType property or the web application GUID
            // selects the web path. Otherwise Silverlight, F#, Windows Store and Azure are tested
            // in that order, and the standard build-property path is the last resort.
            Properties props = project.Properties;
            object webSiteType = null;
            if (props != null)
            {
                // The value is not inspected here. Any non-null WebSiteType is enough to choose
                // the web path below.
                webSiteType = GetPropertyValue(props, "WebSiteType");
            }

            bool isWebApplication = IsWebApplication(project);
            if (webSiteType == null && !isWebApplication)
            {
                if (IsSilverlightApplication(project))
                {
                    return ExtractSilverlightStartInfo(project);
                }

                if (IsFSharpApplication(project))
                {
                    return ExtractFSharpStartInfo(project);
                }

                if (IsWinStoreApplication(project))
                {
                    return ExtractWinStoreStartInfo(project, true);
                }

                if (IsAzureProject(project))
                {
                    return ExtractAzureProjectStartInfo(project);
                }

                // Passing false makes a missing configuration or property bag come back as null
                // instead of throwing, and that ends in the unsupported-type exception below.
                Properties buildProps = GetProjectBuildProperties(project, false);
                if (buildProps != null)
                {
                    return ExtractStdProjectStartInfo(project, buildProps);
                }
            }
            else
            {
                ProjectItem projItem = null;
                // The item name comes from the selection in GetSelectedProject. Without it, the
                // CurrentPage start action uses the base URL alone.
                if (!string.IsNullOrEmpty(projectItemName))
                {
                    projItem = LocateProjectItem(project.ProjectItems, projectItemName);
                }

                return ExtractWebProject2StartInfo(project, projItem);
            }

            // Reached when no project-kind test matched and there were no build properties to fall
            // back on.
            throw new ProfilerException("Failed to extract start information from project. Project type is not supported by .NET Memory Profiler.");
        }

        private ProfileProcessStartInfo ExtractWebProject2StartInfo(Project project, ProjectItem projItem)
        {
            // Works in three steps: decide the hosting kind (file-system development server, IIS,
            // or IIS Express), derive a base URL for it, then apply the project's start action to
            // set the URL or program to use after start. A hosting kind that leaves ProfilingType
            // at None ends in the exception at the bottom.
            Properties props = project.Properties;
            if (props != null)
            {
                VsWebSiteType webSiteType;
                WebSiteProperties webProps;
                if (!IsWebApplication(project))
                {
                    object webSiteTypeValue = GetPropertyValue(props, "WebSiteType");
                    // A web site whose WebSiteType is not an int gives null here rather than an
                    // exception.
                    if (!(webSiteTypeValue is int))
                    {
                        return null;
                    }

                    webSiteType = (VsWebSiteType)(int)webSiteTypeValue;
                    // A local or remote IIS site is treated as IIS Express when UseIISExpress
                    // finds IISExpress in its development server command line.
                    if (webSiteType == VsWebSiteType.LocalHost || webSiteType == VsWebSiteType.RemoteHost)
                    {
                        if (UseIISExpress(project))
                        {
                            webSiteType = VsWebSiteType.IISExpress;
                        }
                    }

                    webProps = WebSiteProps;
                }
                else
                {
                    object useIis = GetPropertyValue(props, "WebApplication.UseIIS");
                    object useIisExpress = GetPropertyValue(props, "WebApplication.UseIISExpress");
                    // Web applications decide by flags, and UseIISExpress wins over UseIIS. With
                    // neither flag set the project runs on the file-system development server. A
                    // missing flag, or one that is not a bool, counts as false.
                    if (useIisExpress is bool && (bool)useIisExpress)
                    {
                        webSiteType = VsWebSiteType.IISExpress;
                    }
                    else if (useIis is bool && (bool)useIis)
                    {
                        if (UseIISExpress(project))
                        {
                            webSiteType = VsWebSiteType.IISExpress;
                        }
                        else
                        {
                            webSiteType = VsWebSiteType.LocalHost;
                        }
                    }
                    else
                    {
                        webSiteType = VsWebSiteType.File;
                    }

                    webProps = WebAppProps;
                }

                var startInfo = new ProfileProcessStartInfo();
                string baseUrl = "";
                int webPort = 0;
                // A missing browse URL becomes an empty string, so SplitUrl and the trailing-slash
                // check below can still run on it.
                string browseUrl = GetPropertyValue(props, webProps.BrowseUrl) as string ?? "";

                switch (webSiteType)
                {
                    // File-system site: the port comes from the server-port property, and the base
                    // URL is WebDevPrefix plus the virtual path taken from the browse URL.
                    case VsWebSiteType.File:
                        object serverPort = GetPropertyValue(props, webProps.ServerPort);
                        try
                        {
                            // Convert.ToInt32(null) returns 0, so a missing port property leaves
                            // webPort at 0. A value of an unconvertible type also leaves it at 0
                            // through the catch.
                            webPort = Convert.ToInt32(serverPort);
                        }
                        catch (InvalidCastException)
                        {
                        }

                        baseUrl = WebDevPrefix;
                        string protocol, host, port, resource;
                        if (SplitUrl(browseUrl, out protocol, out host, out port, out resource))
                        {
                            if (resource.Length > 0 && resource[0] == '/')
                            {
                                resource = resource.Substring(1);
                            }

                            baseUrl += resource;
                        }

                        // The dev server version defaults to 2.0 and becomes 4.0 when
                        // TargetFramework is at least 0x40000. The property may arrive as uint or
                        // int, so both types are checked. For example, 0x40005 selects WebDev40
                        // and 0x30005 keeps WebDev20.
                        WebDevVersion webDevVersion = WebDevVersion.WebDev20;
                        object targetFramework = GetPropertyValue(props, "TargetFramework");
                        if (targetFramework is uint)
                        {
                            if ((uint)targetFramework >= 0x40000u)
                            {
                                webDevVersion = WebDevVersion.WebDev40;
                            }
                        }
                        else if (targetFramework is int && (int)targetFramework >= 0x40000)
                        {
                            webDevVersion = WebDevVersion.WebDev40;
                        }

                        startInfo.ProfilingType = ProfilingType.WebDevServer;
                        startInfo.WebDevVersion = webDevVersion;
                        startInfo.ProgramPath = GetPropertyValue(props, webProps.FullPath) as string;
                        // The virtual path without its leading slash. It is empty when the browse
                        // URL did not match urlRegEx.
                        startInfo.VirtualPath = resource;
                        startInfo.WebPort = webPort;
                        break;
                    case VsWebSiteType.RemoteHost:
                    // IIS sites: the browse URL itself is the base URL, and the profiler may
                    // attach to any process.
                    case VsWebSiteType.LocalHost:
                        startInfo.ProfilingType = ProfilingType.AspNet;
                        startInfo.AllowedProcesses = AllowedProcess.Any;
                        baseUrl = browseUrl;
                        break;
                    case VsWebSiteType.IISExpress:
                        // InitIISExpressStartInfo sets ProfilingType only when it finds both a
                        // port and a site argument, so the check at the end decides whether this
                        // case succeeds.
                        InitIISExpressStartInfo(props, startInfo);
                        baseUrl = browseUrl;
                        break;
                }

                if (baseUrl.Length > 0 && baseUrl[baseUrl.Length - 1] != '/')
                {
                    baseUrl += "/";
                }

                object startActionValue = GetPropertyValue(props, webProps.StartAction);
                // Without a start action property no request URL or program is set, and the start
                // info keeps whatever connect action it had.
                if (startActionValue != null)
                {
                    VsWebStartAction startAction = (VsWebStartAction)(int)startActionValue;
                    switch (startAction)
                    {
                        // Current page: the selected item's RelativeURL is used when it has one.
                        // Otherwise the page is the item's path relative to the project folder,
                        // trimmed by GetValidPageName. For example, a project at C:\Site with an
                        // item at C:\Site\Pages\Default.aspx gives Pages\Default.aspx.
                        case VsWebStartAction.CurrentPage:
                            string pageName = "";
                            if (projItem != null)
                            {
                                pageName = GetPropertyValue(projItem.Properties, "RelativeURL") as string ?? "";
                                if (pageName.Length == 0)
                                {
                                    string projectPath = GetPropertyValue(props, "LocalPath") as string;
                                    string itemPath = GetPropertyValue(projItem.Properties, "LocalPath") as string;
                                    if (!string.IsNullOrEmpty(projectPath) && !string.IsNullOrEmpty(itemPath))
                                    {
                                        // The trailing separator makes the prefix test match whole
                                        // folder names only, so C:\Site does not match
                                        // C:\Site2\page.aspx.
                                        if (!projectPath.EndsWith("\\"))
                                        {
                                            projectPath += "\\";
                                        }

                                        if (itemPath.StartsWith(projectPath, StringComparison.OrdinalIgnoreCase))
                                        {
                                            pageName = GetValidPageName(itemPath.Substring(projectPath.Length));
                                        }
                                    }
                                }
                            }

                            startInfo.RequestUrl = baseUrl + pageName;
                            // When both the base URL and the page are empty, RequestUrl stays
                            // empty and no connect action is chosen.
                            if (!string.IsNullOrEmpty(startInfo.RequestUrl))
                            {
                                startInfo.ConnectAction = ProfilerConnectAction.RequestUrl;
                            }
                            break;
                        case VsWebStartAction.StartPage:
                            string startPage = GetPropertyValue(props, webProps.StartPage) as string;
                            if (startPage != null)
                            {
                                startInfo.RequestUrl = baseUrl + startPage;
                                startInfo.ConnectAction = ProfilerConnectAction.RequestUrl;
                            }
                            break;
                        // The Program action starts an external program after profiling begins
                        // instead of requesting a URL. Its arguments and working directory may be
                        // null.
                        case VsWebStartAction.Program:
                            string startProgram = GetPropertyValue(props, "StartProgram") as string;
                            if (startProgram != null)
                            {
                                var connectStartInfo = new ConnectStartInfo();
                                connectStartInfo.FileName = startProgram;
                                connectStartInfo.Arguments = GetPropertyValue(props, "StartArguments") as string;
                                connectStartInfo.WorkingDirectory = GetPropertyValue(props, "StartWorkingDirectory") as string;
                                startInfo.ConnectAction = ProfilerConnectAction.StartProgram;
                                startInfo.ConnectStartInfo = connectStartInfo;
                            }
                            break;
                        // The URL action uses StartURL as it stands, without the base URL. A
                        // missing property leaves RequestUrl null while the connect action is
                        // still RequestUrl.
                        case VsWebStartAction.Url:
                            startInfo.RequestUrl = GetPropertyValue(props, "StartURL") as string;
                            startInfo.ConnectAction = ProfilerConnectAction.RequestUrl;
                            break;
                    }
                }

                // Only a hosting kind that set a ProfilingType counts as success. Otherwise
                // control falls through to the exception.
                if (startInfo.ProfilingType != ProfilingType.None)
                {
                    return startInfo;
                }
            }

            throw new ProfilerException("Failed to extract start information from Web project.");
        }

        private string GetValidPageName(string pageName)
        {
            // Strips extensions from the end of the name until one in ValidPageExtensions is left,
            // and returns an empty string once no extension remains. For example, Default.aspx.cs
            // becomes Default.aspx, while readme.txt becomes readme and then an empty string.
            while (true)
            {
                if (!Path.HasExtension(pageName))
                {
                    return "";
                }

                string ext = Path.GetExtension(pageName).ToLower();
                foreach (string validExt in ValidPageExtensions)
                {
                    if (ext == validExt)
                    {
                        return pageName;
                    }
                }

                pageName = pageName.Substring(0, pageName.Length - ext.Length);
            }
        }

        private void InitIISExpressStartInfo(Properties props, ProfileProcessStartInfo processStartInfo)
        {
            // Each setting is read first under its web application name and then under its web
            // site name, so the method serves both project kinds.
            string iisUrl = GetPropertyValue(props, "WebApplication.IISUrl") as string;
            if (string.IsNullOrEmpty(iisUrl))
            {
                iisUrl = GetPropertyValue(props, "BrowseURL") as string;
            }

            string commandLine = GetPropertyValue(props, "WebApplication.DevelopmentServerCommandLine") as string;
            if (string.IsNullOrEmpty(commandLine))
            {
                commandLine = GetPropertyValue(props, "DevelopmentServerCommandLine") as string;
            }

            int port = 0;
            if (iisUrl != null)
            {
                try
                {
                    Uri uri = new Uri(iisUrl);
                    port = uri.Port;
                }
                catch (Exception ex)
                {
                    if (ExceptionManager.IsFatalException(ex))
                        throw;

                    DbgLogger.Warn("Failed to parse IISUrl", ex);
                }
            }

            bool use64Bit = GetUseIISExpress64();
            processStartInfo.RunAs64Bit = use64Bit;
            // The start info switches to IIS Express only with a non-zero port and a /site:
            // argument on the command line. The config and app pool arguments may be empty
            // strings.
            if (port != 0 && !string.IsNullOrEmpty(commandLine))
            {
                string site = ExtractIisExpressArgument(commandLine, IisExpressSiteArg);
                string config = ExtractIisExpressArgument(commandLine, IisExpressConfigArg);
                string appPool = ExtractIisExpressArgument(commandLine, IisExpressAppPoolArg);
                if (!string.IsNullOrEmpty(site))
                {
                    processStartInfo.ProfilingType = ProfilingType.IisExpress;
                    processStartInfo.ProgramPath = IisExpressHelper.GetIisExpressPath(use64Bit);
                    processStartInfo.WebPort = port;
                    processStartInfo.IISExpressConfig = config;
                    processStartInfo.IISExpressAppPool = appPool;
                    processStartInfo.Site = site;
                }
            }

            // Set on every path, so even a start info that did not switch to IIS Express accepts
            // any process.
            processStartInfo.AllowedProcesses = AllowedProcess.Any;
        }

        private bool GetUseIISExpress64()
        {
            // The user registry root is checked before the application root, so a user setting
            // overrides the application one. If neither root has a DWORD value, 32-bit is used.
            using (Microsoft.Win32.RegistryKey userRoot = this.UserRegistryRoot)
            {
                bool? use64 = GetUseIISExpress64(userRoot);
                if (use64.HasValue)
                {
                    return use64.Value;
                }
            }

            using (Microsoft.Win32.RegistryKey appRoot = this.ApplicationRegistryRoot)
            {
                bool? use64 = GetUseIISExpress64(appRoot);
                if (use64.HasValue)
                {
                    return use64.Value;
                }
            }

            return false;
        }

        private bool? GetUseIISExpress64(Microsoft.Win32.RegistryKey registryRoot)
        {
            // Returns null rather than false when the key or value is missing or not a DWORD,
            // which lets the caller fall through to the next root. Any non-zero DWORD means true.
            if (registryRoot != null)
            {
                using (Microsoft.Win32.RegistryKey webProjectsKey = registryRoot.OpenSubKey("WebProjects"))
                {
                    if (webProjectsKey != null)
                    {
                        object value = webProjectsKey.GetValue("Use64BitIISExpress");
                        if (value is int)
                        {
                            return (int)value != 0;
                        }
                    }
                }
            }

            return null;
        }

        private static string ExtractIisExpressArgument(string cmdLine, string arg)
        {
            // Finds the first /arg: case-insensitively. A quoted value runs to the closing quote,
            // and an unquoted one runs to the next space or quote, or to the end. For
            // /config:"C:\a b\x.config" /site:MySite, config gives C:\a b\x.config and site gives
            // MySite. A missing argument or an unclosed quote gives an empty string.
            string argPrefix = "/" + arg + ":";
            string value = string.Empty;
            int index = cmdLine.IndexOf(argPrefix, StringComparison.OrdinalIgnoreCase);
            if (index >= 0)
            {
                index += argPrefix.Length;
                if (cmdLine[index] == '"')
                {
                    index++;
                    int endIndex = cmdLine.IndexOf('"', index);
                    if (endIndex >= 0)
                    {
                        value = cmdLine.Substring(index, endIndex - index);
                    }
                }
                else
                {
                    int endIndex = cmdLine.IndexOfAny(new char[] { ' ', '"' }, index);
                    if (endIndex < 0)
                    {
                        endIndex = cmdLine.Length;
                    }

                    value = cmdLine.Substring(index, endIndex - index);
                }
            }

            return value;
        }

        private bool UseIISExpress(Project project)
        {
            // True only when IIS Express is installed and the project's development server command
            // line contains IISExpress in any letter case.
            if (IisExpressHelper.IsIisExpressInstalled)
            {
                try
                {
                    string commandLine = null;
                    Properties props = project.Properties;
                    if (props != null)
                    {
                        // Web applications always read the command line. Web sites read it only
                        // when their type is LocalHost or RemoteHost.
                        if (IsWebApplication(project))
                        {
                            commandLine = GetPropertyValue(props, "WebApplication.DevelopmentServerCommandLine") as string;
                        }
                        else
                        {
                            object webSiteTypeValue = GetPropertyValue(props, "WebSiteType");
                            if (webSiteTypeValue is int)
                            {
                                VsWebSiteType webSiteType = (VsWebSiteType)(int)webSiteTypeValue;
                                if (webSiteType == VsWebSiteType.LocalHost || webSiteType == VsWebSiteType.RemoteHost)
                                {
                                    commandLine = GetPropertyValue(props, "DevelopmentServerCommandLine") as string;
                                }
                            }
                        }

                        if (commandLine != null && commandLine.IndexOf("IISExpress", StringComparison.InvariantCultureIgnoreCase) >= 0)
                        {
                            return true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Non-fatal errors while reading properties leave the result false.
                    if (ExceptionManager.IsFatalException(ex))
                        throw;
                }
            }

            return false;
        }

        private static bool SplitUrl(string url, out string protocol, out string host, out string port, out string resource)
        {
            // On a match each part comes from its regex group, and the port is empty when the URL
            // has none. Without a match every part is an empty string and the result is false, so
            // callers can use the outputs without null checks.
            Match match = urlRegEx.Match(url);
            if (match.Success)
            {
                protocol = match.Groups[1].Value;
                host = match.Groups[2].Value;
                port = match.Groups[3].Value;
                resource = match.Groups[4].Value;
                return true;
            }

            protocol = "";
            host = "";
            port = "";
            resource = "";
            return false;
        }

        private ProfileProcessStartInfo ExtractAzureProjectStartInfo(Project project)
        {
            Properties buildProps = GetProjectBuildProperties(project, false);
            Properties props = project.Properties;
            object useIisExpressValue = GetPropertyValue(props, "UseIISExpress");
            // Missing or non-bool settings fall back to fixed defaults: IIS Express on, the
            // express emulator on (so the full emulator is off), and the storage emulator off.
            bool useIisExpress = useIisExpressValue is bool ? (bool)useIisExpressValue : true;
            object useEmulatorExpressValue = GetPropertyValue(props, "UseEmulatorExpress");
            bool useEmulatorExpress = useEmulatorExpressValue is bool ? (bool)useEmulatorExpressValue : true;
            object startStorageValue = GetPropertyValue(props, "StartDevelopmentStorage");
            bool startStorage = startStorageValue is bool ? (bool)startStorageValue : false;
            string configurationName = project.ConfigurationManager.ActiveConfiguration.ConfigurationName;
            string platformName = project.ConfigurationManager.ActiveConfiguration.PlatformName;
            // The required values are checked in this order: profile name, project name, project
            // folder, output path. The exception names the first one that is missing. An empty
            // output path is accepted, and only null is rejected.
            string profileName = GetPropertyValue(props, "LocalProfileName") as string;
            if (string.IsNullOrEmpty(profileName))
            {
                throw new ProfilerException("Failed to retrieve profile name from Azure configuration.");
            }

            string projectFolder = GetPropertyValue(props, "FullPath") as string;
            string outputPath = GetPropertyValue(buildProps, "OutputPath") as string;
            // The name that identifies the role project in the emulator start info, built from its
            // chain of parent projects.
            string projectName = FindProjectSolutionName(project);
            if (string.IsNullOrEmpty(projectName))
            {
                throw new ProfilerException("Failed to retrieve Azure project name.");
            }

            if (string.IsNullOrEmpty(projectFolder))
            {
                throw new ProfilerException("Failed to retrieve project folder from Azure configuration.");
            }

            if (outputPath == null)
            {
                throw new ProfilerException("Failed to retrieve project output path from Azure configuration.");
            }

            return new AzureComputeEmulatorStartInfo(this.DTE.Solution.FullName, projectFolder, projectName, outputPath)
            {
                UseIisExpress = useIisExpress,
                UseFullEmulator = !useEmulatorExpress,
                ServiceConfiguration = profileName,
                Platform = platformName,
                Configuration = configurationName,
                StartStorageEmulator = startStorage
            };
        }

        internal IVsProject GetVsProject(Project project)
        {
            // Maps a DTE project to its IVsProject through the solution's unique-name lookup. It
            // returns null when the lookup does not return S_OK or the hierarchy is not an
            // IVsProject.
            try
            {
                IVsHierarchy hierarchy = null;
                if (vsSolution.GetProjectOfUniqueName(project.UniqueName, out hierarchy) == VSConstants.S_OK)
                {
                    return hierarchy as IVsProject;
                }
            }
            catch (Exception ex)
            {
                // A fatal exception is passed to UnexpectedException before being logged. Every
                // error then ends in a null result.
                if (ExceptionManager.IsFatalException(ex))
                {
                    ExceptionManager.UnexpectedException(ex);
                }

                DbgLogger.Error("Exception occured while retrieving VsProject from Project", ex);
            }

            return null;
        }

        private string FindProjectSolutionName(Project project)
        {
            // Walks up from the project while each parent hierarchy is also an IVsProject, and
            // puts each level's name in front with a backslash. For example, project App under
            // parent project Cloud gives Cloud\App. Any level that lacks a string name makes the
            // result null.
            IVsProject vsProject = GetVsProject(project);
            string name = "";
            IVsHierarchy hierarchy = vsProject as IVsHierarchy;
            while (hierarchy != null)
            {
                object nameValue;
                if (hierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_Name, out nameValue) == VSConstants.S_OK && nameValue is string)
                {
                    if (string.IsNullOrEmpty(name))
                    {
                        name = (string)nameValue;
                    }
                    else
                    {
                        name = (string)nameValue + "\\" + name;
                    }
                }
                else
                {
                    return null;
                }

                IVsProject parentProject = null;
                object parentValue;
                if (hierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ParentHierarchy, out parentValue) == VSConstants.S_OK)
                {
                    parentProject = parentValue as IVsProject;
                }

                hierarchy = parentProject as IVsHierarchy;
            }

            return name;
        }

        private ProfileProcessStartInfo ExtractFSharpStartInfo(Project project)
        {
            // GetActiveConfiguration throws a ProfilerException itself when the configuration
            // cannot be read, so that error is not the one reworded below.
            Configuration config = GetActiveConfiguration(project);
            try
            {
                object configObject = config.Object;
                // Reads the non-public projectConfig field by reflection and uses that object as
                // the build property source. ExtractStdProjectStartInfo then reads properties from
                // it as plain .NET properties. A missing field shows up as an exception and is
                // reported as the F# failure below.
                object projectConfig = configObject.GetType().GetField("projectConfig", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(configObject);
                return ExtractStdProjectStartInfo(project, projectConfig);
            }
            catch (Exception ex)
            {
                if (ExceptionManager.IsFatalException(ex))
                    throw;

                DbgLogger.Warn("Failed to extract F# project start info.", ex);
                throw new ProfilerException("Failed to extract F# project start info.");
            }
        }

        private ProfileProcessStartInfo ExtractStdProjectStartInfo(Project project, object buildProps)
        {
            // Dispatches on the StartAction from the build properties and on the project's
            // ProjectType. A missing or non-int value keeps the defaults None and Local.
            VsStartAction startAction = VsStartAction.None;
            VsProjectType projectType = VsProjectType.Local;
            bool hostInBrowser = false;
            object startActionValue = GetPropertyValue(buildProps, "StartAction");
            if (startActionValue is int)
            {
                startAction = (VsStartAction)(int)startActionValue;
            }

            object projectTypeValue = GetPropertyValue(project.Properties, "ProjectType");
            if (projectTypeValue is int)
            {
                projectType = (VsProjectType)(int)projectTypeValue;
            }

            switch (startAction)
            {
                // The Project action runs the built output for a local project and requests the
                // start page for a web project. Any other project type gives null instead of an
                // exception.
                case VsStartAction.Project:
                    if (projectType == VsProjectType.Local)
                    {
                        return ExtractLocalProjectStartInfo(project, buildProps);
                    }

                    if (projectType == VsProjectType.Web)
                    {
                        return ExtractWebProjectStartInfo(project, buildProps);
                    }

                    return null;
                case VsStartAction.Program:
                    return ExtractProgramStartInfo(project, buildProps);
                // The URL action hosts a browser application when the WPF HostInBrowser property
                // is true, and otherwise requests the URL as an ASP.NET start.
                case VsStartAction.URL:
                    object hostInBrowserValue = GetPropertyValue(project.Properties, "WPFProjectExtender.HostInBrowser");
                    if (hostInBrowserValue != null)
                    {
                        try
                        {
                            // The value may be a bool or another convertible value, such as the
                            // string True. A conversion failure is logged and leaves hostInBrowser
                            // false.
                            hostInBrowser = (bool)Convert.ChangeType(hostInBrowserValue, typeof(bool));
                        }
                        catch (Exception ex)
                        {
                            if (ExceptionManager.IsFatalException(ex))
                                throw;

                            DbgLogger.Error("Failed to retrieve hostInBrowser: " + hostInBrowserValue.ToString());
                        }
                    }

                    if (hostInBrowser)
                    {
                        return ExtractBrowserAppStartInfo(project, buildProps);
                    }

                    return ExtractUrlStartInfo(project, buildProps);
                default:
                    // Any other start action, including a missing one, tries the project system's
                    // debug launch before giving up with an unsupported-type exception.
                    VsProjectStartInfo vsStartInfo = TryExtractVsProjectStartInfo(project);
                    if (vsStartInfo != null)
                    {
                        ProfileProcessStartInfo startInfo = new VsProjectProfileProcessStartInfo(new VsProject(project.UniqueName, null), vsStartInfo.IsDotNetCore, vsStartInfo.CanDeploy);
                        startInfo.AllowedProcesses = AllowedProcess.Any;
                        return startInfo;
                    }

                    throw new ProfilerException("Failed to extract start information from project. Project type is not supported by .NET Memory Profiler.");
            }
        }

        internal VsProjectStartInfo TryExtractVsProjectStartInfo(Project project)
        {
            // Asks the active project configuration for the interfaces the shell debugger needs to
            // launch the project itself. It returns a VsProjectStartInfo only when the query
            // interface is found, and null otherwise, which callers treat as a request to fall
            // back to property-based start info.
            IVsProject vsProject = GetVsProject(project);
            IVsHierarchy hierarchy = vsProject as IVsHierarchy;
            if (hierarchy != null)
            {
                IVsDebugger4 debugger = GetService(typeof(SVsShellDebugger)) as IVsDebugger4;
                if (debugger != null)
                {
                    IVsProjectCfg2 projectCfg = GetProjectConfiguration(vsProject) as IVsProjectCfg2;
                    if (projectCfg != null)
                    {
                        IntPtr debuggableCfgPtr;
                        IntPtr queryDebuggableCfgPtr = IntPtr.Zero;
                        IntPtr queryDebuggableCfg2Ptr = IntPtr.Zero;
                        bool canDeploy = false;

                        IntPtr deployableCfgPtr;
                        Guid cfgTypeGuid = typeof(IVsDeployableProjectCfg).GUID;
                        // Deployment support is optional. A configuration without
                        // IVsDeployableProjectCfg just leaves canDeploy false.
                        if (ErrorHandler.Succeeded(projectCfg.get_CfgType(ref cfgTypeGuid, out deployableCfgPtr)))
                        {
                            IVsDeployableProjectCfg deployableCfg = Marshal.GetObjectForIUnknown(deployableCfgPtr) as IVsDeployableProjectCfg;
                            int[] supported = new int[1];
                            int[] ready = new int[1];
                            // QueryStartDeploy fills one-element arrays, and the first element of
                            // supported tells whether a deploy can be started.
                            if (ErrorHandler.Succeeded(deployableCfg.QueryStartDeploy(0u, supported, ready)))
                            {
                                canDeploy = supported[0] != 0;
                            }

                            // The raw pointer from get_CfgType is released once its managed
                            // wrapper exists. The wrapper keeps its own reference.
                            Marshal.Release(deployableCfgPtr);
                        }

                        cfgTypeGuid = typeof(IVsDebuggableProjectCfg).GUID;
                        if (ErrorHandler.Succeeded(projectCfg.get_CfgType(ref cfgTypeGuid, out debuggableCfgPtr)))
                        {
                            try
                            {
                                IVsDebuggableProjectCfg debuggableCfg = Marshal.GetObjectForIUnknown(debuggableCfgPtr) as IVsDebuggableProjectCfg;
                                // The query interface is first tried on the debuggable
                                // configuration object itself, and only otherwise requested
                                // separately from the project configuration.
                                IVsQueryDebuggableProjectCfg2 queryDebuggableCfg2 = debuggableCfg as IVsQueryDebuggableProjectCfg2;
                                if (queryDebuggableCfg2 == null)
                                {
                                    cfgTypeGuid = typeof(IVsQueryDebuggableProjectCfg2).GUID;
                                    if (ErrorHandler.Succeeded(projectCfg.get_CfgType(ref cfgTypeGuid, out queryDebuggableCfg2Ptr)))
                                    {
                                        queryDebuggableCfg2 = Marshal.GetObjectForIUnknown(queryDebuggableCfg2Ptr) as IVsQueryDebuggableProjectCfg2;
                                    }
                                }

                                IVsQueryDebuggableProjectCfg queryDebuggableCfg = null;
                                if (queryDebuggableCfg2 != null)
                                {
                                    IVsProjectHelper projectHelper = this.VsVersionedServiceProvider.CreateService<IVsProjectHelper>("GaltaVan.Profiler.VsIntegration.VsProjectHelper");
                                    // The project helper treats the project as .NET Core when its
                                    // capabilities match DotNetCore or DotNetCoreWeb. Without the
                                    // helper the project is treated as not .NET Core.
                                    bool isDotNetCore = projectHelper != null ? projectHelper.IsCapabilityMatch(hierarchy, "DotNetCore | DotNetCoreWeb") : false;
                                    return new VsProjectStartInfo(debugger, vsProject, debuggableCfg, queryDebuggableCfg, queryDebuggableCfg2, isDotNetCore, canDeploy);
                                }
                            }
                            finally
                            {
                                // The finally block releases every pointer obtained in this block,
                                // on the success return as well as on exceptions. Zero pointers
                                // are skipped.
                                if (debuggableCfgPtr != IntPtr.Zero)
                                {
                                    Marshal.Release(debuggableCfgPtr);
                                }

                                if (queryDebuggableCfgPtr != IntPtr.Zero)
                                {
                                    Marshal.Release(queryDebuggableCfgPtr);
                                }

                                if (queryDebuggableCfg2Ptr != IntPtr.Zero)
                                {
                                    Marshal.Release(queryDebuggableCfg2Ptr);
                                }
                            }
                        }
                    }
                }
            }

            return null;
        }

        internal IVsProjectCfg GetProjectConfiguration(IVsProject project)
        {
            // Returns the hierarchy's active configuration as reported by the solution build
            // manager. It returns null when the project is not a hierarchy or the lookup does not
            // return S_OK.
            IVsHierarchy hierarchy = project as IVsHierarchy;
            if (hierarchy != null)
            {
                IVsProjectCfg[] projectCfgs = new IVsProjectCfg[1];
                if (solutionBuildManager.FindActiveProjectCfg(IntPtr.Zero, IntPtr.Zero, hierarchy, projectCfgs) == VSConstants.S_OK)
                {
                    return projectCfgs[0];
                }
            }

            return null;
        }

        private ProfileProcessStartInfo ExtractUrlStartInfo(Project project, object buildProperties)
        {
            // For a project that is not browser-hosted, the URL start action profiles ASP.NET and
            // requests StartURL once profiling starts. A missing or empty URL throws.
            string startUrl = GetPropertyValue(buildProperties, "StartURL") as string;
            if (startUrl != null && startUrl.Length > 0)
            {
                return new ProfileProcessStartInfo(ProfilingType.AspNet, "ASP.NET")
                {
                    RequestUrl = startUrl,
                    ConnectAction = ProfilerConnectAction.RequestUrl
                };
            }

            throw new ProfilerException("Failed to extract start URL from project. ");
        }

        private ProfileProcessStartInfo ExtractBrowserAppStartInfo(Project project, object buildProperties)
        {
            // A browser-hosted application is profiled as BrowserApp, with the start URL standing
            // in as its program. A missing or empty URL throws.
            string startUrl = GetPropertyValue(buildProperties, "StartURL") as string;
            if (startUrl != null && startUrl.Length > 0)
            {
                return new ProfileProcessStartInfo(ProfilingType.BrowserApp, startUrl);
            }

            throw new ProfilerException("Failed to extract start URL from project. ");
        }

        private ProfileProcessStartInfo ExtractProgramStartInfo(Project project, object buildProperties)
        {
            // Only the program path is required. Arguments and working directory may be null.
            string startProgram = GetPropertyValue(buildProperties, "StartProgram") as string;
            if (startProgram != null && startProgram.Length > 0)
            {
                return new ProfileProcessStartInfo(ProfilingType.Application, startProgram)
                {
                    ProgramArguments = GetPropertyValue(buildProperties, "StartArguments") as string,
                    WorkingDirectory = GetPropertyValue(buildProperties, "StartWorkingDirectory") as string
                };
            }

            throw new ProfilerException("Failed to extract executable path from project. ");
        }

        private ProfileProcessStartInfo ExtractWebProjectStartInfo(Project project, object buildProperties)
        {
            string requestUrl = null;
            string startPage = GetPropertyValue(buildProperties, "StartPage") as string;
            string projectUrl = GetPropertyValue(project.Properties, "URL") as string;
            if (startPage != null && startPage.Length > 0 && projectUrl != null && projectUrl.Length > 0)
            {
                requestUrl = projectUrl + startPage;
            }

            if (!string.IsNullOrEmpty(requestUrl))
            {
                return new ProfileProcessStartInfo(ProfilingType.AspNet, "ASP.NET")
                {
                    RequestUrl = requestUrl,
                    ConnectAction = ProfilerConnectAction.RequestUrl
                };
            }

            throw new ProfilerException("Failed to extract start URL from project. ");
        }

        private ProfileProcessStartInfo ExtractLocalProjectStartInfo(Project project, object buildProperties)
        {
            // Class libraries are rejected before any path is built.
            CheckStartLocalProject(project);
            string fullPath = GetPropertyValue(project.Properties, "FullPath") as string;
            string outputPath = GetPropertyValue(buildProperties, "OutputPath") as string;
            string outputFileName = GetPropertyValue(project.Properties, "OutputFileName") as string;
            if (fullPath != null && fullPath.Length > 0 && outputPath != null && outputPath.Length > 0 && outputFileName != null && outputFileName.Length > 0)
            {
                // Path.Combine builds the program path from its three parts. For example, C:\Proj,
                // bin\Debug\ and App.exe give C:\Proj\bin\Debug\App.exe. If OutputPath were rooted
                // it would replace FullPath.
                string programPath = Path.Combine(fullPath, outputPath);
                programPath = Path.Combine(programPath, outputFileName);
                return new ProfileProcessStartInfo(ProfilingType.Application, programPath)
                {
                    ProgramArguments = GetPropertyValue(buildProperties, "StartArguments") as string,
                    WorkingDirectory = GetPropertyValue(buildProperties, "StartWorkingDirectory") as string
                };
            }

            throw new ProfilerException("Failed to extract executable path from project. ");
        }

        private void CheckStartLocalProject(Project project)
        {
            // Only the ProfilerException thrown here leaves the method. A missing OutputType, or a
            // value that cannot be converted to an int, lets the project through.
            object outputType = GetPropertyValue(project.Properties, "OutputType");
            if (outputType != null)
            {
                try
                {
                    // 2 is the output type of a class library
                    if (Convert.ToInt32(outputType) == 2)
                    {
                        throw new ProfilerException("A project with an Output Type of Class Library cannot be profiled directly.");
                    }
                }
                catch (ProfilerException)
                {
                    throw;
                }
                catch (Exception)
                {
                }
            }
        }

        private static ProfileProcessStartInfo ExtractWinStoreStartInfo(Project project, bool allowUninstalled)
        {
            // Points the profiler at the AppX folder under the output path, for example
            // C:\App\bin\x86\Debug\AppX. The folder is accepted when WinStoreHelper finds a
            // package there, or whenever allowUninstalled is true, which is what
            // ExtractLegacyProcessStartInfo passes.
            Properties buildProps = GetProjectBuildProperties(project, false);
            string fullPath = GetPropertyValue(project.Properties, "FullPath") as string;
            string outputPath = GetPropertyValue(buildProps, "OutputPath") as string;
            string outputFileName = GetPropertyValue(project.Properties, "OutputFileName") as string;
            if (WinStoreHelper.Default != null && !string.IsNullOrEmpty(fullPath) && !string.IsNullOrEmpty(outputPath) && !string.IsNullOrEmpty(outputFileName))
            {
                string appxFolder = Path.Combine(Path.Combine(fullPath, outputPath), "AppX");
                if (WinStoreHelper.Default.GetPackageFromFolder(appxFolder) != null || allowUninstalled)
                {
                    return new ProfileProcessStartInfo(ProfilingType.WinStoreApp, appxFolder);
                }
            }

            throw new ProfilerException("Failed to extract Windows Store (UWP) start info from project.");
        }

        private static ProfileProcessStartInfo ExtractSilverlightStartInfo(Project project)
        {
            // Missing build properties, a start action other than the three handled, or a missing
            // path part all end in the exception at the bottom.
            Properties buildProps = GetProjectBuildProperties(project, false);
            if (buildProps != null)
            {
                VsSilverlightStartAction startAction = VsSilverlightStartAction.None;
                object startActionValue = GetPropertyValue(project.Properties, "SilverlightProject.DebugStartAction");
                if (startActionValue is int)
                {
                    startAction = (VsSilverlightStartAction)(int)startActionValue;
                }

                var startInfo = new ProfileProcessStartInfo();
                startInfo.ProfilingType = ProfilingType.Silverlight;
                bool hasStartInfo = false;
                switch (startAction)
                {
                    // Specific page: the page is a file path under the project folder, requested
                    // after start.
                    case VsSilverlightStartAction.SpecificPage:
                        string startPageUrl = GetPropertyValue(project.Properties, "SilverlightProject.StartPageUrl") as string;
                        string projectPath = GetPropertyValue(project.Properties, "FullPath") as string;
                        if (!string.IsNullOrEmpty(startPageUrl) && !string.IsNullOrEmpty(projectPath))
                        {
                            string pagePath = Path.Combine(projectPath, startPageUrl);
                            startInfo.SilverlightStartType = SilverlightStartType.SpecificPage;
                            startInfo.RequestUrl = pagePath;
                            startInfo.ConnectAction = ProfilerConnectAction.RequestUrl;
                            hasStartInfo = true;
                        }
                        break;
                    case VsSilverlightStartAction.DynamicPage:
                    // Dynamic page and out-of-browser starts both run the XAP file from the output
                    // folder, and only the recorded start type tells them apart.
                    case VsSilverlightStartAction.OutOfBrowser:
                        string xapFileName = GetPropertyValue(project.Properties, "SilverlightProject.XapFilename") as string;
                        string fullPath = GetPropertyValue(project.Properties, "FullPath") as string;
                        string outputPath = GetPropertyValue(buildProps, "OutputPath") as string;
                        if (!string.IsNullOrEmpty(xapFileName) && !string.IsNullOrEmpty(fullPath) && !string.IsNullOrEmpty(outputPath))
                        {
                            string xapPath = Path.Combine(Path.Combine(fullPath, outputPath), xapFileName);
                            startInfo.SilverlightStartType = startAction == VsSilverlightStartAction.DynamicPage ? SilverlightStartType.DynamicPage : SilverlightStartType.OutOfBrowser;
                            startInfo.ProgramPath = xapPath;
                            hasStartInfo = true;
                        }
                        break;
                }

                if (hasStartInfo)
                {
                    return startInfo;
                }
            }

            throw new ProfilerException("Failed to extract Silverlight start info from project.");
        }

        private bool IsWebApplication(Project project)
        {
            bool isWebApp = false;
            // Like the other type tests below, this looks up a GUID in the project's aggregate
            // type list. An empty list from GetProjectTypeGuids makes every such test false.
            if (Array.IndexOf(GetProjectTypeGuids(project), WebApplicationProjectTypeGuid) >= 0)
            {
                isWebApp = true;
            }

            return isWebApp;
        }

        private bool IsAzureProject(Project project)
        {
            bool isAzure = false;
            if (Array.IndexOf(GetProjectTypeGuids(project), AzureProjectTypeGuid) >= 0)
            {
                isAzure = true;
            }

            return isAzure;
        }

        private bool IsSilverlightApplication(Project project)
        {
            bool isSilverlight = false;
            if (Array.IndexOf(GetProjectTypeGuids(project), SilverlightApplicationProjectTypeGuid) >= 0)
            {
                isSilverlight = true;
            }

            return isSilverlight;
        }

        private bool IsWinStoreApplication(Project project)
        {
            bool isWinStore = false;
            Guid[] projectTypeGuids = GetProjectTypeGuids(project);
            // The loop stops at the first matching GUID, since one match is enough.
            foreach (Guid winStoreGuid in WinStoreAppProjectTypeGuids)
            {
                if (Array.IndexOf(projectTypeGuids, winStoreGuid) >= 0)
                {
                    isWinStore = true;
                    break;
                }
            }

            return isWinStore;
        }

        private bool IsFSharpApplication(Project project)
        {
            return Array.IndexOf(GetProjectTypeGuids(project), FSharpApplicationProjectTypeGuid) >= 0;
        }

        internal static Properties GetProjectBuildProperties(Project project, bool throwOnError)
        {
            // Reading the project name is guarded on its own, so a failing Name property only
            // changes the log scope label to <unknown>.
            string projectName = "<unknown>";
            try
            {
                projectName = project.Name;
            }
            catch (Exception ex)
            {
                if (ExceptionManager.IsFatalException(ex))
                    throw;
            }

            using (Logger.LogScope(DbgLogger, "GetProjectBuildProperties(" + projectName + ")"))
            {
                // Returns the property bag of the active configuration. With throwOnError, each
                // missing step and each non-fatal exception becomes a ProfilerException. Otherwise
                // the problem is logged and null comes back.
                Properties buildProps = null;
                try
                {
                    ConfigurationManager configManager = project.ConfigurationManager;
                    if (configManager == null)
                    {
                        ThrowOrLog("No configuration manager available for VS Project", throwOnError, null);
                        return null;
                    }

                    Configuration activeConfig = configManager.ActiveConfiguration;
                    if (activeConfig == null)
                    {
                        ThrowOrLog("No active configuration available for VS Project", throwOnError, null);
                        return null;
                    }

                    buildProps = activeConfig.Properties;
                    // A null bag is reported through ThrowOrLog but does not return early. Without
                    // throwOnError the method still returns null below.
                    if (buildProps == null)
                    {
                        ThrowOrLog("No build properties available in active configuration", throwOnError, null);
                    }
                }
                catch (Exception ex)
                {
                    if (ExceptionManager.IsFatalException(ex))
                        throw;

                    ThrowOrLog("Failed to retrieve ProjectBuildProperties", throwOnError, ex);
                }

                return buildProps;
            }
        }

        internal Guid[] GetProjectTypeGuids(Project proj)
        {
            try
            {
                // Reads the semicolon-separated aggregate type GUIDs from the project's hierarchy.
                // For example, {A};{B} becomes two Guids.
                string projectTypeGuids = "";
                IVsHierarchy hierarchy = null;
                int hr = vsSolution.GetProjectOfUniqueName(proj.UniqueName, out hierarchy);
                if (hr == VSConstants.S_OK)
                {
                    // A hierarchy without IVsAggregatableProject produces E_NOINTERFACE, which
                    // leads to the empty result.
                    hr = (hierarchy as IVsAggregatableProject)?.GetAggregateProjectTypeGuids(out projectTypeGuids) ?? VSConstants.E_NOINTERFACE;
                }

                if (hr == VSConstants.S_OK && !string.IsNullOrEmpty(projectTypeGuids))
                {
                    // One malformed entry makes the Guid constructor throw. The exception is
                    // logged, and the whole result becomes the empty array.
                    return Array.ConvertAll(projectTypeGuids.Split(new char[] { ';' }), s => new Guid(s));
                }
            }
            catch (Exception ex)
            {
                if (ExceptionManager.IsFatalException(ex))
                {
                    ExceptionManager.UnexpectedException(ex);
                }

                DbgLogger.Error("Exception occured while retrieving ProjectTypeGuids", ex);
            }

            return new Guid[0];
        }

        private static object GetPropertyValue(Properties props, string name)
        {
            try
            {
                // Scans the collection and reads Name and Value by late-bound InvokeMember, which
                // also works on COM property objects. It returns the first match's value. Nothing
                // found, or any exception (a null props included), gives null, so callers cannot
                // tell a missing property from a null value.
                foreach (object property in props)
                {
                    string propertyName = null;
                    try
                    {
                        // A property whose name cannot be read is skipped rather than ending the
                        // scan.
                        propertyName = property.GetType().InvokeMember("Name", BindingFlags.GetProperty, null, property, null).ToString();
                    }
                    catch (Exception)
                    {
                    }

                    if (propertyName == name)
                    {
                        return property.GetType().InvokeMember("Value", BindingFlags.GetProperty, null, property, null);
                    }
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static object GetPropertyValue(object obj, string name)
        {
            // DTE property bags are scanned by name. Any other object, such as the F#
            // configuration, is read as a public .NET property of that name, and a null object or
            // a missing property gives null.
            if (obj is Properties)
            {
                return GetPropertyValue((Properties)obj, name);
            }

            try
            {
                PropertyInfo propertyInfo = obj.GetType().GetProperty(name);
                if (propertyInfo != null)
                {
                    return propertyInfo.GetValue(obj, null);
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        #endregion

        /// <summary>
        /// Default constructor of the package.
        /// Inside this method you can place any initialization code that does not require 
        /// any Visual Studio service because at this point the package object is created but 
        /// not sited yet inside Visual Studio environment. The place to do all the other
        /// initialization is the Initialize method.
        /// </summary>
        public MemProfilerVsPackage()
        {
            // Created before the singleton check, so even a second construction attempt builds its
            // handler before throwing.
            this.RemoteCallExceptionHandler = new RemoteCallExceptionHandler(DbgLogger);

            // The first instance becomes Instance, and any later construction throws, so only one
            // package per process exists.
            if (MemProfilerVsPackage.Instance != null)
            {
                throw new InvalidOperationException("Only a single MemProfilerVsPackage instances should be created.");
            }

            MemProfilerVsPackage.Instance = this;
        }

        #region Package Members

        /// <summary>
        /// Initialization of the package; this method is called right after the package is sited, so this is the place
        /// where you can put all the initialization code that rely on services provided by VisualStudio.
        /// </summary>
        protected override void Initialize()
        {
            base.Initialize();

            // When the shell supports async loading, Visual Studio later calls the async
            // Initialize overload to do the work. Otherwise both initialization phases run here.
            isAsyncLoadSupported = this.IsAsyncPackageSupported();

            if (!isAsyncLoadSupported)
            {
                BackgroundThreadInitialization();
                // Wait blocks until the main-thread phase finishes, so on this path the package is
                // fully set up when Initialize returns.
                this.MainThreadInitialization(false).Wait();
            }
        }

        /// <summary>
        /// Called asynchronously by Visual Studio to initialize this async loadable package.
        /// </summary>
        /// <returns>
        /// An IVsTask that completes when the initialization is done.
        /// </returns>
        public IVsTask Initialize(IAsyncServiceProvider asyncServiceProvider,
            IProfferAsyncService pProfferService, IAsyncProgressCallback pProgressCallback)
        {
            if (!isAsyncLoadSupported)
            {
                // Guards the case where Initialize already took the synchronous path. Running both
                // paths would initialize the package twice.
                throw new InvalidOperationException("Async Initialize method should not be called when async load is not supported.");
            }

            // Stored before any work runs, so every service request made during initialization
            // goes through the async provider.
            this.asyncServiceProvider = asyncServiceProvider;

            // JoinableTaskFactory runs the work so the IDE can join it without deadlocking the UI
            // thread. The shell receives the result as an IVsTask.
            return
                ThreadHelper.JoinableTaskFactory.RunAsync<object>(async () =>
                {
                    // When initialized asynchronously, the current thread may be a background thread at this point.
                    // Do any initialization that requires the UI thread after switching to the UI thread.
                    BackgroundThreadInitialization();
                    await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                    await this.MainThreadInitialization(true);

                    return null;
                }).AsVsTask();
        }

        private void BackgroundThreadInitialization()
        {
        }

        private void VsThemeProvider_ThemeChanged(object sender, EventArgs e)
        {
            // Recomputes the matching theme name and forwards it to the out-of-proc window service
            // if one is connected. A failed remote call is ignored, because the stored name is
            // sent again on the next connection.
            this.currentTheme = this.VsThemeProvider.GetMatchingThemeName();
            OutOfProcServices services = this.OutOfProcConnector?.ConnectedServices;
            if (services != null)
            {
                try
                {
                    services.WindowService?.SetHostThemeName(this.currentTheme);
                }
                catch (Exception)
                {
                }
            }
        }

        private static void ThrowOrLog(string msg, bool throwOnError, Exception innerException = null)
        {
            // GetProjectBuildProperties uses this single switch: with throwOnError it throws a
            // ProfilerException that wraps the cause, otherwise it logs at error level and lets
            // the caller continue.
            if (throwOnError)
            {
                throw new ProfilerException(msg, innerException);
            }
            else
            {
                DbgLogger.Error(msg, innerException);
            }
        }
        #endregion

        #region Service registration
        private object CreateProfilerService(IServiceContainer container, Type serviceType)
        {
            // Serves only SProfilerService2, from the lazy instance, so the service object is
            // built on the first request and shared afterwards. Any other service type gives null.
            if (typeof(SProfilerService2) == serviceType)
            {
                return lazyProfilerVsService.Value;
            }
            return null;
        }

        #endregion

        /// <summary>
        /// Gets the active profiler edition from the registration status.
        /// </summary>
        /// <returns>The active profiler edition</returns>
        private ProfilerEdition GetProfilerEdition()
        {
            // A null registration status leaves state without a value. That case, like any state
            // not listed below, falls back to Enterprise.
            RegistrationState? state = NetMemProfilerRegDataProvider.GetRegistrationStatus(NetMemProfilerLicenseData.LicenseInfo, NetMemProfilerLicenseData.LicenseKeyLocations, false)?.State;

            if (state.HasValue)
            {
                // The evaluating and registered states of the same tier map to the same edition.
                switch (state.GetValueOrDefault())
                {
                    case RegistrationState.EvaluatingEnterprise:
                    case RegistrationState.RegisteredEnterprise:
                        return ProfilerEdition.Enterprise;
                    case RegistrationState.EvaluatingProfessional:
                    case RegistrationState.RegisteredProfessional:
                        return ProfilerEdition.Professional;
                    case RegistrationState.EvaluatingStandard:
                    case RegistrationState.RegisteredStandard:
                        return ProfilerEdition.Standard;
                }
            }

            return ProfilerEdition.Enterprise;
        }



        private async Task InitDevEnvVersionAsync()
        {
            // The version from the app id service wins. DTE.Version is parsed only when that
            // lookup gives null.
            Version vsVersion = await GetVSVersionAsync();
            if (vsVersion != null)
            {
                this.devEnvVersion = vsVersion;
                return;
            }

            if (this.dte != null)
            {
                string versionStr = this.dte.Version;

                // Keeps the leading run of digits and dots. For example, 16.0 Preview gives 16.0.
                // A prefix that Version cannot parse, such as an empty one, leaves devEnvVersion
                // unchanged through the empty catch.
                int i = 0;
                for (; i < versionStr.Length; i++)
                {
                    char c = versionStr[i];
                    if (!char.IsDigit(c) && c != '.')
                        break;
                }

                try
                {
                    this.devEnvVersion = new Version(versionStr.Substring(0, i));
                }
                catch { }
            }
        }

        public async Task<Version> GetVSVersionAsync()
        {
            // Reads the product display version string from the app id service.
            var appId = await this.GetServiceAsync<Microsoft.VisualStudio.ProjectSystem.VS.Interop.IVsAppId>(typeof(Microsoft.VisualStudio.ProjectSystem.VS.Interop.SVsAppId));
            if (ErrorHandler.Succeeded(
                appId.GetProperty(ProductDisplayVersionPropertyId, out object prodDisplayVerObj)))
            {
                string prodDisplayVer = prodDisplayVerObj as string;
                if (prodDisplayVer != null)
                {
                    // Drops any suffix from the first '+' or '-'. For example, 1.2.3-pre+abc
                    // becomes 1.2.3. A failed call, a value that is not a string, or a remainder
                    // that does not parse gives null.
                    var forkIndex = prodDisplayVer.IndexOfAny(new[] { '+', '-' });
                    if (forkIndex != -1)
                    {
                        prodDisplayVer = prodDisplayVer.Substring(0, forkIndex);
                    }

                    if (Version.TryParse(prodDisplayVer, out Version version))
                    {
                        return version;
                    }
                }
            }
            return null;
        }

        internal Project LocateProject(string projectName)
        {
            // Null or empty names return null without touching DTE. Any other name is searched for
            // in the whole solution by unique name.
            if (string.IsNullOrEmpty(projectName))
            {
                return null;
            }

            Solution sol = this.dte.Solution;

            if (sol != null)
            {
                return LocateProject(sol.Projects, projectName);
            }

            return null;
        }

        /// <summary>
        /// Locate Project in project items collection
        /// </summary>
        /// <param name="projItems"></param>
        /// <param name="projectName"></param>
        /// <returns></returns>
        private Project LocateProject(ProjectItems projItems, string projectName)
        {
            // Recurses through items that wrap sub-projects, as solution-folder entries do, and
            // compares each sub-project's unique name. Items without a sub-project are skipped.
            foreach (ProjectItem projItem in projItems)
            {
                Project proj = projItem.SubProject;
                if (proj != null)
                {
                    if (proj.UniqueName == projectName)
                    {
                        // Project was found
                        return proj;
                    }
                    else
                    {
                        // Look further...
                        ProjectItems items = proj.ProjectItems;
                        if (items != null)
                        {
                            proj = LocateProject(items, projectName);
                            if (proj != null)
                            {
                                return proj;
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Locate Project in projects collection
        /// </summary>
        /// <param name="projects"></param>
        /// <param name="projectName"></param>
        /// <returns></returns>
        private Project LocateProject(Projects projects, string projectName)
        {
            // Depth-first search over the top-level projects and their nested sub-projects. A
            // project that throws is logged and the search moves on to the next one. A fatal
            // exception is reported and rethrown.
            IEnumerator enumerator = projects.GetEnumerator();
            while (enumerator.MoveNext())
            {
                try
                {
                    var project = (Project)enumerator.Current;
                    // A project whose Properties is null is neither matched nor searched further,
                    // so its children are skipped as well.
                    if (project.Properties != null)
                    {
                        if (project.UniqueName == projectName)
                        {
                            // Project was found
                            return project;
                        }
                        else
                        {
                            // Look further...
                            ProjectItems items = project.ProjectItems;
                            if (items != null)
                            {
                                project = LocateProject(items, projectName);
                                if (project != null)
                                {
                                    return project;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (ExceptionManager.IsFatalException(ex))
                    {
                        ExceptionManager.UnexpectedException(ex);
                        throw;
                    }
                    DbgLogger.Warn("Failed to locate project " + projectName, ex);
                }
            }
            return null;
        }

        private ProjectItem LocateProjectItem(ProjectItems projItems, string projectItemName)
        {
            // Searches only this level of items, not nested folders, by display name. The first
            // item with that name wins.
            foreach (ProjectItem item in projItems)
            {
                Project subProject = item.SubProject;
                if (item.Name == projectItemName)
                {
                    return item;
                }
            }
            return null;
        }

        #region IVsPersistSolutionOpts
        int IVsPersistSolutionOpts.SaveUserOptions(IVsSolutionPersistence pPersistence)
        {
            // Below Professional nothing is saved. Otherwise the persistence object calls
            // WriteUserOptions back with SolutionProjectOptsKey.
            if (this.Edition >= ProfilerEdition.Professional)
                pPersistence.SavePackageUserOpts(this, SolutionProjectOptsKey);
            return VSConstants.S_OK;
        }

        int IVsPersistSolutionOpts.WriteUserOptions(IStream pOptionsStream, string pszKey)
        {
            // Writes the options from the out-of-proc project service, or the last known data if
            // the service supplies none. It returns S_OK after writing everything, E_FAIL when a
            // write makes no progress, and S_FALSE for another key, a lower edition or empty data.
            DbgLogger.Info("Entering WriteUserOptions");

            if (pszKey == SolutionProjectOptsKey)
            {
                if (this.Edition >= ProfilerEdition.Professional)
                {
                    // A null result keeps the previously stored options, so a disconnected
                    // profiler still writes the last data it had.
                    byte[] optsData = this.reentrantSyncContext.CallReentrant( this.ConnectedServices?.ProjectService, s => s.GetUserOptionsData());
                    if (optsData != null)
                    {
                        this.activeUserOptionsData = optsData;
                    }

                    if (this.activeUserOptionsData != null && this.activeUserOptionsData.Length > 0)
                    {
                        // For example, with 10000 bytes, if the first Write takes 4096, the next
                        // call copies and writes the last 5904 bytes, and so on until dataSize
                        // reaches 0.
                        int dataSize = this.activeUserOptionsData.Length;
                        while (dataSize > 0)
                        {
                            uint nbWritten = 0;
                            // Each call writes the bytes that earlier calls left unwritten.
                            byte[] remainingData = new byte[dataSize];
                            Array.Copy(this.activeUserOptionsData, this.activeUserOptionsData.Length - dataSize, remainingData, 0, dataSize);
                            pOptionsStream.Write(remainingData, (uint)dataSize, out nbWritten);
                            if (nbWritten > 0)
                            {
                                dataSize -= (int)nbWritten;
                            }
                            else
                            {
                                // A write that takes no bytes would otherwise loop forever, so it
                                // ends the save with E_FAIL.
                                return VSConstants.E_FAIL;
                            }
                        }

                        return VSConstants.S_OK;
                    }
                }
            }

            return VSConstants.S_FALSE;
        }

        int IVsPersistSolutionOpts.LoadUserOptions(IVsSolutionPersistence pPersistence, uint grfLoadOpts)
        {
            // Below Professional nothing is loaded, so ReadUserOptions is not called back for this
            // key.
            if (this.Edition >= ProfilerEdition.Professional)
                pPersistence.LoadPackageUserOpts(this, SolutionProjectOptsKey);
            return VSConstants.S_OK;
        }

        int IVsPersistSolutionOpts.ReadUserOptions(IStream pOptionsStream, string pszKey)
        {
            // Reads the stream in 4096-byte chunks and keeps the result as activeUserOptionsData.
            // The data is then pushed to the project service if one is connected, and
            // OutOfProcConnector_Connected pushes it later if not.
            DbgLogger.Info("Entering ReadUserOptions");

            if (pszKey == SolutionProjectOptsKey)
            {
                // Cleared first, so a lower edition or an empty stream never leaves options from
                // another solution in place.
                this.activeUserOptionsData = null;
                if (this.Edition >= ProfilerEdition.Professional)
                {
                    byte[] buffer = new byte[4096];
                    using (var optsStream = new MemoryStream())
                    {
                        while (true)
                        {
                            uint nbRead;
                            // Only a zero byte count ends the loop. The HRESULT of Read is not
                            // consulted.
                            pOptionsStream.Read(buffer, (uint)buffer.Length, out nbRead);
                            if (nbRead == 0)
                            {
                                break;
                            }

                            optsStream.Write(buffer, 0, (int)nbRead);
                        }

                        // An empty stream leaves the stored data null, so UpdateUserOptions has
                        // nothing to push.
                        if (optsStream.Length > 0)
                        {
                            this.activeUserOptionsData = optsStream.ToArray();
                        }
                    }
                }

                this.UpdateUserOptions();
                return VSConstants.S_OK;
            }

            return VSConstants.S_FALSE;
        }
        #endregion

        #region Build

        public bool IsBuilding
        {
            get
            {
                // The volatile read lets callers on other threads see the latest value written by
                // the build methods and EndBuild.
                return Volatile.Read(ref this.building);
            }
        }

        private void BeginBuild()
        {
            Volatile.Write(ref this.building, true);
        }

        private void EndBuild()
        {
            // Clears all pending-build state. The event handlers copy the completion source into a
            // local before calling this, so they can still complete it afterwards.
            this.pendingBuildCompletionSource = null;
            this.pendingProfileProject = null;
            this.pendingProfileSolution = false;
            Volatile.Write(ref this.building, false);
        }

        internal Task<BuildProjectResult> BuildSolutionAsync(bool deploy)
        {
            // If the build events cannot be hooked, the task is Cancelled immediately and no build
            // starts.
            if (!this.HookBuildEvents())
                return Task.FromResult(BuildProjectResult.Cancelled);

            SolutionBuild solutionBuild = this.dte.Solution.SolutionBuild;
            // Starts a solution build or deploy without waiting and returns a task that
            // dteBuildEvents_OnBuildDone completes. A new request replaces any source still
            // pending.
            this.pendingBuildCompletionSource = new TaskCompletionSource<BuildProjectResult>();
            this.building = true;
            this.buildFailed = false;
            pendingProfileSolution = true;
            try
            {
                // Execute as OneWay since Task.Wait while building causes deadlocks when using VS remote debugging.
                if (!deploy)
                {
                    solutionBuild.Build(false);
                    return this.pendingBuildCompletionSource.Task;
                }
                else
                {
                    solutionBuild.Deploy(false);
                    return this.pendingBuildCompletionSource.Task;
                }
            }
            catch (Exception)
            {
                // Starting the build threw. The pending state is undone so later build events are
                // ignored, and the caller gets a completed Failed task.
                this.pendingBuildCompletionSource = null;
                this.building = false;
                this.buildFailed = true;
                pendingProfileSolution = false;
            }
            return Task.FromResult(BuildProjectResult.Failed);
        }

        internal Task<BuildProjectResult> BuildProjectAsync(VsProject projectDescr, bool deploy)
        {
            if (!this.HookBuildEvents())
                return Task.FromResult(BuildProjectResult.Cancelled);

            // Builds or deploys one project in its active configuration. The first attempt uses
            // Config|Platform, and if that call throws, the configuration name alone is tried once
            // more. For example, Debug|x64 is tried and then Debug.
            Project proj = LocateProject(projectDescr.ProjectName);

            SolutionBuild2 solutionBuild = this.dte.Solution.SolutionBuild as SolutionBuild2;
            Configuration config = GetActiveConfiguration(proj);

            string platform = null;
            try
            {
                // A configuration without a readable platform goes straight to the name-only form.
                platform = config.PlatformName;
            }
            catch (Exception)
            {
                // Doesn't matter. There are commands with and without a platform part, so just ignore this...
            }

            try
            {
                string configName = config.ConfigurationName;
                while (true)
                {
                    try
                    {
                        string fullConfigName = configName;
                        if (!string.IsNullOrEmpty(platform))
                        {
                            fullConfigName += "|" + platform;
                        }

                        this.pendingBuildCompletionSource = new TaskCompletionSource<BuildProjectResult>();
                        this.building = true;
                        this.buildFailed = false;
                        // Remembered so BuildEvents_OnBuildProjConfigDone can match this project's
                        // result.
                        this.pendingProfileProject = proj;

                        // Execute as OneWay since Task.Wait while building causes deadlocks when using VS remote debugging.
                        if (!deploy)
                        {
                            solutionBuild.BuildProject(fullConfigName, proj.UniqueName, false);
                            return this.pendingBuildCompletionSource.Task;
                        }
                        else
                        {
                            solutionBuild.DeployProject(fullConfigName, proj.UniqueName, false);
                            return this.pendingBuildCompletionSource.Task;
                        }
                    }
                    catch (Exception ex)
                    {
                        // The pending state is reset before deciding whether to retry, so the next
                        // attempt starts from a clean slate and no stale source remains.
                        this.pendingBuildCompletionSource = null;
                        this.pendingProfileProject = null;
                        this.building = false;
                        this.buildFailed = true;
                        if (!string.IsNullOrEmpty(platform))
                        {
                            DbgLogger.Warn("Failed to BuildProject with platform", ex);
                        }
                        else
                        {
                            DbgLogger.Warn("Failed to BuildProject without platform", ex);
                            throw;
                        }
                    }

                    // After a failed attempt with a platform, the loop runs once more without it.
                    // A second failure is rethrown into the outer catch, which turns it into
                    // Failed.
                    if (!string.IsNullOrEmpty(platform))
                    {
                        platform = null;
                    }
                    else
                    {
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }
            return Task.FromResult(BuildProjectResult.Failed);
        }

        internal static Configuration GetActiveConfiguration(Project project)
        {
            ConfigurationManager configManager;
            try
            {
                // Each DTE access is wrapped in a ProfilerException with a message for the user,
                // so a failed start reports which step broke. Fatal exceptions pass through
                // unchanged.
                configManager = project.ConfigurationManager;
            }
            catch (Exception ex)
            {
                if (ExceptionManager.IsFatalException(ex))
                    throw;

                throw new ProfilerException("Failed to start profiling. Configuration manager cannot be retrieved.", ex);
            }

            Configuration activeConfiguration;
            try
            {
                activeConfiguration = configManager.ActiveConfiguration;
            }
            catch (Exception ex)
            {
                if (ExceptionManager.IsFatalException(ex))
                    throw;

                throw new ProfilerException("Failed to start profiling. Active project configuration cannot be retrieved.", ex);
            }

            return activeConfiguration;
        }

        private void dteBuildEvents_OnBuildDone(vsBuildScope Scope, vsBuildAction Action)
        {
            // Captured before EndBuild clears the field, so the task can still be completed
            // afterwards.
            var cs = this.pendingBuildCompletionSource;
            // Only build, rebuild-all and deploy actions finish a pending request. Other actions,
            // such as clean, and builds that finish while nothing is pending change nothing.
            if (Action == vsBuildAction.vsBuildActionBuild ||
                Action == vsBuildAction.vsBuildActionRebuildAll ||
                Action == vsBuildAction.vsBuildActionDeploy)
            {
                if (this.pendingProfileSolution || this.pendingProfileProject != null)
                {
                    this.EndBuild();

                    if (cs != null)
                    {
                        // A solution build reports Failed if any project failed along the way. A
                        // project build that reaches this point succeeded, since a failure would
                        // have ended it earlier.
                        cs.TrySetResult(this.buildFailed ? BuildProjectResult.Failed : BuildProjectResult.Success);
                    }
                }
            }
        }

        private void BuildEvents_OnBuildProjConfigDone(string Project, string ProjectConfig, string Platform, string SolutionConfig, bool Success)
        {
            try
            {
                var cs = this.pendingBuildCompletionSource;

                // A failed build of the pending project ends the wait at once with Failed, without
                // waiting for OnBuildDone. Successful configurations of that project change
                // nothing.
                if (this.pendingProfileProject != null && this.pendingProfileProject.UniqueName == Project)
                {
                    if (!Success)
                    {
                        this.buildFailed = true;
                        this.EndBuild();

                        if (cs != null)
                        {
                            cs.TrySetResult(BuildProjectResult.Failed);
                        }
                    }
                }
                else if (this.pendingProfileSolution && !Success)
                {
                    buildFailed = true;
                }
            }
            catch (Exception ex)
            {
                // Any unexpected error clears the pending state and is reported. The pending task
                // itself is not completed here.
                this.EndBuild();
                ExceptionManager.UnexpectedException(ex);
            }
        }
        #endregion

        #region IOleCommandTarget Members

        int IOleCommandTarget.Exec(ref Guid guidCmdGroup, uint cmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            try
            {
                // Chances are low that we receive a message telling us to update a command
                // before the package tells us to connect. Anyway, guard for it.
                var commandService = this.GetConnectedServices()?.CommandService;
                // Forwards the command to the out-of-proc command service. With no connection, or
                // when the command is not handled, OLECMDERR_E_UNKNOWNGROUP lets the shell try
                // other command targets.
                if (commandService != null)
                {
                    bool handled = false;

                    // IsOneWayCommand returns true for the package's own command set and null for
                    // every other group. So the package's commands are sent one-way and count as
                    // handled, and every other group ends in OLECMDERR_E_UNKNOWNGROUP.
                    if (this.IsOneWayCommand(guidCmdGroup, (int)cmdID) == true)
                    {
                        commandService.ExecuteOneWayCommand(
                            OutOfProcWindowId.Empty,
                            guidCmdGroup,
                            (int)cmdID);
                        handled = true;
                    }
                    else if (this.IsOneWayCommand(guidCmdGroup, (int)cmdID) == false)
                    {
                        // A ref parameter cannot be captured by a lambda, so the GUID is copied
                        // first.
                        Guid guidCmdGroupCopy = guidCmdGroup;
                        handled = this.reentrantSyncContext.CallReentrantValue(
                            commandService,
                            s =>
                                s.ExecuteCommand(
                                OutOfProcWindowId.Empty,
                                guidCmdGroupCopy,
                                (int)cmdID)).GetValueOrDefault();
                    }

                    if (handled)
                        return VSConstants.S_OK;
                }

                return (int)Microsoft.VisualStudio.OLE.Interop.Constants.OLECMDERR_E_UNKNOWNGROUP;
            }
            catch (Exception ex)
            {
                ExceptionManager.UnexpectedException(ex);
                // Exceptions are reported and turned into E_FAIL instead of escaping through the
                // COM boundary.
                return VSConstants.E_FAIL;
            }
        }

        private Boolean? IsOneWayCommand(Guid cmdSetId, Int32 cmdId)
        {
            // Three-way answer: true means execute one-way, false means call synchronously, and
            // null means the command set is not the package's.
            if (cmdSetId == GuidList.guidMemProfilerVSPackageCmdSet)
            {
                // No implemented commands would need them to be sync, so just return true for now...
                return true;
            }
            else
            {
                return null;
            }
        }

        internal void HandleRemoteCallException(Exception exception)
        {
            // Every failure of a remote call goes through one handler, which reports it as
            // unexpected.
            this.RemoteCallExceptionHandler.HandleException(exception, UnexpectedExceptionAction.ReportUnexpected);
        }


        private Boolean? DefaultUpdateCommand(Guid cmdSetId, Int32 cmdId, out RemoteCommandData cmdData)
        {
            // Local source of command state for when the out-of-proc command service is
            // unavailable or its call failed. Known ids of the package's command set get visible
            // command data and an enabled state. Unknown ids and other command sets return null,
            // which QueryStatus reports as not supported.
            if (cmdSetId == GuidList.guidMemProfilerVSPackageCmdSet)
            {
                bool handledCmdId = false;
                bool enableCmdId = false;

                switch (cmdId)
                {
                    // Commands that we enable/disable at a later stage...
                    case 0x2006:
                    case 0x2007:
                    case 0x2067:
                    case 0x2068:
                    case 0x2081:
                        handledCmdId = true;
                        enableCmdId = false;
                        break;
                    // Always enabled commands
                    case 0x2002:
                    case 0x2003:
                    case 0x2004:
                    case 0x2076:
                    case 0x207A:
                    case 0x2080:
                    case 0x2084:
                    case 0x2091:
                    case 0x2099:
                        handledCmdId = true;
                        enableCmdId = true;
                        break;
                    // Only for the Professional or Enterprise edition
                    case 0x2064:
                    case 0x2065:
                    case 0x2066:
                    case 0x2069:
                    case 0x2074:
                        handledCmdId = true;
                        // These depend on the edition read at startup, so they stay disabled in
                        // the Standard edition.
                        enableCmdId = this.Edition >= ProfilerEdition.Professional;
                        break;
                    // Only for the Enterprise edition
                    case 0x2200:
                        handledCmdId = true;
                        enableCmdId = this.Edition >= ProfilerEdition.Enterprise;
                        break;
                    case 0x2000:
                        {
                            // Enabled only when the solution has at least one startup project that
                            // resolves to a project.
                            var startActions = this.GetStartupProjects();
                            handledCmdId = true;
                            enableCmdId = startActions != null && startActions.Length > 0;
                        }
                        break;
                    case 0x2086:
                        {
                            // Below Professional the startup projects are not read at all, which
                            // leaves the command disabled.
                            var startActions = this.Edition >= ProfilerEdition.Professional ? this.GetStartupProjects() : null;
                            handledCmdId = true;
                            enableCmdId = startActions != null && startActions.Length > 0;
                        }
                        break;
                    case 0x2100:
                    case 0x2101:
                        {
                            var selectedProj = this.GetSelectedProject(false); // We want the actual project (not a child item) selected as the base for the cmd 
                            handledCmdId = true;
                            enableCmdId = selectedProj != null;
                        }
                        break;
                    case 0x2087:
                    case 0x2088:
                        handledCmdId = true;
                        // Needs both a high enough edition and a selected project. A selected item
                        // does not count, because GetSelectedProject is called with allowItem
                        // false.
                        enableCmdId = this.Edition >= ProfilerEdition.Professional && this.GetSelectedProject(false) != null;
                        break;
                    case 0x2071:
                        handledCmdId = true;
                        enableCmdId = false;
                        break;
                }

                if (handledCmdId)
                {
                    // The returned value mirrors IsEnabled, and every handled command is visible.
                    cmdData = new RemoteCommandData() { IsEnabled = enableCmdId, IsVisible = true };
                    return enableCmdId;
                }
                else
                {
                    cmdData = null;
                    return null;
                }
            }

            cmdData = null;
            return null;
        }

        int IOleCommandTarget.QueryStatus(ref Guid guidCmdGroup, uint cmds, OLECMD[] prgCmds, IntPtr pCmdText)
        {
            try
            {
                // This method provides the CommandStatus for a given command(s) - in other
                // words, when a Command Selection event occur (e.g. one of the commands
                // passed in a call to Exec() is selected), this method is called to determine
                // the CommandStatus.
                if (prgCmds == null || cmds != 1)
                {
                    return VSConstants.E_INVALIDARG;
                }

                uint cmdId = prgCmds[0].cmdID;
                var commandService = OutOfProcConnector.ConnectedServices?.CommandService;

                RemoteCommandData cmdData = null;
                bool? isEnabled = null;
                // The out-of-proc service decides the state when connected. A failed remote call
                // is reported, and the local DefaultUpdateCommand then decides instead.
                bool useDefaultUpdate = commandService == null;
                if (!useDefaultUpdate)
                {
                    Guid guidCmdGroupCopy = guidCmdGroup;
                    try
                    {
                        UpdateCommandResult updateResult = this.reentrantSyncContext.CallReentrantValue(
                            commandService,
                            s => s.UpdateCommand(
                                OutOfProcWindowId.Empty,
                                guidCmdGroupCopy,
                                (int)cmdId,
                                out cmdData)).GetValueOrDefault();

                        // A NotHandled result leaves isEnabled null, which reports the command as not
                        // supported.
                        if (updateResult != UpdateCommandResult.NotHandled)
                        {
                            // The command is enabled only when the answer is CanExecute. Any other
                            // handled answer leaves it supported but disabled.
                            isEnabled = updateResult == UpdateCommandResult.CanExecute;
                        }
                    }
                    catch (Exception ex)
                    {
                        this.HandleRemoteCallException(ex);
                        useDefaultUpdate = true;
                    }
                }

                if (useDefaultUpdate)
                {
                    isEnabled = this.DefaultUpdateCommand(guidCmdGroup, (int)cmdId, out cmdData);
                }

                // A null state, from a NotHandled answer or an unknown command, reports not
                // supported. A known state gets SUPPORTED plus the flags from UpdateCommandFlags.
                if (isEnabled != null)
                {
                    OLECMDF updateFlags = this.UpdateCommandFlags(isEnabled.Value, cmdData);
                    prgCmds[0].cmdf = (uint)updateFlags;
                    return VSConstants.S_OK;
                }
                else
                {
                    return (int)Microsoft.VisualStudio.OLE.Interop.Constants.OLECMDERR_E_NOTSUPPORTED;
                }
            }
            catch (Exception ex)
            {
                if (ExceptionManager.IsFatalException(ex))
                    throw;

                DbgLogger.Warn("Exception caught in QueryStatus", ex);
                // Clearing the flags reports the command without SUPPORTED or ENABLED, while the
                // call still returns S_OK to the shell.
                prgCmds[0].cmdf = 0;
                return VSConstants.S_OK;
            }
        }

        private OLECMDF UpdateCommandFlags(bool canExecute, RemoteCommandData cmdData)
        {
            // The command is supported.
            var updateFlags = OLECMDF.OLECMDF_SUPPORTED;

            if (canExecute)
            {
                updateFlags |= OLECMDF.OLECMDF_ENABLED;
            }

            if (cmdData != null && !cmdData.IsVisible)
            {
                updateFlags |= OLECMDF.OLECMDF_INVISIBLE;
            }

            if (cmdData != null && cmdData.IsChecked == true)
            {
                updateFlags |= OLECMDF.OLECMDF_LATCHED;
            }

            return updateFlags;
        }
        #endregion

        private void OutOfProcConnector_Connected(object sender, EventArgs e)
        {
            // On every connection the out-of-proc side gets the current theme. A failed theme call
            // is ignored so the user options still get queued below.
            string theme = this.currentTheme;
            if (!string.IsNullOrEmpty(theme))
            {
                try
                {
                    this.OutOfProcConnector?.ConnectedServices?.WindowService?.SetHostThemeName(theme);
                }
                catch (Exception)
                {
                }
            }

            // UpdateUserOptions is posted to the reentrant context so the stored options reach the
            // new connection's project service.
            this.reentrantSyncContext.BeginInvokeAlways(new Action(this.UpdateUserOptions));
        }

        private void UpdateUserOptions()
        {
            // Does nothing when there is no data or no project service. That lets both
            // ReadUserOptions and the connection handler call it without checking first.
            if (this.activeUserOptionsData != null && this.activeUserOptionsData.Length > 0)
            {
                var projService = this.ConnectedServices?.ProjectService;

                if (projService != null)
                {
                    reentrantSyncContext.CallReentrant(projService, s => s.SetUserOptionsData(this.activeUserOptionsData));
                }
            }
        }

        private static void InitLogging(bool includeConsole, bool includePerformance, string logPath)
        {
            // Builds a new NLog configuration and installs it as NLog's global one, replacing any
            // earlier configuration. The file target is always present. The console and
            // performance targets exist only when requested.
            LoggerManager.Init();
            NLog.Config.LoggingConfiguration config = new NLog.Config.LoggingConfiguration();

            NLog.Targets.FileTarget fileTarget = new NLog.Targets.FileTarget();
            config.AddTarget("appDataFile", fileTarget);

            NLog.Targets.ColoredConsoleTarget consoleTarget = null;
            if (includeConsole)
            {
                consoleTarget = new NLog.Targets.ColoredConsoleTarget();
                config.AddTarget("stdColoredConsole", consoleTarget);
            }

            NLog.Targets.TargetWithLayout dbgStringTarget = null;
            if (includePerformance)
            {
                dbgStringTarget = new NLog.Targets.ConsoleTarget();
                config.AddTarget("dbgStringTarget", dbgStringTarget);
            }
            else
            {
                // Without the performance option a NullTarget is created but never added or
                // routed, so nothing is written through it.
                dbgStringTarget = new NLog.Targets.NullTarget();
            }

            if (logPath == null || logPath.Length == 0)
            {
                // NLog resolves the specialfolder layout renderer when it opens the file, which
                // places the log under the user's local application data folder.
                fileTarget.FileName = @"${specialfolder:folder=LocalApplicationData}\GaltaVan\NetMemProfiler5\Logs\NmpVsLog.txt";
            }
            else
            {
                fileTarget.FileName = Path.Combine(logPath, "NmpVsLog.txt");
            }

            // Each session starts a new log file that stays open while logging.
            fileTarget.DeleteOldFileOnStartup = true;
            fileTarget.KeepFileOpen = true;
            fileTarget.Layout = @"${longdate}|${threadid}|${level:uppercase=true}|${logger}|${message}${fullexception}";

            if (includeConsole)
            {
                consoleTarget.Layout = @"${message}";
            }

            if (includePerformance)
            {
                dbgStringTarget.Layout = @"${logger}|${message}";
            }

            if (includeConsole)
            {
                var stdLoggingRule = new NLog.Config.LoggingRule("$Standard", NLog.LogLevel.Info, consoleTarget);
                config.LoggingRules.Add(stdLoggingRule);
            }

            if (includePerformance)
            {
                // Routes loggers whose names start with $Performance to the debug-string target at
                // Info and above.
                var perfLoggingRule = new NLog.Config.LoggingRule("$Performance*", NLog.LogLevel.Info, dbgStringTarget);
                config.LoggingRules.Add(perfLoggingRule);
            }

            // The "-GaltaVan*" pattern covers loggers whose names start with '-', like DbgLogger,
            // which "GaltaVan*" does not match. Both rules write to the same file at Info and
            // above.
            var exInternalLoggingRule = new NLog.Config.LoggingRule("-GaltaVan*", NLog.LogLevel.Info, fileTarget);
            config.LoggingRules.Add(exInternalLoggingRule);

            var loggingRule = new NLog.Config.LoggingRule("GaltaVan*", NLog.LogLevel.Info, fileTarget);
            config.LoggingRules.Add(loggingRule);

            NLog.LogManager.Configuration = config;
        }
        #region IVSSolutionEvents Members

        int IVsSolutionEvents.OnAfterOpenProject(IVsHierarchy pHierarchy, int fAdded)
        {
            // Solution events that need no action return S_OK so the shell carries on.
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnQueryCloseProject(IVsHierarchy pHierarchy, int fRemoving, ref int pfCancel)
        {
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnBeforeCloseProject(IVsHierarchy pHierarchy, int fRemoved)
        {
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnAfterLoadProject(IVsHierarchy pStubHierarchy, IVsHierarchy pRealHierarchy)
        {
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnQueryUnloadProject(IVsHierarchy pRealHierarchy, ref int pfCancel)
        {
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnBeforeUnloadProject(IVsHierarchy pRealHierarchy, IVsHierarchy pStubHierarchy)
        {
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnAfterOpenSolution(Object pUnkReserved, int fNewSolution)
        {
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnQueryCloseSolution(Object pUnkReserved, ref int pfCancel)
        {
            // Asks the out-of-proc window service to prepare for closing. A true answer gives
            // pfCancel 0 and false gives 1. With no connection the nullable result defaults to
            // true.
            IOutOfProcWindowService windowService = this.ConnectedServices?.WindowService;
            bool cancelQuery =
                this.reentrantSyncContext.CallReentrantValue(
                    windowService,
                    s => s.PrepareClose(OutOfProcWindowId.Empty)) ?? true;

            pfCancel = cancelQuery ? 0 : 1;
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnBeforeCloseSolution(Object pUnkReserved)
        {
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnAfterCloseSolution(Object pUnkReserved)
        {
            // The stored options are dropped before the project service hears about the close, so
            // a later connection does not get options from the closed solution.
            this.activeUserOptionsData = null;

            this.reentrantSyncContext.CallReentrant(this.ConnectedServices?.ProjectService, s => s.SolutionClosed());
            return VSConstants.S_OK;
        }
        #endregion

        #region Debugger events

        private async Task UpdateLocalsAsync(DkmStackFrame stackFrame, CancellationToken cancellationToken)
        {
            // Only frames in a CLR runtime are handled, and frames from other runtimes do nothing.
            if (stackFrame is DkmStackWalkFrame stackWalkFrame &&
                stackWalkFrame.RuntimeInstance is DkmClrRuntimeInstance runtimeInstance)
            {
                // The session is closed in the finally block on every path. After that, a
                // cancellation surfaces as OperationCanceledException.
                var session = DkmInspectionSession.Create(stackFrame.Process, null);
                try
                {
                    // RunContinuationsAsynchronously keeps the awaiting continuation from running
                    // inline on the debugger thread that completes the work list.
                    var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    // The evaluation context uses a timeout of 10000 ms and radix 10, and it turns
                    // off side effects, ToString calls, formatting and expansion, so reading the
                    // locals does not run code in the debuggee.
                    var inspectContext =
                        DkmInspectionContext.Create(
                            session,
                            runtimeInstance,
                            stackFrame.Thread,
                            10000,
                            DkmEvaluationFlags.NoSideEffects | DkmEvaluationFlags.NoToString | DkmEvaluationFlags.NoFormatting | DkmEvaluationFlags.NoExpansion,
                            DkmFuncEvalFlags.None,
                            10,
                            DkmLanguage.Create(
                                "C#",
                                new DkmCompilerId(
                                    new Guid("{994b45c4-e6e9-11d2-903f-00c04fa302a1}"),
                                    new Guid("{3f5162f8-07c6-11d3-9053-00c04fa302a1}"))),
                            null);
                    var ilOffsetLocator = stackFrame.InstructionAddress as DkmClrInstructionAddress;

                    var localsQuery = inspectContext.GetClrLocalVariableQuery(
                        ilOffsetLocator,
                        false);
                    var ilContext = DkmILContext.Create(stackWalkFrame, null);

                    int locCount = localsQuery.LocalInfo.Count;

                    var workList = DkmWorkList.Create(
                        ilRes =>
                        {
                            tcs.TrySetResult(true);
                        });
                    // Requests the values of all locals, from index 0 through locCount. The task
                    // completes when the work list finishes.
                    localsQuery.GetLocalValues(
                        workList,
                        inspectContext,
                        ilContext,
                        0,
                        locCount,
                        res =>
                        {
                            foreach (DkmEvaluationResult locEvalRes in res.Items)
                            {
                            }
                        });

                    // Cancellation completes the task as cancelled and cancels the outstanding
                    // work list. Disposing the registration afterwards stops a late cancellation
                    // from touching the finished work list.
                    using (CancellationTokenRegistration ctr = cancellationToken.Register(
                        () =>
                        {
                            tcs.TrySetCanceled(cancellationToken);
                            workList.Cancel();
                        }))
                    {
                        workList.BeginExecution();

                        await tcs.Task.ContextFree();
                    }
                }
                finally
                {
                    session.Close();
                }

                cancellationToken.ThrowIfCancellationRequested();
            }
        }

        private void DebuggerEvents_OnEnterRunMode(dbgEventReason Reason)
        {
            // The continue notice is sent only after a break seen by
            // DebuggerEvents_OnEnterBreakMode. Failures go to HandleRemoteCallException.
            if (inBreakMode)
            {
                // The flag is cleared before the remote call, so it is reset even when the call
                // fails.
                inBreakMode = false;
                try
                {
                    this.ConnectedServices?.SessionService?.OnDebugContinue();
                }
                catch (Exception ex)
                {
                    HandleRemoteCallException(ex);
                }
            }
        }

        /// <summary>
        /// This event is raised if the Debugger enters break mode.
        /// </summary>
        /// <param name="Reason">
        ///  A value of dbgEventReason indicating the cause of the break event.
        /// </param>
        /// <param name="ExecutionAction"> 
        /// A value of dbgExecutionAction indicating the type of break mode entered.
        /// </param>
        private void DebuggerEvents_OnEnterBreakMode(dbgEventReason Reason, ref dbgExecutionAction ExecutionAction)
        {
            // Remembered so the next run-mode event forwards exactly one continue notice.
            inBreakMode = true;
        }

        internal unsafe StartedProcessInfo AttachDebugger(
            ProcessInfo procInfo,
            ProcessType processType)
        {
            // Attaches the Visual Studio debugger to a process that is already running, using the
            // engine chosen by GetDbgEngineGuid. On success the result reports DbgAttached. Any
            // failure throws a ProfilerException after the unmanaged copy has been freed.
            IVsDebugger2 debugger = (IVsDebugger2)this.GetService(typeof(SVsShellDebugger));

            DbgLaunchAction launchAction = DbgLaunchAction.DbgRunRequested;
            Guid dbgEngineGuid = this.GetDbgEngineGuid(processType, ref launchAction);

            var aDbgEngines = new Guid[] { dbgEngineGuid };



            // fixed pins the engine GUID array so pDebugEngines stays valid while
            // LaunchDebugTargets2 reads it.
            fixed (Guid* dbgEnginesPtr = &aDbgEngines[0])
            {
                VsDebugTargetInfo2 info = new VsDebugTargetInfo2();

                info.bstrArg = null;
                info.bstrCurDir = null;
                info.bstrEnv = null;
                uint procId = (uint)procInfo.Id;
                // For an attach, the executable name is a NUL followed by the process id in
                // hexadecimal. For example, process 4660 gives \0 followed by 1234.
                info.bstrExe = "\0" + procId.ToString("x", CultureInfo.InvariantCulture);
                info.bstrOptions = null;
                info.bstrPortName = null;
                info.bstrRemoteMachine = null;
                info.cbSize = (uint)Marshal.SizeOf(info);
                info.dlo = (uint)DEBUG_LAUNCH_OPERATION.DLO_AlreadyRunning;
                info.dwDebugEngineCount = (uint)aDbgEngines.Length;
                info.dwProcessId = procId;
                info.dwReserved = 0;
                info.fSendToOutputWindow = true;
                info.guidLaunchDebugEngine = dbgEngineGuid;
                info.guidPortSupplier = Guid.Empty;
                info.guidProcessLanguage = DebugEngineIds.CSharp;
                info.hStdError = IntPtr.Zero;
                info.hStdInput = IntPtr.Zero;
                info.LaunchFlags = 0;
                info.pDebugEngines = (IntPtr)dbgEnginesPtr;
                info.pUnknown = null;

                // StructureToPtr marshals the string fields into the unmanaged copy.
                // DestroyStructure frees them again before FreeHGlobal releases the block.
                IntPtr infoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(info));
                Marshal.StructureToPtr(info, infoPtr, false);

                int ret = VSConstants.E_FAIL;
                try
                {
                    ret = debugger.LaunchDebugTargets2(1, infoPtr);
                    if (ret == VSConstants.S_OK)
                    {
                        var procs = this.dte.Debugger.DebuggedProcesses;
                        if (procs.Count == 1)
                        {
                            foreach (EnvDTE.Process process in procs)
                            {
                                int debuggedProcId = process.ProcessID;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    DbgLogger.Error("Failed to launch debug target", ex);
                }

                if (ret != VSConstants.S_OK)
                {
                    // Get a message why this wasn't successful
                    IVsUIShell uiShell = (IVsUIShell)this.GetService(typeof(IVsUIShell));
                    uiShell.GetErrorInfo(out var errTxt);
                }

                Marshal.DestroyStructure(infoPtr, typeof(VsDebugTargetInfo2));
                Marshal.FreeHGlobal(infoPtr);

                if (ret != VSConstants.S_OK)
                {
                    throw new ProfilerException("Failed to launch debug target.");
                }

                return new StartedProcessInfo()
                {
                    LaunchAction = DbgLaunchAction.DbgAttached,
                    ProcessInfo = procInfo.GetSerializationData(),
                    TemporaryFiles = null,
                };
            }
        }

        internal int GetCurrentDbgProcessId()
        {
            // Returns the id of the current debugged process only while in break mode and only
            // when it is exposed as a Process2. In every other case it returns 0.
            EnvDTE.Debugger debugger = this.dte.Debugger;
            if (debugger.CurrentMode == dbgDebugMode.dbgBreakMode)
            {
                Process2 debuggedProc = debugger.CurrentProcess as Process2;
                if (debuggedProc != null)
                {
                    return debuggedProc.ProcessID;
                }
            }

            return 0;
        }

        internal unsafe StartedProcessInfo LaunchDebugger(
            ProcessStartInfo startInfo,
            ProcessType processType,
            string options,
            bool anyCpuAs32Bit)
        {
            // Starts a new process under the debugger and identifies it by comparing the debugged
            // process ids before and after the launch. Exactly one new id is required, and any
            // failure ends in a ProfilerException once the unmanaged structure is freed.
            IVsDebugger2 debugger = (IVsDebugger2)this.GetService(typeof(SVsShellDebugger));

            DbgLaunchAction launchAction = GetLaunchAction(startInfo.FileName, true, anyCpuAs32Bit).Action;
            Guid dbgEngineGuid = this.GetDbgEngineGuid(processType, ref launchAction);

            string programPath = startInfo.FileName;
            string arguments = startInfo.Arguments ?? "";
            string[] temporaryFiles = null;

            string workingDirectory = startInfo.WorkingDirectory;

            // Without a working directory, the program's own folder is used.
            if (string.IsNullOrEmpty(workingDirectory))
            {
                workingDirectory = Path.GetDirectoryName(programPath);
            }

            var aDbgEngines = new Guid[] { dbgEngineGuid };



            fixed (Guid* dbgEnginesPtr = &aDbgEngines[0])
            {
                VsDebugTargetInfo2 info = new VsDebugTargetInfo2();

                info.bstrArg = arguments;
                info.bstrCurDir = workingDirectory;
                // The environment is passed as a NUL-separated block built by
                // CreateEnvironmentData.
                info.bstrEnv = CreateEnvironmentData(startInfo.EnvironmentVariables);
                info.bstrExe = programPath;
                info.bstrOptions = options;
                info.bstrPortName = null;
                info.bstrRemoteMachine = null;
                info.cbSize = (uint)Marshal.SizeOf(info);
                info.dlo = (uint)DEBUG_LAUNCH_OPERATION.DLO_CreateProcess;
                info.dwDebugEngineCount = (uint)aDbgEngines.Length;
                info.dwProcessId = 0;
                info.dwReserved = 0;
                info.fSendToOutputWindow = true;
                info.guidLaunchDebugEngine = dbgEngineGuid;
                info.guidPortSupplier = Guid.Empty;
                info.guidProcessLanguage = DebugEngineIds.CSharp;
                info.hStdError = IntPtr.Zero;
                info.hStdInput = IntPtr.Zero;
                info.LaunchFlags = 0;
                info.pDebugEngines = (IntPtr)dbgEnginesPtr;
                info.pUnknown = null;

                IntPtr infoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(info));
                Marshal.StructureToPtr(info, infoPtr, false);
                ProcessInfo procInfo = null;
                int ret = VSConstants.E_FAIL;
                try
                {
                    // Snapshot of the processes already being debugged. A process missing from it
                    // after the launch is the one just started.
                    var origProcIds = new Dictionary<int, bool>();
                    foreach (EnvDTE.Process debuggedProc in this.dte.Debugger.DebuggedProcesses)
                    {
                        origProcIds[debuggedProc.ProcessID] = true;
                    }

                    ret = debugger.LaunchDebugTargets2(1, infoPtr);
                    if (ret == VSConstants.S_OK)
                    {
                        var procs = this.dte.Debugger.DebuggedProcesses;
                        int? newProcId = null;
                        foreach (EnvDTE.Process debuggedProc in procs)
                        {
                            if (!origProcIds.ContainsKey(debuggedProc.ProcessID))
                            {
                                if (newProcId == null)
                                {
                                    newProcId = debuggedProc.ProcessID;
                                }
                                else
                                {
                                    // This exception is caught and logged below. procInfo stays
                                    // null, so the method ends in the general launch failure.
                                    throw new ProfilerException("Multiple started processes found.");
                                }
                            }
                        }

                        if (newProcId == null)
                        {
                            throw new ProfilerException("Failed to identify started process.");
                        }

                        procInfo = ProcessInfo.FromProcessId(newProcId.Value);
                    }
                }
                catch (Exception ex)
                {
                    DbgLogger.Error("Failed to launch debug target", ex);
                }

                if (ret != VSConstants.S_OK)
                {
                    // Get a message why this wasn't successful
                    IVsUIShell uiShell = (IVsUIShell)this.GetService(typeof(IVsUIShell));
                    uiShell.GetErrorInfo(out var errTxt);
                }

                Marshal.DestroyStructure(infoPtr, typeof(VsDebugTargetInfo2));
                Marshal.FreeHGlobal(infoPtr);

                // Success here means a new process was found, not only that the launch call
                // returned S_OK.
                if (procInfo == null)
                {
                    throw new ProfilerException("Failed to launch debug target.");
                }

                return new StartedProcessInfo()
                {
                    LaunchAction = launchAction,
                    ProcessInfo = procInfo.GetSerializationData(),
                    TemporaryFiles = temporaryFiles,
                };
            }
        }

        internal unsafe StartedProcessInfo LaunchAppPackage(WinStoreApp app, IDictionary<string, string> environment, bool anyCpuAs32Bit)
        {
            try
            {
                // Launches an installed app package under the .NET Core engine through
                // IVsDebugger4, identifying it by user model id and package id. Every exception,
                // including the multiple-process case, is logged and rethrown as a single
                // ProfilerException.
                IVsDebugger4 debugger = (IVsDebugger4)this.GetService(typeof(SVsShellDebugger));
                DbgLaunchAction launchAction =
                    GetLaunchAction(
                        app.ExecutablePath,
                        false,
                        anyCpuAs32Bit).Action;
                Guid dbgEngineGuid = this.GetDbgEngineGuid(ProcessType.NetCore, ref launchAction);

                var aDbgEngines = new Guid[] { dbgEngineGuid };

                fixed (Guid* dbgEnginesPtr = &aDbgEngines[0])
                {
                    VsDebugTargetInfo4 info = new VsDebugTargetInfo4();
                    info.dlo = (uint)_DEBUG_LAUNCH_OPERATION4.DLO_AppPackageDebug;
                    info.bstrExe = app.ExecutablePath;
                    info.bstrArg = "";
                    info.bstrCurDir = Path.GetDirectoryName(app.ExecutablePath);
                    info.AppPackageLaunchInfo = new VsAppPackageLaunchInfo
                    {
                        AppPlatform = VsAppPackagePlatform.APPPLAT_WindowsAppx,
                        AppUserModelID = app.UserModelId,
                        PackageMoniker = app.Package.Id
                    };
                    info.bstrEnv = CreateEnvironmentData(environment);
                    info.bstrOptions = null;
                    info.bstrPortName = null;
                    info.bstrRemoteMachine = null;
                    info.dwDebugEngineCount = (uint)aDbgEngines.Length;
                    info.dwProcessId = 0;
                    info.fSendToOutputWindow = false;
                    info.guidLaunchDebugEngine = dbgEngineGuid;
                    info.guidPortSupplier = Guid.Empty;
                    info.guidProcessLanguage = DebugEngineIds.CSharp;
                    // DBGLAUNCH_MergeEnv merges bstrEnv into the inherited environment instead of
                    // replacing it.
                    info.LaunchFlags = (uint)__VSDBGLAUNCHFLAGS2.DBGLAUNCH_MergeEnv;
                    info.pDebugEngines = (IntPtr)dbgEnginesPtr;
                    info.pUnknown = null;

                    var infoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(info));
                    Marshal.StructureToPtr(info, infoPtr, false);
                    ProcessInfo procInfo = null;
                    int ret = VSConstants.E_FAIL;

                    try
                    {
                        var origProcIds = new Dictionary<int, bool>();
                        foreach (EnvDTE.Process debuggedProc in this.dte.Debugger.DebuggedProcesses)
                        {
                            origProcIds[debuggedProc.ProcessID] = true;
                        }

                        var outTarget = new VsDebugTargetProcessInfo[1];
                        var inTarget = new[] { info };
                        // LaunchDebugTargets4 has no HRESULT return here, so success is set
                        // directly and failures arrive as exceptions.
                        debugger.LaunchDebugTargets4(1, inTarget, outTarget);
                        ret = VSConstants.S_OK;


                        var procs = this.dte.Debugger.DebuggedProcesses;
                        int? newProcId = null;
                        foreach (EnvDTE.Process debuggedProc in procs)
                        {
                            if (!origProcIds.ContainsKey(debuggedProc.ProcessID))
                            {
                                if (newProcId == null)
                                {
                                    newProcId = debuggedProc.ProcessID;
                                }
                                else
                                {
                                    throw new ProfilerException("Multiple started processes found.");
                                }
                            }
                        }

                        // When no new process appears, the result carries a null ProcessInfo
                        // instead of failing.
                        if (newProcId != null)
                        {
                            procInfo = ProcessInfo.FromProcessId(newProcId.Value);
                            ret = VSConstants.S_OK;
                        }
                        if (ret != VSConstants.S_OK)
                        {
                            // Get a message why this wasn't successful
                            IVsUIShell uiShell = (IVsUIShell)this.GetService(typeof(IVsUIShell));
                            uiShell.GetErrorInfo(out var errTxt);
                        }

                        return new StartedProcessInfo()
                        {
                            LaunchAction = launchAction,
                            ProcessInfo = procInfo?.GetSerializationData(),
                            TemporaryFiles = ArrayUtilities<string>.Empty,
                        };
                    }
                    finally
                    {
                        // Freed on every path, also when the launch throws.
                        Marshal.DestroyStructure(infoPtr, typeof(VsDebugTargetInfo4));
                        Marshal.FreeHGlobal(infoPtr);
                    }
                }
            }
            catch (Exception ex)
            {
                DbgLogger.Error("Failed to launch debug target", ex);
                throw new ProfilerException("Failed to launch Windows Store application for debugging.");
            }
        }

        /// <summary>
        /// Create environment data from a string dictionary.
        /// </summary>
        /// <param name="sd">
        /// The dictionary containing the environment data.
        /// </param>
        /// <returns>The environment data.</returns>
        private static string CreateEnvironmentData(System.Collections.Specialized.StringDictionary sd)
        {
            // Copies a StringDictionary into a generic dictionary before encoding it.
            // StringDictionary keeps its keys in lower case, so the names in the block are
            // lower-cased.
            var envDic = new Dictionary<string, string>();
            foreach (string key in sd.Keys)
            {
                envDic.Add(key, sd[key]?.ToString());
            }

            return CreateEnvironmentData(envDic);
        }

        private static string CreateEnvironmentData(IDictionary<string, string> environment)
        {
            // Builds a Windows environment block: name=value entries sorted case-insensitively,
            // each ending in a NUL, plus one extra NUL at the end. For example, PATH=C:\bin and
            // A=1 give A=1\0PATH=C:\bin\0\0.
            string[] keys = ArrayUtilities.ToArray(environment.Keys);
            string[] values = ArrayUtilities.ToArray(environment.Values);

            // Array.Sort with two arrays reorders the values together with their keys.
            Array.Sort(keys, values, new KeyComparer());
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < keys.Length; i++)
            {
                sb.Append(keys[i]);
                sb.Append('=');
                sb.Append(values[i]);
                sb.Append('\0');
            }

            sb.Append('\0');
            return sb.ToString();
        }

        private class KeyComparer : IComparer<string>
        {
            public int Compare(string x, string y)
            {
                // Non-null names are compared ordinally, ignoring case. If either name is null,
                // the default comparer sorts null before any string.
                if (x != null && y != null)
                {
                    return string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
                }

                return Comparer.Default.Compare(x, y);
            }
        }

        private string CreateHostExe(string exePath, AssemblyDetails asmDetails, out string[] temporaryFiles)
        {
            try
            {
                // Makes a host copy of a program next to it by running a host creator tool from
                // the package's own folder, passing a console flag for console programs. The new
                // file and copies of any config and manifest files are returned in temporaryFiles.
                var temporaryFileList = new List<string>();

                string workDir = Path.GetDirectoryName(exePath);
                string exeName = Path.GetFileNameWithoutExtension(exePath);

                // CodeBase is a URI, so LocalPath turns it into the folder holding this package's
                // assembly, where the host creator programs are looked up.
                Uri uri = new Uri(Assembly.GetExecutingAssembly().CodeBase, UriKind.Absolute);

                string unpackedAssemblyLocalFolder = Path.GetDirectoryName(uri.LocalPath);
                string hostCreatorProg;
                // Programs built for framework 2.0 use the V2 host creator; all others use the
                // default one.
                if (asmDetails.FrameworkVersion == FrameworkVersion.Net2_0)
                {
                    hostCreatorProg = "NmpHostCreatorV2.exe";
                }
                else
                {
                    hostCreatorProg = "NmpHostCreator.exe";
                }

                string hostCreatorArgs = "\"" + exePath + "\"";
                if (asmDetails.SubSystem == PESubSystem.Console)
                {
                    hostCreatorArgs += " console";
                }

                // For App.exe the host is App.nmphost.exe in the same folder, and its config and
                // manifest copies get the matching .config and .manifest names.
                string exePathHostBox = Path.Combine(workDir, exeName + ".nmphost.exe");

                // Make sure the temporary executable path is added before the temporary files are created
                // to avoid orphaned temporary files on exceptions.
                TemporaryFileManager.AddTemporaryFile(exePathHostBox);

                temporaryFileList.Add(exePathHostBox);

                ProcessStartInfo procStartInfo =
                    new ProcessStartInfo(Path.Combine(unpackedAssemblyLocalFolder, hostCreatorProg), hostCreatorArgs);
                procStartInfo.CreateNoWindow = true;
                procStartInfo.UseShellExecute = false;
                DbgLogger.Info("Starting NmpHostCreator: \"" + procStartInfo.FileName + "\" " + hostCreatorArgs);
                using (System.Diagnostics.Process proc = System.Diagnostics.Process.Start(procStartInfo))
                {
                    // Waits without a timeout. The host file is used only when the tool exits with
                    // code 0.
                    proc.WaitForExit();
                    if (proc.ExitCode != 0)
                    {
                        DbgLogger.Error($"Failed to create NmpHost executable ({proc.ExitCode})");
                        throw new ProfilerException("Failed to create NmpHost executable.");
                    }
                }

                string exePathConfig = exePath + ".config";
                if (File.Exists(exePathConfig))
                {
                    string exePathHostBoxConfig = Path.Combine(workDir, exeName + ".nmphost.exe.config");
                    TemporaryFileManager.AddTemporaryFile(exePathHostBoxConfig);
                    File.Copy(exePathConfig, exePathHostBoxConfig);

                    temporaryFileList.Add(exePathHostBoxConfig);
                }

                string exePathManifest = exePath + ".manifest";
                if (File.Exists(exePathManifest))
                {
                    string exePathHostBoxManifest = Path.Combine(workDir, exeName + ".nmphost.exe.manifest");
                    TemporaryFileManager.AddTemporaryFile(exePathHostBoxManifest);
                    File.Copy(exePathManifest, exePathHostBoxManifest);

                    temporaryFileList.Add(exePathHostBoxManifest);
                }

                temporaryFiles = temporaryFileList.ToArray();
                return exePathHostBox;
            }
            catch (ProfilerException)
            {
                throw;
            }
            catch (Exception ex)
            {
                if (ExceptionManager.IsFatalException(ex))
                    throw;

                DbgLogger.Error("Error when creating NmpHostCreator process.", ex);
                throw new ProfilerException("Failed to create NmpHost executable.", ex);
            }
        }

        private Guid GetDbgEngineGuid(ProcessType processType, ref DbgLaunchAction launchAction)
        {
            // launchAction is reset to DbgRunRequested on every call, whatever the caller passed
            // in. Unknown process types throw ArgumentException.
            launchAction = DbgLaunchAction.DbgRunRequested;

            Guid dbgEngineGuid;
            switch (processType)
            {
                case ProcessType.Managed:
                    dbgEngineGuid = DebugEngineIds.ComPlusDbgEngine;
                    break;
                case ProcessType.Silverlight:
                    dbgEngineGuid = DebugEngineIds.SilverlightDbgEngine;
                    break;
                case ProcessType.NetCore:
                    dbgEngineGuid = DebugEngineIds.NetCoreDbgEngine;
                    break;
                default:
                    throw new ArgumentException("Invalid processType", nameof(processType));
            }

            return dbgEngineGuid;
        }

        private class DbgLaunchInfo
        {
            internal DbgLaunchAction Action;
        }

        /// <summary>
        /// Gets the best launch action for the specified program.
        /// </summary>
        /// <param name="filePath">The path for the program to launch.</param>
        /// <param name="allowHost">Specifies whether it is allowed to return a host process action.</param>
        /// <param name="anyCpuAs32Bit">Specifies whether AnyCPU programs are run as 32-bit.</param>
        /// <returns>The best launch action.</returns>
        private DbgLaunchInfo GetLaunchAction(string filePath, bool allowHost, bool anyCpuAs32Bit)
        {
            return new DbgLaunchInfo() { Action = DbgLaunchAction.DbgRunRequested };
        }

        #endregion

        #region ProcessDebugExchangeRetriever member

        private class ProcessDebugExchangeRetriever : IProfiledProcessDebugExchangeRetriever
        {
            private readonly MemProfilerVsPackage package;

            internal ProcessDebugExchangeRetriever(MemProfilerVsPackage package)
            {
                this.package = package;
            }

            /// <summary>
            /// Looks up a process's entry point under the package lock. A process that is not
            /// registered gives 0.
            /// </summary>
            public long GetDebuggerExchangeEntryPoint(int procId)
            {
                lock (this.package.syncRoot)
                {
                    this.package.debuggerExchangeEntryPoints.TryGetValue(procId, out var debEntryPoint);
                    return debEntryPoint;
                }
            }
        }

        internal void AddProfiledProcess(int procId, long fnDebuggerExchangeEntryPoint)
        {
            // Records or overwrites the entry point for the process. The debugger is notified only
            // while it is running or in break mode, and in design mode only the table changes.
            lock (this.syncRoot)
            {
                this.debuggerExchangeEntryPoints[procId] = fnDebuggerExchangeEntryPoint;
            }

            dbgDebugMode mode = this.DTE.Debugger.CurrentMode;
            if (mode == dbgDebugMode.dbgRunMode || mode == dbgDebugMode.dbgBreakMode)
            {
                SendAddProfiledProcess(procId, fnDebuggerExchangeEntryPoint);
            }
        }

        private static void SendAddProfiledProcess(int procId, long fnDebuggerExchangeEntryPoint)
        {
            try
            {
                // Finds the live debugged process with this id and sends it custom message 1
                // carrying the process id and entry point. A process the debugger does not know is
                // skipped, and errors are logged as warnings.
                DkmProcess debuggedProc = DkmProcess.GetProcesses().FirstOrDefault((p) => p.LivePart?.Id == procId);
                if (debuggedProc != null)
                {
                    DkmCustomMessage customMessage =
                        DkmCustomMessage.Create(
                            debuggedProc.Connection,
                            debuggedProc,
                            NmpDebugMessaging.NmpSourceId,
                            1,
                            procId,
                            fnDebuggerExchangeEntryPoint);
                    
                    // Our custom message needs to be sent down to to the native components.
                    customMessage.SendLower();
                }
            }
            catch (Exception ex)
            {
                DbgLogger.Warn("Failed to send AddProfiledProcess message to debugger.", ex);
            }
        }

        internal void RemoveProfiledProcess(int procId)
        {
            // Removes the entry and, while debugging, sends custom message 2 with no payload to
            // the matching process. Exceptions from these debugger calls are not caught here and
            // reach the caller.
            lock (this.syncRoot)
            {
                this.debuggerExchangeEntryPoints.Remove(procId);
            }

            dbgDebugMode mode = this.DTE.Debugger.CurrentMode;
            if (mode == dbgDebugMode.dbgRunMode || mode == dbgDebugMode.dbgBreakMode)
            {
                DkmProcess debuggedProc = DkmProcess.GetProcesses().FirstOrDefault((p) => p.LivePart?.Id == procId);
                if (debuggedProc != null)
                {
                    DkmCustomMessage customMessage =
                        DkmCustomMessage.Create(
                            debuggedProc.Connection,
                            debuggedProc,
                            NmpDebugMessaging.NmpSourceId,
                            2,
                            procId,
                            null);
                    // Our custom message needs to be sent down to to the native components.
                    customMessage.SendLower();
                }
            }
        }
        #endregion

        internal bool InitTestRunnerClient(bool throwOnError)
        {
            // Returns true once VsProfilerTestRunner.Init has returned. throwOnError does not
            // change the outcome.
            VsProfilerTestRunner.Init();
            return true;
        }
    }
}
