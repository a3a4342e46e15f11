/*
 * Hosts two WCF services in one console process and drives one of them from a transactional client
 * loop. For each round, worker opens a channel from a named client endpoint configuration and
 * calls Ping2 inside a TransactionScope. The user then commits or aborts. The Test operations run
 * in a transaction and send to a private queue with automatic enlistment, so the send commits or
 * rolls back with that transaction. TestQueue accepts MSMQ-integration messages and prints their
 * label and body. Main creates the queue before opening the hosts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.MsmqIntegration;
using System.Transactions;

using System.Messaging;

namespace Host4
{
    /// <summary>
    /// SessionMode.Required means any binding used for this contract must support sessions, and
    /// TransactionFlow Allowed lets a client transaction flow into each operation.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required)]
    public interface ITest
    {
        [OperationContract]
        [TransactionFlow(TransactionFlowOption.Allowed)]
        void Ping(int value);

        [OperationContract]
        [TransactionFlow(TransactionFlowOption.Allowed)]
        string Ping2(int value);
    }

    [ServiceContract]
    [ServiceKnownType(typeof(string))]
    public interface ITestQueue
    {
        /// <summary>
        /// Action "*" routes every incoming message to Show regardless of its action, and one-way
        /// is needed because a queued message has no reply.
        /// </summary>
        [OperationContract(IsOneWay = true, Action = "*")]
        [TransactionFlow(TransactionFlowOption.Allowed)]
        void Show(MsmqMessage<string> msg);
    }

    [ServiceBehavior(IncludeExceptionDetailInFaults = true, ConcurrencyMode = ConcurrencyMode.Single)]
    public class Test : ITest
    {
        /// <summary>
        /// Main creates and checks this same queue path, so the two constants must stay equal.
        /// </summary>
        private const string strQueueName = @".\private$\test";

        [OperationBehavior(TransactionScopeRequired = true, TransactionAutoComplete = true)]
        public void Ping(int value)
        {
           
            // InDoubt is only the value printed when no ambient transaction is present.
            TransactionStatus txStatus = TransactionStatus.InDoubt;
            if (Transaction.Current != null)
                txStatus = Transaction.Current.TransactionInformation.Status;
            Console.ForegroundColor = ConsoleColor.Cyan;
            // The hash code of the current thread object is printed as a thread tag.
            Console.WriteLine("\n[tid={0}, tx={1}]  *** PING Service: {2} ***\n", Thread.CurrentThread.GetHashCode(), txStatus, value);
            Console.ResetColor();

            using (MessageQueue mq = new MessageQueue(strQueueName))
            {
                // Automatic enlists the send in Transaction.Current, which
                // TransactionScopeRequired provides, so the queue must be transactional. The label
                // is the ping value, so 7 becomes "7".
                mq.Send("This is a test message", value.ToString(), MessageQueueTransactionType.Automatic);
            }
        }

        [OperationBehavior(TransactionScopeRequired = true, TransactionAutoComplete = true)]
        public string Ping2(int value)
        {
            TransactionStatus txStatus = TransactionStatus.InDoubt;
            if (Transaction.Current != null)
                txStatus = Transaction.Current.TransactionInformation.Status;
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine("\n[tid={0}, tx={1}]  *** PING_2 Service: {2} ***\n", Thread.CurrentThread.GetHashCode(), txStatus, value);
            Console.ResetColor();

            // The returned reply and the queued body are the same string, shaped like "[<short
            // time>, 3, Hello from tid=<n>]" for value 3.
            string returnMessage = String.Format("[{0}, {1}, Hello from tid={2}]", 
                DateTime.Now.ToShortTimeString(), value, 
                Thread.CurrentThread.GetHashCode());

            using (MessageQueue mq = new MessageQueue(strQueueName))
            {
                mq.Send(returnMessage, value.ToString(), MessageQueueTransactionType.Automatic);
            }

            return returnMessage;
        }
    }

    [ServiceBehavior(IncludeExceptionDetailInFaults = true, ConcurrencyMode = ConcurrencyMode.Single)]
    public class TestQueue : ITestQueue
    {
        /// <summary>
        /// TransactionScopeRequired puts the receive and this method in one transaction, so an
        /// exception thrown here rolls the message back.
        /// </summary>
        [OperationBehavior(TransactionScopeRequired = true, TransactionAutoComplete = true)]
        public void Show(MsmqMessage<string> msg)
        {
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine("\n*** Queue: Label[{0}], Body[{1}] ***\n", msg.Label, msg.Body);
            Console.ResetColor();
        }
    }

    class Program4
    {
        private const string strQueueName = @".\private$\test";

        [MTAThread]
        static void Main(string[] args)
        {
            // The hosts are declared outside the using blocks so the catch handlers can still
            // reach them and Abort them.
            ServiceHost hostTest = null, hostTestQueue = null;
            
            try
            {
                // Create a transactional private processing queue if not exist.
                if (!MessageQueue.Exists(strQueueName))
                {
                    Console.WriteLine("\nCreating a transactional private queue 'test'  +++\n");
                    // The second argument true creates the queue as transactional, which the
                    // Automatic sends in Test require.
                    MessageQueue.Create(strQueueName, true);
                }

                using (hostTest = new ServiceHost(typeof(Test)))
                using (hostTestQueue = new ServiceHost(typeof(TestQueue)))
                {
                    hostTest.Open();
                    hostTestQueue.Open();

                    Thread.Sleep(2000);
                    Console.WriteLine("\npress any key to continue ...\n");
                    Console.ReadLine();

                    double timeElapsedTotal = 0;
                    // Each round blocks on ReadLine, so the 1000 rounds are stepped manually. The
                    // final total divided by 1000 is the mean time per round.
                    for (int loop = 0; loop < 1000; loop++)
                    {
                        DateTime dtStart = DateTime.Now;
                        worker(loop, "gaga");
                        double duration = (DateTime.Now - dtStart).TotalMilliseconds;
                        timeElapsedTotal += duration;
                        Console.WriteLine("\n[{0}, {1:###.###}ms] +++ press any key to continue +++\n", loop,
                            (DateTime.Now - dtStart).TotalMilliseconds);
                        Console.ReadLine();
                    }

                    Console.WriteLine("\n[~time = {0:###.###}ms] +++ press any key to close a ServiceHost +++\n", timeElapsedTotal / 1000);
                    Console.ReadLine();

                    hostTest.Close();
                    hostTestQueue.Close();
                }
            }
            catch (CommunicationException commEx)
            {
                // Abort is used instead of Close because Close on a faulted host would throw again
                // inside the handler.
                if (hostTest != null)
                    hostTest.Abort();
                if (hostTestQueue != null)
                    hostTestQueue.Abort();

                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("\n" + commEx.Message);
                Console.ResetColor();

                Console.ReadLine();
            }
            catch (Exception ex)
            {
                if (hostTest != null)
                    hostTest.Abort();
                if (hostTestQueue != null)
                    hostTestQueue.Abort();

                Console.WriteLine("\n" + ex.ToString());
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

            try
            {
                // The name selects a client endpoint from configuration. An unknown name throws,
                // and the exception lands in the catch below.
                channelFactory = new ChannelFactory<ITest>(name);
                ITest testChannel = channelFactory.CreateChannel();

                // If the scope is disposed without Complete, it rolls back, and because Ping2
                // flows the transaction, the service's queued message is discarded too. Pressing
                // 'a' throws before Complete is reached, so that path always aborts.
                using (TransactionScope ts = new TransactionScope())
                {
                    string str = testChannel.Ping2(loop);
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    Console.WriteLine("[{0}, {1}]: {2}, tid={3}\n", loop, name, str, Thread.CurrentThread.GetHashCode());
                    Console.ResetColor();

                    Console.WriteLine("\n+++ Press 'a' to abort or any key to finish a transaction. Timeout = 60sec. +++\n");
                    // The prompt's 60 seconds matches TransactionScope's default one-minute
                    // timeout. Waiting longer lets the transaction time out, so Complete no longer
                    // commits it.
                    ConsoleKeyInfo cki = Console.ReadKey();
                    if (cki.Key == ConsoleKey.A)
                    {
                        throw new Exception("M A N U A L Y  A B O R T E D");
                    }

                    // Commit a transaction
                    ts.Complete();
                }

                // Close a channel
                ((IChannel)testChannel).Close();
                channelFactory.Close();
                
            }
            catch (Exception ex)
            {
                // The factory is aborted after any failure, including the manual abort, which
                // tears down the channel it created.
                if (channelFactory != null)
                    channelFactory.Abort();

                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("\n" + ex.Message);
                Console.ResetColor();
            }
        }
    }
}
