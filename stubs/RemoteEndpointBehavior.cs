// Stand-in for part of the WCF host: .NET Framework's net.tcp listener puts a
// RemoteEndpointMessageProperty (the client's address and port) on every incoming message, and
// CallbackClientBase reads it. Mono's listener puts none, so this service behaviour adds it,
// made from the session channel's RemoteAddress, to each incoming message that has none.
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace EVMETOR.Common.Stubs
{
    public class RemoteEndpointBehavior : IServiceBehavior, IDispatchMessageInspector
    {
        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase,
            Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (ChannelDispatcher channelDispatcher in serviceHostBase.ChannelDispatchers)
            {
                foreach (EndpointDispatcher endpointDispatcher in channelDispatcher.Endpoints)
                {
                    endpointDispatcher.DispatchRuntime.MessageInspectors.Add(this);
                }
            }
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }

        public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            if (!request.Properties.ContainsKey(RemoteEndpointMessageProperty.Name))
            {
                var uri = channel.RemoteAddress.Uri;
                request.Properties.Add(RemoteEndpointMessageProperty.Name, new RemoteEndpointMessageProperty(uri.DnsSafeHost, uri.Port));
            }
            return null;
        }

        public void BeforeSendReply(ref Message reply, object correlationState)
        {
        }
    }
}
