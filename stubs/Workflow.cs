// Stand-in for Windows Workflow Foundation 3.x, whose assemblies are empty in Mono: only the types
// and members that WorkflowLibrary1 and Host use. A workflow instance runs its activities
// in order on a thread of its own; receive activities take the requests that
// WorkflowServiceHost (WorkflowServiceHost.cs) hands it. Nothing is persisted.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using System.Workflow.ComponentModel;
using System.Workflow.Runtime;

namespace System.Workflow.ComponentModel.Serialization { /* imported by the designer files; nothing used */ static class Imported { } }
namespace System.Workflow.ComponentModel.Design { static class Imported { } }
namespace System.Workflow.Activities.Rules { static class Imported { } }

namespace System.Workflow.ComponentModel.Compiler
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class WorkflowMarkupSourceAttribute : Attribute
    {
        /// <summary>
        /// Both arguments are ignored. The WF attribute keeps them as its FileName and MD5Digest
        /// properties.
        /// </summary>
        public WorkflowMarkupSourceAttribute(string fileName, string md5Digest) { }
    }
}

namespace System.Workflow.ComponentModel
{
    public sealed class DependencyProperty
    {
        internal DependencyProperty() { }
    }

    public class DependencyObject
    {
        readonly Dictionary<DependencyProperty, object> values = new Dictionary<DependencyProperty, object>();

        public void SetValue(DependencyProperty property, object value) => values[property] = value;
        public object GetValue(DependencyProperty property) => values.TryGetValue(property, out var value) ? value : null;
        /// <summary>
        /// The bind is stored as the plain value, so GetValue returns the ActivityBind itself,
        /// whereas WF resolves a bound property to the bound member's value.
        /// WorkflowParameterBinding.Get and Set resolve it themselves.
        /// </summary>
        public void SetBinding(DependencyProperty property, ActivityBind bind) => SetValue(property, bind);
    }

    /// <summary>Names a field of the workflow (Path) that a parameter binding reads and writes.</summary>
    public class ActivityBind
    {
        public string Name { get; set; }
        public string Path { get; set; }
    }

    public class WorkflowParameterBinding : DependencyObject
    {
        public static readonly DependencyProperty ValueProperty = new DependencyProperty();

        public string ParameterName { get; set; }
        public object Value { get => GetValue(ValueProperty); set => SetValue(ValueProperty, value); }

        /// <summary>
        /// Path is looked up only as a public field of the root workflow, and the bind's Name is
        /// not used. WF's ActivityBind uses Name to find the activity and can also bind properties
        /// and dotted paths. A Path that names no such field gives a NullReferenceException.
        /// </summary>
        internal object Get(Activity workflow) =>
            Value is ActivityBind bind ? workflow.GetType().GetField(bind.Path).GetValue(workflow) : Value;

        internal void Set(Activity workflow, object value)
        {
            if (Value is ActivityBind bind)
                workflow.GetType().GetField(bind.Path).SetValue(workflow, value);
            else
                Value = value;
        }
    }

    public class Activity : DependencyObject
    {
        public string Name { get; set; }

        internal virtual void Execute(WorkflowInstance instance) { }

        internal static WorkflowParameterBinding Find(List<WorkflowParameterBinding> bindings, string name) =>
            bindings.FirstOrDefault(b => b.ParameterName == name);
    }

    public class CompositeActivity : Activity
    {
        public List<Activity> Activities { get; } = new List<Activity>();
        protected bool CanModifyActivities { get; set; }

        internal override void Execute(WorkflowInstance instance)
        {
            foreach (var activity in Activities)
                activity.Execute(instance);
        }

        internal IEnumerable<Activity> Descendants() =>
            Activities.SelectMany(a => new[] { a }.Concat(a is CompositeActivity c ? c.Descendants() : Enumerable.Empty<Activity>()));
    }
}

namespace System.Workflow.Activities
{
    [AttributeUsage(AttributeTargets.Interface)]
    public sealed class ExternalDataExchangeAttribute : Attribute { }

    public class OperationValidationEventArgs : EventArgs
    {
        public bool IsValid { get; set; }
    }

    public class SendActivityEventArgs : EventArgs { }

