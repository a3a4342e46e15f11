/*
 * Hosts two workflow services and one plain service in a single console process, then acts as its
 * own client by calling the service contract through a configured endpoint. Main builds the three
 * hosts, attaches console-logging handlers to each workflow runtime, opens the hosts, and then
 * runs rounds of calls through worker, pausing for Enter between rounds. Each round builds its own
 * channel factory, makes two calls and closes the factory. On any exception the hosts that were
 * built are aborted, and the process waits for input before it exits.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;
using System.Workflow.Runtime;

using Host;
using WorkflowLibrary1;

namespace Host
{
    class Program
    {
        [MTAThread]
        static void Main(string[] args)
        {
            // These are declared outside the try so that the catch blocks can abort whichever
            // hosts were built; a null means construction never reached that host.
            WorkflowServiceHost workflowHost_1 = null;
            WorkflowServiceHost workflowHost_2 = null;

            ServiceHost serviceHost_1 = null;
            
            try
            {
                // The nested using blocks dispose the hosts in reverse order on the way out:
                // serviceHost_1 first, then workflowHost_2, then workflowHost_1.
                using (workflowHost_1 = new WorkflowServiceHost(typeof(Workflow1)))
                {
                    using (workflowHost_2 = new WorkflowServiceHost(typeof(Workflow2)))
                    {
                        using (serviceHost_1 = new ServiceHost(typeof(Test)))
                        {
                            // Find returns null when the host has no WorkflowRuntimeBehavior, and
                            // reading WorkflowRuntime would then throw NullReferenceException,
                            // which the general catch handles.
                            WorkflowRuntime runtime_2 = workflowHost_2.Description.Behaviors.Find<WorkflowRuntimeBehavior>().WorkflowRuntime;
                            // The handlers are attached before Open, so the runtime already has
                            // them when the host starts.
                            runtime_2.WorkflowTerminated += OnWorkflowTerminated;
                            runtime_2.WorkflowCompleted += OnWorkflowCompleted;
                            runtime_2.WorkflowCreated += OnWorkflowCreated;
                            runtime_2.WorkflowIdled += OnWorkflowIdled;
                            runtime_2.WorkflowStarted += OnWorkflowStarted;
                            runtime_2.WorkflowPersisted += OnWorkflowPersisted;

                            WorkflowRuntime runtime_1 = workflowHost_1.Description.Behaviors.Find<WorkflowRuntimeBehavior>().WorkflowRuntime;
                            // This handler set prints the same text as the set on runtime_2, so a
                            // log line alone does not show which host raised it.
                            runtime_1.WorkflowTerminated += OnWorkflowTerminated_;
                            runtime_1.WorkflowCompleted += OnWorkflowCompleted_;
                            runtime_1.WorkflowCreated += OnWorkflowCreated_;
                            runtime_1.WorkflowIdled += OnWorkflowIdled_;
                            runtime_1.WorkflowStarted += OnWorkflowStarted_;
                            runtime_1.WorkflowPersisted += OnWorkflowPersisted_;

                            // The hosts open in this order: workflowHost_2, then serviceHost_1,
                            // then workflowHost_1.
                            workflowHost_2.Open();
                            serviceHost_1.Open();
                            workflowHost_1.Open();

                            Thread.Sleep(2500);

                            Console.WriteLine("\npress any key to continue ...\n");
                            Console.ReadLine();

                            // Each iteration makes one round of calls and then blocks on ReadLine,
                            // which returns on Enter rather than on any key, so the loop needs one
                            // Enter per round.
                            for (int i = 0; i < 10000; i++)
                            {
                                // "gaga" is passed as the endpoint configuration name for the
                                // client channel.
                                worker(i, "gaga", workflowHost_2);

                                Console.WriteLine("\n+++ press any key to continue +++\n");
                                Console.ReadLine();

                                Thread.Sleep(100);
                            }
                            
                            Console.WriteLine("\n+++ press any key to close a ServiceHost +++\n");
                            Console.ReadLine();
                        }
                    }
                }
            }
            catch (CommunicationException ce)
            {
                // CommunicationException derives from Exception, so it has to be caught first;
                // both handlers do the same work. Abort tears the hosts down at once instead of
                // waiting for a graceful close.
                if (workflowHost_2 != null) workflowHost_2.Abort();
                if (serviceHost_1 != null) serviceHost_1.Abort();
                if (workflowHost_1 != null) workflowHost_1.Abort();

                Console.WriteLine(ce);
                Console.ReadLine();
            }
            catch (Exception ce)
            {
                if (workflowHost_2 != null) workflowHost_2.Abort();
                if (serviceHost_1 != null) serviceHost_1.Abort();
                if (workflowHost_1 != null) workflowHost_1.Abort();

                Console.WriteLine(ce);
                Console.ReadLine();
            }
            finally
            {
                // The finally block runs on both the normal path and the failure path, so the
                // console stays open until Enter is pressed.
                Console.WriteLine("\n*** press any key to exit ... ***\n");
                Console.ReadLine();
            }
        }
        /// <summary>
        /// e.Exception.Message is printed together with the id of the instance that ended.
        /// </summary>
        static void OnWorkflowTerminated(object sender, WorkflowTerminatedEventArgs e)
        {
            Console.WriteLine("WorkflowTerminated: {0}, {1}",
                              e.Exception.Message, e.WorkflowInstance.InstanceId.ToString());
        }
        static void OnWorkflowCompleted(object sender, WorkflowCompletedEventArgs e)
        {
            Console.WriteLine("WorkflowCompleted: " + e.WorkflowInstance.InstanceId.ToString());
        }
        static void OnWorkflowCreated(object sender, WorkflowEventArgs e)
        {
            Console.WriteLine("WorkflowCreated: " + e.WorkflowInstance.InstanceId.ToString());
        }
        static void OnWorkflowIdled(object sender, WorkflowEventArgs e)
        {
            Console.WriteLine("WorkflowIdled: " + e.WorkflowInstance.InstanceId.ToString());
        }
        static void OnWorkflowStarted(object sender, WorkflowEventArgs e)
        {
            Console.WriteLine("WorkflowStarted: " + e.WorkflowInstance.InstanceId.ToString());
        }
        static void OnWorkflowPersisted(object sender, WorkflowEventArgs e)
        {
            Console.WriteLine("WorkflowPersisted: " + e.WorkflowInstance.InstanceId.ToString());
        }
        static void OnWorkflowTerminated_(object sender, WorkflowTerminatedEventArgs e)
        {
            Console.WriteLine("WorkflowTerminated: {0}, {1}",
                              e.Exception.Message, e.WorkflowInstance.InstanceId.ToString());
        }
        static void OnWorkflowCompleted_(object sender, WorkflowCompletedEventArgs e)
        {
            Console.WriteLine("WorkflowCompleted: " + e.WorkflowInstance.InstanceId.ToString());
        }
        static void OnWorkflowCreated_(object sender, WorkflowEventArgs e)
        {
            Console.WriteLine("WorkflowCreated: " + e.WorkflowInstance.InstanceId.ToString());
        }
        static void OnWorkflowIdled_(object sender, WorkflowEventArgs e)
        {
            Console.WriteLine("WorkflowIdled: " + e.WorkflowInstance.InstanceId.ToString());
        }
        static void OnWorkflowStarted_(object sender, WorkflowEventArgs e)
        {
            Console.WriteLine("WorkflowStarted: " + e.WorkflowInstance.InstanceId.ToString());
        }
        static void OnWorkflowPersisted_(object sender, WorkflowEventArgs e)
        {
            Console.WriteLine("WorkflowPersisted: " + e.WorkflowInstance.InstanceId.ToString());
        }
        /// <summary>
        /// Makes one round of calls against the contract. Failures are reported in red and are not
        /// rethrown, so Main's loop goes on to the next round.
        /// </summary>
        internal static void worker(int loop, string name, WorkflowServiceHost host)
        {
            ChannelFactory<Contract.ITest> factory = null;
            try
            {
                // A new factory is built on every call and takes its address and binding from the
                // named endpoint configuration.
                factory = new ChannelFactory<Contract.ITest>(name);
                Contract.ITest itest = factory.CreateChannel();

                // The scope makes the channel's operation context current for the calls inside it
                // and restores the previous context on dispose.
                using (OperationContextScope scope = new OperationContextScope((IContextChannel)itest))
                {
                    string id = Guid.NewGuid().ToString();
                    Console.WriteLine(id);

                    // For loop 3, Ping2 receives 3 and Ping receives 1003, so the two calls can be
                    // told apart in the service output.
                    string result = itest.Ping2(loop);
                    itest.Ping(loop + 1000);

                    Console.ForegroundColor = ConsoleColor.Yellow;
                    // The thread's hash code is printed as a way to identify the thread.
                    Console.WriteLine("\n[{0}, {1}, {2}]: {3}\n",
                                      loop, Thread.CurrentThread.GetHashCode(), name, result);
                    Console.ResetColor();

                    Console.WriteLine("\n+++ press any key to close this channel +++\n");
                }

                // Closing the factory also closes the channel it created.
                factory.Close();
            }
            catch (Exception ex)
            {
                // The factory stays null if its constructor threw, so Abort is only called on a
                // factory that was built.
                if (factory != null) factory.Abort();

                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("\n" + ex.Message);
                Console.ResetColor();
            }
        }
    }
}
