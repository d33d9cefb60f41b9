using System.Runtime.Serialization;

namespace GaltaVan.Profiler.VsIntegration.OutOfProc
{
    /// <summary>
    /// The status bar text of a session window, and whether the bar should animate.
    /// </summary>
    [DataContract]
    public class SessionStatus
    {
        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public bool WantAnimation { get; set; }
    }
}
