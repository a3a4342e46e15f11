/*
 * A WCF duplex service and its client run in one console process: Main opens a ServiceHost for
 * Test, then worker builds a duplex proxy from a named client endpoint, sets ReplyTo to the
 * proxy's local address and calls Ping. Ping reads the callback channel and that ReplyTo URI, and
 * Broadcaster hands them to pool threads that each send one delayed PingCallback, with the To
 * header set to the URI. TestCallback prints each callback it receives. The console reads in Main
 * and worker keep the host and the client channel open while the delayed callbacks arrive.
 */
using System;
using System.Threading;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;

namespace Host3
{
    /// <summary>
    /// Sessions are not allowed, so callbacks are routed by explicit addressing instead: the client
    /// sets ReplyTo and the service copies it into To on every callback.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(ITestCallback),
                    SessionMode = SessionMode.NotAllowed)]
    public interface ITest
    {
        [OperationContract]
        [TransactionFlow(TransactionFlowOption.Allowed)]
        void Ping(string text);
    }

    // Callback interface
    [ServiceContract]
    public interface ITestCallback
    {
        /// <summary>
        /// One-way, so the service's send does not wait for a reply from the client.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void PingCallback(string text);
    }

    /// <summary>
    /// PerCall creates a new Test for each Ping, and the queued work items keep using the captured
    /// callback and Uri after Ping returns.
    /// </summary>
    [ServiceBehavior(IncludeExceptionDetailInFaults = true, UseSynchronizationContext = false, InstanceContextMode = InstanceContextMode.PerCall)]
    public class Test : ITest
    {
        public void Ping(string text)
        {
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine("\n[tid={0}]  *** PING Service: {1} ***\n", Thread.CurrentThread.GetHashCode(), text);
            Console.ResetColor();

            ITestCallback channel = OperationContext.Current.GetCallbackChannel<ITestCallback>();    // back channel to the CallbackEndpoint
            // ReplyTo must be set by the caller, as worker does; if it is missing, reading Uri
            // here throws.
            Uri currentEndpoint = OperationContext.Current.IncomingMessageHeaders.ReplyTo.Uri;      // (!) a must  - ReplyTo needed to be passed through the Soap ActionHeader

            Broadcaster(text, channel, currentEndpoint);
        }


        /// <param name="text">text to send</param>
        /// <param name="callback">back channel to the CallbackEndpoint</param>
        private void Broadcaster(string text, ITestCallback callback, Uri to)
        {
            // The outer work item lets Ping return at once; the loop only queues ten more items,
            // counters 0 to 9.
            System.Threading.ThreadPool.QueueUserWorkItem(delegate(object o)
            {
                for (int i = 0; i < 10; i++)
                    this.publisher(i, text, callback, to);
            });
        }

        private void publisher(int counter, string text, ITestCallback callback, Uri to)
        {
            ThreadPool.QueueUserWorkItem(delegate(object o)
            {
                // Seeding Random with counter gives each counter a fixed delay of 100 to 1499 ms,
                // so callbacks arrive in delay order rather than counter order.
                System.Threading.Thread.Sleep(new Random(counter).Next(100, 1500));
                try
                {
                    // The scope on the callback channel makes the To header below apply only to
                    // this one outgoing callback.
                    using (new OperationContextScope((IContextChannel)callback))
                    {
                        OperationContext.Current.OutgoingMessageHeaders.To = to;   // send the response to the right binding
                        callback.PingCallback(String.Format("[{0}], {1}", counter, text));
                    }
                }
                catch (Exception err)
                {
                    // An exception escaping a pool thread would end the process, so a failed send,
                    // such as one to a client channel already closed, is only printed.
                    Console.WriteLine("\n" + err.Message);
                }
            });
        }
    }


    /// <summary>
    /// Main
    /// </summary>
    class Program3
    {
        [MTAThread]
        static void Main(string[] args)
        {
            ServiceHost host = null;
            try
            {
                using (host = new ServiceHost(typeof(Test)))
                {
                    host.Open();
                    Thread.Sleep(2500);         // wait for a while to make sure that the endpoint is registered and ready

                    Console.WriteLine("\npress any key to continue ...\n");
                    Console.ReadLine();

                    // create the callback instance context
                    var callback = new TestCallback();
                    // Passed to the factory, this context dispatches incoming PingCallback
                    // messages to the TestCallback object.
                    var context = new InstanceContext(callback);

                    // The number only appears in the Ping text; "gaga" is the client endpoint
                    // configuration name.
                    worker(1234567890, "gaga", context);

                    Console.WriteLine("\n+++ press any key to close a ServiceHost +++\n");
                    Console.ReadLine();
                    context.Close();
                    host.Close();
                }
            }

            catch (System.ServiceModel.CommunicationException commProblem)
            {
                // host is assigned before Open, so a failure in Open can still be aborted here.
                if (host != null)
                    host.Abort();
                Console.WriteLine(commProblem.Message);
                Console.ReadLine();
            }
            catch (Exception e)
            {
                if (host != null)
                    host.Abort();
                Console.WriteLine(e);
                Console.ReadLine();
            }
            finally
            {
                Console.WriteLine("\n*** press any key to exit ... ***\n");
                Console.ReadLine();
            }
        }


        /// <summary>
        /// loop only appears in the Ping text and the console line.
        /// </summary>
        internal static void worker(int loop, string name, InstanceContext context)
        {
            DuplexChannelFactory<ITest> factory = null;
            ITest duplexProxy = null;

            try
            {
                // Create a channel factory by specifying the endpoint name
                factory = new DuplexChannelFactory<ITest>(context, name);

                // create a proxy from the factory
                duplexProxy = factory.CreateChannel();

                using (new OperationContextScope((IContextChannel)duplexProxy))
                {
                    // Set inside the scope, ReplyTo goes on the Ping message only; Ping reads it
                    // back to address its callbacks.
                    OperationContext.Current.OutgoingMessageHeaders.ReplyTo = ((IClientChannel)duplexProxy).LocalAddress;
                    duplexProxy.Ping("Hello,  " + loop.ToString());

                    Console.ForegroundColor = ConsoleColor.Yellow;
                    Console.WriteLine(String.Format("[{0}, {1}]: D O N E, tid={2}", loop, name, Thread.CurrentThread.GetHashCode()));
                    Console.ResetColor();

                    Console.WriteLine("\n+++ press any key to close this channel +++\n");
                    // Waiting here keeps the channel open for callbacks that come up to about 1.5
                    // s after Ping.
                    Console.ReadLine();
                }

                // terminate the connection
                ((IChannel)duplexProxy).Close();
                factory.Close();
            }
            catch (Exception whatever)
            {
                // Abort is used because Close on a faulted channel or factory throws.
                if (duplexProxy != null) ((IChannel)duplexProxy).Abort();
                if (factory != null) factory.Abort();
                Console.WriteLine(whatever.Message);
            }
        }
    }

    /// <summary>
    /// Multiple concurrency with no synchronization context lets callbacks run on different pool
    /// threads at once, as the printed tid shows.
    /// </summary>
    [CallbackBehavior(IncludeExceptionDetailInFaults = true, UseSynchronizationContext = false, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class TestCallback : ITestCallback
    {
        public void PingCallback(string text)
        { 
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine("\n[tid={0}]  *** PING_C A L L B A C K :  {1} ***\n", Thread.CurrentThread.GetHashCode(), text);
            Console.ResetColor();
        }

    }
}
