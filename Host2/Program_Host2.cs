/*
 * Hosts a session-based WCF service and calls it from the same process. Main opens a ServiceHost
 * for Test, whose endpoints come from the application configuration, waits for Enter, then runs
 * worker once per loop iteration and times each run. Each worker run builds a ChannelFactory from
 * the named client endpoint, sends the three operations in order over one channel, then closes the
 * channel and the factory. If anything fails, both are aborted instead.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;

namespace Host2
{
    /// <summary>
    /// With SessionMode.Required, opening fails if an endpoint's binding cannot carry a session.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required)]
    public interface ITest
    {
        /// <summary>
        /// One-way: the client call returns once the message is sent, with no reply or fault coming
        /// back.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void Ping(int value);
        
        [OperationContract]
        string Ping2(int value);

        [OperationContract(IsOneWay = true)]
        void Ping3(int value);
    }

    /// <summary>
    /// PerSession with Single concurrency gives each client session its own Test instance and runs
    /// its calls one at a time.
    /// </summary>
    [ServiceBehavior(
            IncludeExceptionDetailInFaults = true, 
            UseSynchronizationContext=false, 
            AutomaticSessionShutdown=false,
        
            InstanceContextMode = InstanceContextMode.PerSession, 
            ConcurrencyMode= ConcurrencyMode.Single)]
    public class Test : ITest
    {
        /// <summary>
        /// Per-session counter. Each operation prints it and then increments it, so one worker run
        /// shows -1, 0 and 1 in order.
        /// </summary>
        int state = -1;

        #region ITest implementation
        public void Ping(int value)
        {
            Console.ForegroundColor = ConsoleColor.Cyan;
            // The thread's hash code is printed as its id.
            Console.WriteLine("\n[tid={0}]  *** PING Service: {1}, STATE={2} ***\n", Thread.CurrentThread.GetHashCode(), value, state++);
            Console.ResetColor();
        }

        public string Ping2(int value)
        {
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine("\n[tid={0}]  *** PING_2 Service: {1}, STATE={2} ***\n", Thread.CurrentThread.GetHashCode(), value, state++);
            Console.ResetColor();

            // The reply is built from the local time, the input value and the thread hash. worker
            // discards it.
            return string.Format("[{0}, {1}, Hello from tid={2}]", DateTime.Now.ToShortTimeString(), value, Thread.CurrentThread.GetHashCode());
        }

        public void Ping3(int value)
        {
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine("\n[tid={0}]  *** PING_3 Service: {1}, STATE={2} ***\n", Thread.CurrentThread.GetHashCode(), value, state++);
            Console.ResetColor();
        }
        #endregion
    }

    class Program2
    { 
        [MTAThread]
        static void Main(string[] args)
        {
            ServiceHost service = null;
            try
            {
                using (service = new ServiceHost(typeof(Test)))
                {
                    service.Open();

                    Thread.Sleep(2500);

                    Console.WriteLine("\npress any key to continue ...\n"); Console.ReadLine();  

                    double cumul = 0;

                    // time1 is taken just before worker, so the Enter wait at the end of each
                    // iteration is not counted.
                    for (int loop = 0; loop < 10000; loop++)
                    {
                        DateTime time1 = DateTime.Now;
                        worker(loop, "gaga");
                        double timeElapsed = (DateTime.Now - time1).TotalMilliseconds;
                        // cumul adds up the worker times. Dividing by 10000 later gives the mean
                        // per iteration.
                        cumul += timeElapsed;

                        Console.WriteLine("\n[{0}, {1:###.###}ms] +++ press any key to continue +++\n", loop, (DateTime.Now - time1).TotalMilliseconds);  Console.ReadLine();
                        Console.ResetColor();
                    }
                    Console.WriteLine("\n[~time = {0:###.###}ms] +++ press any key to close a ServiceHost +++\n", cumul/10000);  Console.ReadLine();

                    service.Close();
                }
            }
            catch (CommunicationException e)
            {
                // After a communication failure, the host is aborted rather than closed.
                if (service != null)
                    service.Abort();

                Console.WriteLine(e.Message);
                Console.ReadLine();
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                Console.ReadLine();
            }
            finally
            {
                Console.WriteLine("\n*** press any key to exit ... ***\n"); 
                Console.ReadLine();
            }
        }

        internal static void worker(int loop, string name)
        {
            ChannelFactory<ITest> channelFactory = null;
            ITest channel = null;
            try
            {
                // A new factory on every call means every iteration opens a new session, so the
                // service gets a new Test instance.
                channelFactory = new ChannelFactory<ITest>(name);
                channel = channelFactory.CreateChannel();
                   
                channel.Ping(loop);
                channel.Ping2(loop);
                channel.Ping3(loop);

                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine(string.Format("\n[{0}, {1:####.###}]: DONE, tid={2}\n", loop, name, Thread.CurrentThread.GetHashCode()));    
                Console.ResetColor();

                ((IChannel)channel).Close();
                channelFactory.Close();               
            }

            catch (Exception e)
            {
                // On failure, the channel and factory are aborted instead of closed.
                if (channel != null)
                    ((IChannel)channel).Abort();

                if (channelFactory != null)
                    channelFactory.Abort();

                Console.ForegroundColor = ConsoleColor.Red;
                // Shows the inner exception's message when there is one, else the outer message.
                Console.WriteLine("\n" + ((e.InnerException == null) ? e.Message : e.InnerException.Message));  
                Console.ResetColor();
            }
        }
    }
}
