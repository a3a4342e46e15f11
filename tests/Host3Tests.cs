/*
 * Checks Host3 in two ways. As a separate process, one ping is answered and ten callbacks follow
 * before the channel closes. Hosted in-process over an inproc transport, a Ping without a ReplyTo
 * header must fault and leave no callback behind.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml;
using Stubs;
using Xunit;

namespace Tests
{
    public class Host3Tests
    {
        [Fact]
        public void PingReturnsAtOnceAndAllTenCallbacksArriveThenTheChannelClosesPromptly()
        {
            using (var host = new HostProcess("Host3.exe", false, "MONO_THREADS_PER_CPU=8"))
            {
                host.WaitFor("press any key to continue");
                host.Press();
                host.WaitFor("PING Service: Hello,  1234567890");
                host.WaitFor("[1234567890, gaga]: D O N E");
                // WaitFor returns once ten callback lines exist, and each index from 0 to 9 must
                // then appear exactly once, so a missing or doubled callback fails the test.
                var callbacks = host.WaitFor("PING_C A L L B A C K", 10);
                for (int i = 0; i < 10; i++)
                    Assert.Equal(1, callbacks.Count(l => l.Contains("[" + i + "], Hello,  1234567890")));

                host.Press();
                // After the second key press, the next prompt must come within five seconds, and
                // no line of output may report a timeout.
                host.WaitFor("press any key to close a ServiceHost", seconds: 5);
                Assert.False(host.Lines.Any(l => l.Contains("timed out")));
            }
        }

        [Fact]
        public void PingWithoutReplyToFailsAndQueuesNoCallback()
        {
            var binding = new CustomBinding(new InProcTransportBindingElement());
            var address = new Uri("inproc://localhost/tests/Host3");
            using (var host = new ServiceHost(typeof(Host3.Test)))
            {
                host.AddServiceEndpoint(typeof(Host3.ITest), binding, address);
                host.Open();
                var factory = binding.BuildChannelFactory<IDuplexChannel>();
                factory.Open();
                var channel = factory.CreateChannel(new EndpointAddress(address));
                channel.Open();

                // The request is built by hand so that it carries To and MessageId headers but no
                // ReplyTo.
                var body = XmlReader.Create(new StringReader("<Ping xmlns=\"http://tempuri.org/\"><text>no ReplyTo</text></Ping>"));
                var request = Message.CreateMessage(MessageVersion.Soap12WSAddressing10, "http://tempuri.org/ITest/Ping", body);
                request.Headers.To = address;
                request.Headers.MessageId = new UniqueId();
                channel.Send(request);

                // The fault is the only answer expected for this request.
                Assert.True(channel.Receive(TimeSpan.FromSeconds(10)).IsFault);
                Message callback;
                // If no second message arrives within two seconds, no callback was queued.
                Assert.False(channel.TryReceive(TimeSpan.FromSeconds(2), out callback));
                factory.Abort();
            }
        }
    }
}
