/*
 * Enumerates Visual Studio project start types, project kinds, Silverlight and general start
 * actions, web site types and web start actions; every member has an explicit number, so casts
 * from integer property values keep their meaning even if members are reordered.
 */
namespace GaltaVan.Profiler.VsIntegration
{
    internal enum ProjectStartType
    {
        Normal = 0,
        Debug = 1
    }

    internal enum VsProjectType
    {
        Local = 0,
        Web = 1
    }

    internal enum VsSilverlightStartAction
    {
        DynamicPage = 0,
        SpecificPage = 1,
        OutOfBrowser = 2,
        None = 3
    }

    internal enum VsStartAction
    {
        Project = 0,
        Program = 1,
        URL = 2,
        None = 3
    }

    /// <summary>
    /// LocalHost is 3, not 2, and no member has 2, so casting 2 yields an unnamed value.
    /// </summary>
    internal enum VsWebSiteType
    {
        File = 0,
        RemoteHost = 1,
        LocalHost = 3,
        IISExpress = 4
    }

    internal enum VsWebStartAction
    {
        CurrentPage = 0,
        StartPage = 1,
        Program = 2,
        Url = 3
    }
}
