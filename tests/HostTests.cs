/*
 * Covers workflow hosting in two ways. Host.exe is driven through one round, following Workflow2's
 * lifecycle lines from creation to completion for a single instance id. Workflow2 is also hosted
 * in-process with WorkflowServiceHost, to check that a request carrying an InstanceId context
 * starts a new instance under that id.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using WorkflowLibrary1;
using Xunit;

namespace Tests
{
    public class HostTests
    {
        [Fact]
        public void ARoundRunsWorkflow2ThroughItsReceivesAndSendsToTheEnd()
        {
            using (var host = new HostProcess("Host.exe"))
            {
                host.WaitFor("press any key to continue");
                host.Press();
                // The id of the created instance is used to match the started and completed lines
                // to that same instance.
                var id = host.WaitFor("WorkflowCreated: ")[0].Substring("WorkflowCreated: ".Length);
                host.WaitFor("WorkflowStarted: " + id);
                host.WaitFor("Workflow2: E X E C U T E, value=0", 2);
                host.WaitFor(", gaga]: D O N E");
                host.WaitFor("PING_2 Service: 1234567890");
                // Everything from ", tid=" onwards is cut off, so only the text before the thread
                // id is compared.
                Assert.EndsWith(", 1234567890]: Hello World", host.WaitFor("Workflow2: AFTER_RESPONSE,  [")[0].Split(new[] { ", tid=" }, 0)[0]);
                host.WaitFor(">>>> Workflow1: 911 <<<<");
                Assert.EndsWith(" - 911", host.WaitFor("Workflow2: AFTER_RESPONSE_2,  WorkflowReturnValue: ")[0].Split(new[] { ", tid=" }, 0)[0]);
                host.WaitFor("WorkflowCompleted: " + id);
            }
        }

        [Fact]
        public void Ping2WithAnInstanceIdContextStartsANewInstanceWithThatId()
        {
            using (var host = new WorkflowServiceHost(typeof(Workflow2)))
            {
                var created = new BlockingCollection<Guid>();
                // The WorkflowCreated handler records each new instance id, and Take blocks until
                // the event has fired.
                host.Description.Behaviors.Find<WorkflowRuntimeBehavior>().WorkflowRuntime.WorkflowCreated +=
                    (sender, e) => created.Add(e.WorkflowInstance.InstanceId);
                host.Open();
                // "workflow2" names a client endpoint in the configuration.
                var factory = new ChannelFactory<Contract.ITest>("workflow2");
                var channel = factory.CreateChannel();

                // A call with no context creates an instance under a newly generated id.
                Assert.Equal("D O N E", channel.Ping2(1));
                var first = created.Take();
                var id = Guid.NewGuid();
                // The scope applies the context property only to the call made inside it.
                using (new OperationContextScope((IContextChannel)channel))
                {
                    OperationContext.Current.OutgoingMessageProperties[ContextMessageProperty.Name] =
                        new ContextMessageProperty(new Dictionary<string, string> { { "InstanceId", id.ToString() } });
                    Assert.Equal("D O N E", channel.Ping2(2));
                }
                Assert.NotEqual(id, first);
                // The second instance created must have the id that was sent in the context.
                Assert.Equal(id, created.Take());
                factory.Abort();
            }
        }
    }
}
