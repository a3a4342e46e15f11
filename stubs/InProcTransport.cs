// Stand-in for what Mono's WCF lacks: a binding that gives IDuplexChannel without a session
// (compositeDuplex, oneWay and wsDualHttpBinding are not implemented in Mono), and
// IDuplexSessionChannel, between a client and a service of the same process.
// Used as <inProcTransport/> in a <customBinding>, registered under <bindingElementExtensions>.
using System;
using System.Collections.Concurrent;
using System.Runtime.Remoting.Messaging;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.Transactions;

namespace Stubs
{
    public class InProcTransportElement : BindingElementExtensionElement
    {
        public override Type BindingElementType => typeof(InProcTransportBindingElement);
        protected override BindingElement CreateBindingElement() => new InProcTransportBindingElement();
    }

    public class InProcTransportBindingElement : TransportBindingElement
    {
        /// <summary>The message property that carries the caller's ambient transaction.</summary>
        public const string TransactionProperty = "InProcTransaction";

        public override string Scheme => "inproc";
        public override BindingElement Clone() => new InProcTransportBindingElement();

        public override T GetProperty<T>(BindingContext context) =>
            typeof(T) == typeof(MessageVersion) ? (T)(object)MessageVersion.Soap12WSAddressing10 : base.GetProperty<T>(context);

        public override bool CanBuildChannelFactory<TChannel>(BindingContext context) =>
            typeof(TChannel) == typeof(IDuplexChannel) || typeof(TChannel) == typeof(IDuplexSessionChannel);

        public override bool CanBuildChannelListener<TChannel>(BindingContext context) => typeof(TChannel) == typeof(IDuplexChannel);

        public override IChannelFactory<TChannel> BuildChannelFactory<TChannel>(BindingContext context) =>
            (IChannelFactory<TChannel>)(object)new InProcChannelFactory<TChannel>(context.Binding);

        public override IChannelListener<TChannel> BuildChannelListener<TChannel>(BindingContext context) =>
            (IChannelListener<TChannel>)(object)new InProcListener(context);
    }

    /// <summary>Begin/End pairs run on delegates.</summary>
    static class Async
    {
        public static IAsyncResult Begin(Action action, AsyncCallback callback, object state) => action.BeginInvoke(callback, state);
        public static void End(IAsyncResult result) => ((Action)((AsyncResult)result).AsyncDelegate).EndInvoke(result);
        public static IAsyncResult Begin<T>(Func<T> func, AsyncCallback callback, object state) => func.BeginInvoke(callback, state);
        public static T End<T>(IAsyncResult result) => ((Func<T>)((AsyncResult)result).AsyncDelegate).EndInvoke(result);
    }

    class InProcChannelFactory<TChannel> : ChannelFactoryBase<TChannel>
    {
        public InProcChannelFactory(IDefaultCommunicationTimeouts timeouts) : base(timeouts) { }

        protected override TChannel OnCreateChannel(EndpointAddress address, Uri via)
        {
            var local = new EndpointAddress("inproc://client/" + Guid.NewGuid());
            return (TChannel)(object)(typeof(TChannel) == typeof(IDuplexSessionChannel)
                ? new InProcSessionChannel(this, local, address, via ?? address.Uri, Guid.NewGuid().ToString())
                : new InProcChannel(this, local, address, via ?? address.Uri));
        }

