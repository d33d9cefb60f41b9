using System.Runtime.Serialization;

namespace GaltaVan.Profiler.VsIntegration.Serialization
{
    /// <summary>
    /// The serializable part of VsIntegration.ProcessInfo, which identifies a process to the
    /// other side.
    /// </summary>
    [DataContract]
    public class ProcessInfo
    {
        [DataMember]
        public int Id { get; set; }
    }
}
