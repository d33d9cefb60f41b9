using System.Collections.Generic;
using System.Runtime.Serialization;

namespace GaltaVan.Profiler.VsIntegration.OutOfProc
{
    /// <summary>
    /// A test-runner session started in the profiler: its id, the environment that test
    /// processes must run with, and the files and event through which the tests report.
    /// </summary>
    [DataContract]
    public class OutOfProcSessionInformation
    {
        [DataMember]
        public string SessionId { get; set; }

        [DataMember]
        public IDictionary<string, string> EnvironmentVariables { get; set; }

        [DataMember]
        public string TestCaseSessionFilePath { get; set; }

        [DataMember]
        public string TestSessionFilePath { get; set; }

        [DataMember]
        public string TestSessionFileEvent { get; set; }
    }
}
