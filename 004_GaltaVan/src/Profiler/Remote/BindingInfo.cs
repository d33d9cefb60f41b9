using System.ServiceModel;
using System.ServiceModel.Channels;

namespace GaltaVan.Profiler.Remote
{
    /// <summary>
    /// What a client needs to connect to a remote profiler: the binding and the address.
    /// </summary>
    public class BindingInfo
    {
        public BindingInfo( Binding binding, EndpointAddress address )
        {
            this.Binding = binding;
            this.Address = address;
        }

        public Binding Binding { get; }

        public EndpointAddress Address { get; }
    }
}
