// Stand-in for a part of Mono's WCF that does not work: closing a duplex proxy. Mono's duplex
// client channel waits in Close for two events that its synchronous receive loop never sets, so
// Close waits out its timeout (a minute) and throws TimeoutException. This client behavior sets
// them when such a channel starts closing, so Close returns once the inner channel has closed.
// Registered under <behaviorExtensions> and used in the default client endpoint behavior.
using System;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Threading;

namespace Stubs
{
    public class DuplexCloseElement : BehaviorExtensionElement
    {
        public override Type BehaviorType => typeof(DuplexCloseBehavior);
        protected override object CreateBehavior() => new DuplexCloseBehavior();
    }

    public class DuplexCloseBehavior : IEndpointBehavior, IClientMessageInspector
    {
        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime) => clientRuntime.MessageInspectors.Add(this);
        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) { }
        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher) { }
        public void Validate(ServiceEndpoint endpoint) { }

        /// <summary>Mono hands the client channel itself to the inspector.</summary>
        public object BeforeSendRequest(ref Message request, IClientChannel channel)
        {
            if (channel is IDuplexContextChannel)
            {
                channel.Closing -= ReleaseClose;
                channel.Closing += ReleaseClose;
            }
            return null;
        }

        public void AfterReceiveReply(ref Message reply, object correlationState) { }

        static void ReleaseClose(object sender, EventArgs e)
        {
            foreach (var name in new[] { "loop_handle", "finish_handle" })
            {
                var field = sender.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
                var handle = field == null ? null : field.GetValue(sender) as EventWaitHandle;
                if (handle != null)
                    handle.Set();
            }
        }
    }
}