    public class TypedOperationInfo
    {
        public Type ContractType { get; set; }
        public string Name { get; set; }
        internal MethodInfo Method => ContractType.GetMethod(Name);
    }

    public class WorkflowServiceAttributes
    {
        public string ConfigurationName { get; set; }
        public string Name { get; set; }
    }

    public class ChannelToken
    {
        public string EndpointName { get; set; }
        public string Name { get; set; }
        public string OwnerActivityName { get; set; }
    }

    public class SequentialWorkflowActivity : CompositeActivity { }

    public class CodeActivity : Activity
    {
        public event EventHandler ExecuteCode;

        internal override void Execute(WorkflowInstance instance) => ExecuteCode?.Invoke(this, EventArgs.Empty);
    }

    public class DelayActivity : Activity
    {
        public TimeSpan TimeoutDuration { get; set; }

        internal override void Execute(WorkflowInstance instance)
        {
            instance.Idle();
            Thread.Sleep(TimeoutDuration);
        }
    }

    /// <summary>
    /// Waits for a request for its operation (requests for others fail meanwhile), writes its
    /// arguments to the parameter bindings, runs its child activities and replies with the
    /// "(ReturnValue)" binding.
    /// </summary>
    public class ReceiveActivity : CompositeActivity
    {
        public static readonly DependencyProperty WorkflowServiceAttributesProperty = new DependencyProperty();

        public bool CanCreateInstance { get; set; }
        public TypedOperationInfo ServiceOperationInfo { get; set; }
        public List<WorkflowParameterBinding> ParameterBindings { get; } = new List<WorkflowParameterBinding>();

        internal override void Execute(WorkflowInstance instance)
        {
            var request = instance.Receive();
            for (; request.Operation != ServiceOperationInfo.Name; request = instance.Receive())
                request.Fail(new InvalidOperationException("The workflow waits for " + ServiceOperationInfo.Name + ", not for " + request.Operation + "."));
            try
            {
                var parameters = ServiceOperationInfo.Method.GetParameters();
                for (int i = 0; i < parameters.Length; i++)
                    Find(ParameterBindings, parameters[i].Name)?.Set(instance.Workflow, request.Inputs[i]);
                base.Execute(instance);
                request.Reply(Find(ParameterBindings, "(ReturnValue)")?.Get(instance.Workflow));
            }
            catch (Exception e)
            {
                request.Fail(e);
                throw;
            }
        }
    }

    /// <summary>
    /// Calls its operation through the client endpoint that its ChannelToken names, with arguments
    /// from its parameter bindings, and writes the reply to its "(ReturnValue)" binding.
    /// </summary>
    public class SendActivity : Activity
    {
        public ChannelToken ChannelToken { get; set; }
        public TypedOperationInfo ServiceOperationInfo { get; set; }
        public List<WorkflowParameterBinding> ParameterBindings { get; } = new List<WorkflowParameterBinding>();
        public event EventHandler<SendActivityEventArgs> AfterResponse;

        internal override void Execute(WorkflowInstance instance)
        {
            var method = ServiceOperationInfo.Method;
            var factory = (ChannelFactory)Activator.CreateInstance(typeof(ChannelFactory<>).MakeGenericType(ServiceOperationInfo.ContractType), ChannelToken.EndpointName);
            try
            {
                var channel = factory.GetType().GetMethod("CreateChannel", Type.EmptyTypes).Invoke(factory, null);
                var args = method.GetParameters().Select(p => Find(ParameterBindings, p.Name)?.Get(instance.Workflow)).ToArray();
                object result;
                try { result = method.Invoke(channel, args); }
                catch (TargetInvocationException e) { throw e.InnerException; }
                Find(ParameterBindings, "(ReturnValue)")?.Set(instance.Workflow, result);
                factory.Close();
            }
            finally
            {
                factory.Abort();
            }
            AfterResponse?.Invoke(this, new SendActivityEventArgs());
        }
    }
}

namespace System.Workflow.Runtime
{
    public class WorkflowEventArgs : EventArgs
    {
        internal WorkflowEventArgs(WorkflowInstance instance) { WorkflowInstance = instance; }
        public WorkflowInstance WorkflowInstance { get; }
    }

