using System.Runtime.Serialization;

namespace GaltaVan.Profiler.VsIntegration.OutOfProc
{
    /// <summary>
    /// The state of a command as the profiler reports it. IsChecked is null for commands that
    /// cannot be checked.
    /// </summary>
    [DataContract]
    public class RemoteCommandData
    {
        [DataMember]
        public bool IsEnabled { get; set; }

        [DataMember]
        public bool IsVisible { get; set; }

        [DataMember]
        public bool? IsChecked { get; set; }
    }
}
