using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace GaltaVan.Profiler.VsIntegration.OutOfProc
{
    /// <summary>
    /// A process start begun in the profiler with BeginStartProcessAsync. The id names the start
    /// in the later calls; the environment is what a profiled process must be started with.
    /// </summary>
    [DataContract]
    public class OutOfProcStartProcessContext
    {
        public OutOfProcStartProcessContext(Guid id, IDictionary<string, string> profilerEnvironment)
        {
            this.Id = id;
            this.ProfilerEnvironment = profilerEnvironment;
        }

        [DataMember]
        public Guid Id { get; private set; }

        [DataMember]
        public IDictionary<string, string> ProfilerEnvironment { get; private set; }
    }
}
