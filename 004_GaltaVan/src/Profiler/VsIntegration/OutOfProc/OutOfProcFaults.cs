using System.Runtime.Serialization;

namespace GaltaVan.Profiler.VsIntegration.OutOfProc
{
    /// <summary>
    /// Fault detail of a call that failed with a ProfilerException; the message is the
    /// exception's.
    /// </summary>
    [DataContract]
    public class OutOfProcFault
    {
        public OutOfProcFault(string message)
        {
            this.Message = message;
        }

        [DataMember]
        public string Message { get; private set; }
    }

    /// <summary>
    /// Fault detail of a call that was cancelled.
    /// </summary>
    [DataContract]
    public class OperationCancelledFault
    {
    }
}