    public class WorkflowCompletedEventArgs : WorkflowEventArgs
    {
        internal WorkflowCompletedEventArgs(WorkflowInstance instance) : base(instance) { }
    }

    public class WorkflowTerminatedEventArgs : WorkflowEventArgs
    {
        internal WorkflowTerminatedEventArgs(WorkflowInstance instance, Exception exception) : base(instance) { Exception = exception; }
        public Exception Exception { get; }
    }

    /// <summary>Creates the workflow instances and raises their events.</summary>
    public class WorkflowRuntime
    {
        /// <summary>
        /// WorkflowPersisted is declared but never raised here. WF raises it when a persistence
        /// service saves an instance.
        /// </summary>
        public event EventHandler<WorkflowEventArgs> WorkflowCreated, WorkflowStarted, WorkflowIdled, WorkflowPersisted;
        public event EventHandler<WorkflowCompletedEventArgs> WorkflowCompleted;
        public event EventHandler<WorkflowTerminatedEventArgs> WorkflowTerminated;

        /// <summary>
        /// CreateWorkflow is internal here, unlike WF's public WorkflowRuntime.CreateWorkflow, and
        /// it takes the instance id from its caller.
        /// </summary>
        internal WorkflowInstance CreateWorkflow(Type workflowType, Guid instanceId)
        {
            var instance = new WorkflowInstance(this, (Activity)Activator.CreateInstance(workflowType), instanceId);
            WorkflowCreated?.Invoke(this, new WorkflowEventArgs(instance));
            return instance;
        }

        internal void Run(WorkflowInstance instance)
        {
            WorkflowStarted?.Invoke(this, new WorkflowEventArgs(instance));
            try
            {
                instance.Workflow.Execute(instance);
                WorkflowCompleted?.Invoke(this, new WorkflowCompletedEventArgs(instance));
            }
            catch (Exception e)
            {
                WorkflowTerminated?.Invoke(this, new WorkflowTerminatedEventArgs(instance, e));
            }
        }

        internal void Idled(WorkflowInstance instance) => WorkflowIdled?.Invoke(this, new WorkflowEventArgs(instance));
    }

    /// <summary>A request to a workflow instance, answered by the receive activity that takes it.</summary>
    class WorkflowRequest
    {
        readonly ManualResetEvent done = new ManualResetEvent(false);
        object result;
        Exception error;

        public WorkflowRequest(string operation, object[] inputs)
        {
            Operation = operation;
            Inputs = inputs;
        }

        public string Operation { get; }
        public object[] Inputs { get; }

        public void Reply(object value) { result = value; done.Set(); }
        public void Fail(Exception e) { error = e; done.Set(); }

        public object Wait()
        {
            done.WaitOne();
            if (error != null)
                throw new TargetInvocationException(error);
            return result;
        }
    }

    public sealed class WorkflowInstance
    {
        readonly WorkflowRuntime runtime;
        readonly BlockingCollection<WorkflowRequest> requests = new BlockingCollection<WorkflowRequest>();

        internal WorkflowInstance(WorkflowRuntime runtime, Activity workflow, Guid instanceId)
        {
            this.runtime = runtime;
            Workflow = workflow;
            InstanceId = instanceId;
        }

        public Guid InstanceId { get; }
        internal Activity Workflow { get; }

        /// <summary>Runs the workflow on its own thread; requests that it leaves unanswered fail.</summary>
        internal void Start() => new Thread(() =>
        {
            runtime.Run(this);
            requests.CompleteAdding();
            foreach (var request in requests.GetConsumingEnumerable())
                request.Fail(new InvalidOperationException("The workflow instance " + InstanceId + " has ended."));
        }) { IsBackground = true }.Start();

        internal object Invoke(string operation, object[] inputs)
        {
            var request = new WorkflowRequest(operation, inputs);
            try { requests.Add(request); }
            catch (InvalidOperationException) { request.Fail(new InvalidOperationException("The workflow instance " + InstanceId + " has ended.")); }
            return request.Wait();
        }

        internal WorkflowRequest Receive()
        {
            WorkflowRequest request;
            if (requests.TryTake(out request))
                return request;
            Idle();
            return requests.Take();
        }

        internal void Idle() => runtime.Idled(this);
    }
}
