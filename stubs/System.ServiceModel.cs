// Stand-in for WCF's named-pipe client (Mono's WCF can't open net.pipe channels): a channel's
// calls go to the service that listens at that address in this process (NamedPipes.cs).
using Stubs;

namespace System.ServiceModel
{
    [AttributeUsage(AttributeTargets.Interface | AttributeTargets.Class)]
    public sealed class ServiceContractAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class OperationContractAttribute : Attribute
    {
    }

    public class NetNamedPipeBinding
    {
    }

    public class EndpointAddress
    {
        public Uri Uri { get; }

        public EndpointAddress(string uri)
        {
            Uri = new Uri(uri);
        }
    }

    public class EndpointNotFoundException : Exception
    {
        public EndpointNotFoundException(string message)
            : base(message)
        {
        }
    }

    public class ChannelFactory<TChannel>
    {
        private readonly EndpointAddress address;

        public ChannelFactory(NetNamedPipeBinding binding, EndpointAddress remoteAddress)
        {
            address = remoteAddress;
        }

        public TChannel CreateChannel() => (TChannel)new NamedPipes.Channel(typeof(TChannel), address.Uri).GetTransparentProxy();

        public void Close()
        {
        }
    }
}
