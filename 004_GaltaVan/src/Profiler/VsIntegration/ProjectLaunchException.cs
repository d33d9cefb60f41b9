using System;

namespace GaltaVan.Profiler.VsIntegration
{
    /// <summary>
    /// Thrown when a project's launch settings cannot be read; the message is shown to the user
    /// as it is.
    /// </summary>
    [Serializable]
    public class ProjectLaunchException : Exception
    {
        public ProjectLaunchException(string message)
            : base(message)
        {
        }

        public ProjectLaunchException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