        protected override void OnOpen(TimeSpan timeout) { }
        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state) => Async.Begin(() => { }, callback, state);
        protected override void OnEndOpen(IAsyncResult result) => Async.End(result);
    }

    /// <summary>Base of the listeners here: hands out the channels that Accept returns.</summary>
    public abstract class InProcListenerBase : ChannelListenerBase<IDuplexChannel>
    {
        readonly Uri uri;

        protected InProcListenerBase(BindingContext context) : base(context.Binding)
        {
            uri = new Uri(context.ListenUriBaseAddress, context.ListenUriRelativeAddress);
        }

        public override Uri Uri => uri;

        protected override IDuplexChannel OnAcceptChannel(TimeSpan timeout) => Accept(timeout);
        protected abstract IDuplexChannel Accept(TimeSpan timeout);
        protected override IAsyncResult OnBeginAcceptChannel(TimeSpan timeout, AsyncCallback callback, object state) =>
            Async.Begin(() => OnAcceptChannel(timeout), callback, state);
        protected override IDuplexChannel OnEndAcceptChannel(IAsyncResult result) => Async.End<IDuplexChannel>(result);
        /// <summary>
        /// Unlike a WCF listener, which waits up to the timeout for a channel to become available,
        /// this reports true at once, whether or not any client has connected.
        /// </summary>
        protected override bool OnWaitForChannel(TimeSpan timeout) => true;
        protected override IAsyncResult OnBeginWaitForChannel(TimeSpan timeout, AsyncCallback callback, object state) =>
            Async.Begin(() => true, callback, state);
        protected override bool OnEndWaitForChannel(IAsyncResult result) => Async.End<bool>(result);
        protected override void OnOpen(TimeSpan timeout) { }
        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state) => Async.Begin(() => OnOpen(timeout), callback, state);
        protected override void OnEndOpen(IAsyncResult result) => Async.End(result);
        /// <summary>
        /// Close does no graceful shutdown here. It runs the same steps as Abort and ignores the
        /// timeout.
        /// </summary>
        protected override void OnClose(TimeSpan timeout) => OnAbort();
        protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state) => Async.Begin(OnAbort, callback, state);
        protected override void OnEndClose(IAsyncResult result) => Async.End(result);
    }

    /// <summary>
    /// Listens at its URI; each client channel that opens there gets a server-side peer, which
    /// AcceptChannel hands to the service.
    /// </summary>
    public class InProcListener : InProcListenerBase
    {
        static readonly ConcurrentDictionary<Uri, InProcListener> listeners = new ConcurrentDictionary<Uri, InProcListener>();
        readonly BlockingCollection<InProcChannel> pending = new BlockingCollection<InProcChannel>();

        public InProcListener(BindingContext context) : base(context) { }

        internal static InProcChannel Connect(InProcChannel client)
        {
            InProcListener listener;
            if (!listeners.TryGetValue(client.Via, out listener))
                throw new EndpointNotFoundException("There was no in-process endpoint listening at " + client.Via);
            var local = new EndpointAddress(listener.Uri);
            var session = client as InProcSessionChannel;
            var server = session != null
                ? new InProcSessionChannel(listener, local, client.LocalAddress, listener.Uri, session.Session.Id)
                : new InProcChannel(listener, local, client.LocalAddress, listener.Uri);
            server.Peer = client;
            listener.pending.Add(server);
            return server;
        }

        protected override IDuplexChannel Accept(TimeSpan timeout)
        {
            InProcChannel channel;
            try { pending.TryTake(out channel, -1); }
            catch (ObjectDisposedException) { channel = null; }
            return channel;
        }

        protected override void OnOpen(TimeSpan timeout)
        {
            if (!listeners.TryAdd(Uri, this))
                throw new AddressAlreadyInUseException("An in-process endpoint already listens at " + Uri);
        }

        protected override void OnAbort()
        {
            InProcListener removed;
            listeners.TryRemove(Uri, out removed);
            pending.CompleteAdding();
        }
    }

    /// <summary>
    /// One end of an in-process connection. A client channel connects when opened; a server
    /// channel comes from the listener already joined to its client.
    /// </summary>
    public class InProcChannel : ChannelBase, IDuplexChannel
    {
        static readonly ConcurrentDictionary<Uri, InProcChannel> clients = new ConcurrentDictionary<Uri, InProcChannel>();
        protected readonly BlockingCollection<Message> Inbox = new BlockingCollection<Message>();
        internal InProcChannel Peer;
        readonly bool isServer;

        public InProcChannel(ChannelManagerBase manager, EndpointAddress local, EndpointAddress remote, Uri via) : base(manager)
        {
            LocalAddress = local;
            RemoteAddress = remote;
            Via = via;
            isServer = manager is IChannelListener;
        }

        public EndpointAddress LocalAddress { get; }
        public EndpointAddress RemoteAddress { get; }
        public Uri Via { get; }

        protected override void OnOpen(TimeSpan timeout)
        {
            if (isServer)
                return;
            Peer = InProcListener.Connect(this);
            clients[LocalAddress.Uri] = this;
        }

        /// <summary>
        /// A server channel waits until its client has closed and its messages are read, then
        /// closes; a client channel waits up to the timeout, and fails once either side closed.
        /// </summary>
        public virtual bool TryReceive(TimeSpan timeout, out Message message)
        {
            // A server channel ignores the timeout and blocks until a message arrives or its inbox
            // completes. A WCF TryReceive returns false once the timeout passes.
            if (Inbox.TryTake(out message, isServer ? -1 : (int)Math.Min(timeout.TotalMilliseconds, int.MaxValue)))
                return true;
            if (!Inbox.IsCompleted)
                return false;
            if (isServer)
            {
                Abort();
                return false;
            }
            throw new CommunicationObjectAbortedException("The in-process channel to " + RemoteAddress.Uri + " is closed.");
        }

        /// <summary>
        /// Sends to the client channel that the To header names, where one is open (callbacks to a
        /// ReplyTo address), otherwise to this channel's peer. The caller's ambient transaction
        /// goes with the message.
        /// </summary>
        public void Send(Message message, TimeSpan timeout)
        {
            // The send timeout is not used: the copy goes straight into the target's unbounded
            // inbox, so Send never waits.
            var copy = message.CreateBufferedCopy(int.MaxValue).CreateMessage();
            if (Transaction.Current != null)
                copy.Properties[InProcTransportBindingElement.TransactionProperty] = Transaction.Current;
            InProcChannel target;
            if (message.Headers.To == null || !clients.TryGetValue(message.Headers.To, out target))
                target = Peer;
            try { target.Inbox.Add(copy); }
            catch (InvalidOperationException) { throw new CommunicationObjectAbortedException("The in-process channel to " + target.LocalAddress.Uri + " is closed."); }
        }

        protected override void OnAbort()
        {
            InProcChannel removed;
            clients.TryRemove(LocalAddress.Uri, out removed);
            Inbox.CompleteAdding();
            if (Peer != null)
                Peer.Inbox.CompleteAdding();
        }

        /// <summary>
        /// As with the listener, Close ignores its timeout and does only what Abort does.
        /// </summary>
        protected override void OnClose(TimeSpan timeout) => OnAbort();
        protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state) => Async.Begin(OnAbort, callback, state);
        protected override void OnEndClose(IAsyncResult result) => Async.End(result);
        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state) => Async.Begin(() => OnOpen(timeout), callback, state);
        protected override void OnEndOpen(IAsyncResult result) => Async.End(result);

        public Message Receive() => Receive(DefaultReceiveTimeout);
        public Message Receive(TimeSpan timeout)
        {
            Message message;
            if (!TryReceive(timeout, out message))
                throw new TimeoutException("No message arrived within " + timeout);
            return message;
        }
        public IAsyncResult BeginReceive(AsyncCallback callback, object state) => BeginReceive(DefaultReceiveTimeout, callback, state);
        public IAsyncResult BeginReceive(TimeSpan timeout, AsyncCallback callback, object state) => Async.Begin(() => Receive(timeout), callback, state);
        public Message EndReceive(IAsyncResult result) => Async.End<Message>(result);
        public IAsyncResult BeginTryReceive(TimeSpan timeout, AsyncCallback callback, object state) =>
            Async.Begin(() => { Message m; return TryReceive(timeout, out m) ? m ?? (object)true : null; }, callback, state);
        public bool EndTryReceive(IAsyncResult result, out Message message)
        {
            var received = Async.End<object>(result);
            message = received as Message;
            return received != null;
        }
        /// <summary>
        /// WaitForMessage and its Begin/End pair are not implemented and throw. IDuplexChannel
        /// expects them to wait up to the timeout for a message.
        /// </summary>
        public bool WaitForMessage(TimeSpan timeout) { throw new NotSupportedException(); }
        public IAsyncResult BeginWaitForMessage(TimeSpan timeout, AsyncCallback callback, object state) { throw new NotSupportedException(); }
        public bool EndWaitForMessage(IAsyncResult result) { throw new NotSupportedException(); }
        public void Send(Message message) => Send(message, DefaultSendTimeout);
        public IAsyncResult BeginSend(Message message, AsyncCallback callback, object state) => BeginSend(message, DefaultSendTimeout, callback, state);
        public IAsyncResult BeginSend(Message message, TimeSpan timeout, AsyncCallback callback, object state) =>
            Async.Begin(() => Send(message, timeout), callback, state);
        public void EndSend(IAsyncResult result) => Async.End(result);
    }

    /// <summary>A channel of a session: both ends share the session's Id.</summary>
    public class InProcSessionChannel : InProcChannel, IDuplexSessionChannel, IDuplexSession
    {
        readonly string id;

        public InProcSessionChannel(ChannelManagerBase manager, EndpointAddress local, EndpointAddress remote, Uri via, string id)
            : base(manager, local, remote, via)
        {
            this.id = id;
        }

        public IDuplexSession Session => this;
        string ISession.Id => id;
        /// <summary>
        /// Closing the output session closes the whole channel, so this end can no longer receive
        /// either. In WCF, CloseOutputSession only ends this side's output, and receiving goes on.
        /// </summary>
        public void CloseOutputSession() => Close();
        public void CloseOutputSession(TimeSpan timeout) => Close(timeout);
        public IAsyncResult BeginCloseOutputSession(AsyncCallback callback, object state) => BeginClose(callback, state);
        public IAsyncResult BeginCloseOutputSession(TimeSpan timeout, AsyncCallback callback, object state) => BeginClose(timeout, callback, state);
        public void EndCloseOutputSession(IAsyncResult result) => EndClose(result);
    }
}
