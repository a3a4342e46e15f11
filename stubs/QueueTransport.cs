// Stand-in for the listening side of msmqIntegrationBinding, which Mono does not implement
// (MsmqIntegrationBindingElement.BuildChannelListener throws NotImplementedException). As
// <queueTransport/> in a <customBinding>, at an address "msmq.formatname:DIRECT=OS:<queue path>",
// it takes each message from that queue of the System.Messaging stand-in; the <queueMessages/>
// endpoint behavior hands it to the operation as an MsmqMessage<T> with its Label and Body.
using System;
using System.IO;
using System.Linq;
using System.Messaging;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.MsmqIntegration;
using System.Threading;
using System.Xml.Serialization;

namespace Stubs
{
    public class QueueTransportElement : BindingElementExtensionElement
    {
        public override Type BindingElementType => typeof(QueueTransportBindingElement);
        protected override BindingElement CreateBindingElement() => new QueueTransportBindingElement();
    }

    public class QueueTransportBindingElement : InProcTransportBindingElement
    {
        public override string Scheme => "msmq.formatname";
        public override BindingElement Clone() => new QueueTransportBindingElement();
        public override bool CanBuildChannelFactory<TChannel>(BindingContext context) => false;
        public override IChannelListener<TChannel> BuildChannelListener<TChannel>(BindingContext context) =>
            (IChannelListener<TChannel>)(object)new QueueListener(context);
    }

    /// <summary>Hands out one channel at a time, reading the queue that its address names.</summary>
    class QueueListener : InProcListenerBase
    {
        readonly ManualResetEvent closed = new ManualResetEvent(false);
        QueueChannel channel;

        public QueueListener(BindingContext context) : base(context) { }

        protected override IDuplexChannel Accept(TimeSpan timeout)
        {
            if (channel != null && channel.State != CommunicationState.Closed)
                closed.WaitOne();
            if (closed.WaitOne(0))
                return null;
            var queue = Uri.LocalPath.Substring(Uri.LocalPath.IndexOf(':') + 1);
            return channel = new QueueChannel(this, MessageQueue.Folder(queue));
        }

        protected override void OnAbort() => closed.Set();
    }

    class QueueChannel : InProcChannel
    {
        readonly string folder;

        public QueueChannel(QueueListener listener, string folder)
            : base(listener, new EndpointAddress(listener.Uri), null, listener.Uri)
        {
            this.folder = folder;
        }

        /// <summary>Takes the oldest message off the queue, waiting until there is one.</summary>
        public override bool TryReceive(TimeSpan timeout, out Message message)
        {
            message = null;
            // The timeout is ignored: the loop polls the folder every 100 ms until this channel is
            // closed or aborted. WCF's TryReceive returns false once the timeout passes.
            while (!Inbox.IsAddingCompleted)
            {
                var file = Directory.GetFiles(folder, "*.msg").OrderBy(f => f).FirstOrDefault();
                if (file == null)
                {
                    Thread.Sleep(100);
                    continue;
                }
                var lines = File.ReadAllLines(file);
                File.Delete(file);
                message = Message.CreateMessage(MessageVersion.Soap12WSAddressing10, "*");
                message.Headers.To = Via;
                message.Properties[MsmqIntegrationMessageProperty.Name] = new MsmqIntegrationMessageProperty
                {
                    Label = lines[0],
                    Body = string.Join("\n", lines.Skip(1)),
                };
                return true;
            }
            return false;
        }
    }

    public class QueueMessagesBehavior : BehaviorExtensionElement, IEndpointBehavior
    {
        public override Type BehaviorType => typeof(QueueMessagesBehavior);
        protected override object CreateBehavior() => new QueueMessagesBehavior();

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            foreach (var operation in endpointDispatcher.DispatchRuntime.Operations)
                operation.Formatter = new QueueMessageFormatter(
                    endpoint.Contract.Operations.Find(operation.Name).SyncMethod.GetParameters()[0].ParameterType);
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) { }
        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime) { }
        public void Validate(ServiceEndpoint endpoint) { }
    }

    /// <summary>Builds the operation's MsmqMessage&lt;T&gt; from the queued label and XML body.</summary>
    class QueueMessageFormatter : IDispatchMessageFormatter
    {
        readonly Type messageType;

        public QueueMessageFormatter(Type messageType)
        {
            this.messageType = messageType;
        }

        public void DeserializeRequest(Message message, object[] parameters)
        {
            var queued = (MsmqIntegrationMessageProperty)message.Properties[MsmqIntegrationMessageProperty.Name];
            // The body is always read as XML with XmlSerializer. msmqIntegrationBinding can also
            // use its other serialization formats, such as Binary or ByteArray, which this
            // formatter does not handle.
            var body = new XmlSerializer(messageType.GetGenericArguments()[0]).Deserialize(new StringReader((string)queued.Body));
            parameters[0] = Activator.CreateInstance(messageType, body);
            messageType.GetProperty("Label").SetValue(parameters[0], queued.Label);
        }

        public Message SerializeReply(MessageVersion messageVersion, object[] parameters, object result) { throw new NotSupportedException(); }
    }
}
