// Stand-in for the named pipes between this program and others: a service listens at an address,
// and a channel's calls go to it by the method's name and arguments.
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.ServiceModel;

namespace Stubs
{
    public static class NamedPipes
    {
        private static readonly ConcurrentDictionary<Uri, object> services = new ConcurrentDictionary<Uri, object>();

        public static void Listen(string uri, object service) => services[new Uri(uri)] = service;

        public static void Close(string uri) => services.TryRemove(new Uri(uri), out _);

        internal sealed class Channel : RealProxy
        {
            private readonly Uri uri;

            public Channel(Type contract, Uri uri)
                : base(contract)
            {
                this.uri = uri;
            }

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                if (!services.TryGetValue(uri, out var service))
                    return new ReturnMessage(new EndpointNotFoundException($"There was no endpoint listening at {uri}."), call);
                try
                {
                    // Calls reach the listening object in this process, so it gets the caller's
                    // own argument objects, unlike WCF over a named pipe, which sends serialized
                    // copies.
                    var result = service.GetType().GetMethod(call.MethodName).Invoke(service, call.Args);
                    return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
                }
                catch (TargetInvocationException e)
                {
                    return new ReturnMessage(e.InnerException, call);
                }
            }
        }
    }
}
