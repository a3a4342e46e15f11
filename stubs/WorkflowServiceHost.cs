// Stand-in for System.WorkflowServices (WorkflowServiceHost, WorkflowRuntimeBehavior,
// ContextMessageProperty), which Mono does not have: hosts a workflow type of the WF stand-in
// (Workflow.cs) as a WCF service, one workflow instance per client session.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Linq;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Workflow.Activities;
using System.Workflow.ComponentModel;
using System.Workflow.Runtime;

namespace System.ServiceModel
{
    /// <summary>
    /// Its endpoints come from the &lt;service&gt; named by the workflow's
    /// WorkflowServiceAttributes.ConfigurationName, its contracts from the receive activities.
    /// </summary>
    public class WorkflowServiceHost : ServiceHostBase
    {
        readonly Type workflowType;

        public WorkflowServiceHost(Type workflowType)
        {
            this.workflowType = workflowType;
            InitializeDescription(new UriSchemeKeyedCollection());
        }

        protected override ServiceDescription CreateDescription(out IDictionary<string, ContractDescription> implementedContracts)
        {
            var workflow = (CompositeActivity)Activator.CreateInstance(workflowType);
            var attributes = (WorkflowServiceAttributes)workflow.GetValue(ReceiveActivity.WorkflowServiceAttributesProperty);
            var receives = workflow.Descendants().OfType<ReceiveActivity>().ToList();
            implementedContracts = receives.Select(r => r.ServiceOperationInfo.ContractType).Distinct()
                .Select(t => ContractDescription.GetContract(t)).ToDictionary(c => c.ConfigurationName);
            var description = new ServiceDescription { Name = attributes.Name, ConfigurationName = attributes.ConfigurationName };
            description.Behaviors.Add(new ServiceBehaviorAttribute { InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true });
            description.Behaviors.Add(new WorkflowRuntimeBehavior(workflowType, receives));
            return description;
        }

        /// <summary>Mono looks the service up by its type's name; this one goes by its ConfigurationName.</summary>
        protected override void ApplyConfiguration()
        {
            var services = (ServicesSection)ConfigurationManager.GetSection("system.serviceModel/services");
            LoadConfigurationSection(services.Services[Description.ConfigurationName]);
            base.ApplyConfiguration();
        }
    }
}

namespace System.ServiceModel.Channels
{
    /// <summary>The context (e.g. InstanceId) that a request carries as a message property.</summary>
    public class ContextMessageProperty
    {
        public const string Name = "ContextMessageProperty";

        public ContextMessageProperty(IDictionary<string, string> context)
        {
            Context = context;
        }

        public IDictionary<string, string> Context { get; }

        public static bool TryGet(Message message, out ContextMessageProperty contextMessageProperty)
        {
            object property;
            message.Properties.TryGetValue(Name, out property);
            contextMessageProperty = property as ContextMessageProperty;
            return contextMessageProperty != null;
        }
    }
}

namespace System.ServiceModel.Description
{
    /// <summary>
    /// Holds the WorkflowRuntime and joins each session to its workflow instance: the session's
    /// InstanceContext gets one WorkflowSession extension, and each operation runs through a
    /// WorkflowOperationInvoker that hands the request to the session's instance.
    /// </summary>
    public class WorkflowRuntimeBehavior : IServiceBehavior, IInstanceContextInitializer, IInstanceProvider
    {
        readonly Type workflowType;
        readonly List<ReceiveActivity> receives;

        internal WorkflowRuntimeBehavior(Type workflowType, List<ReceiveActivity> receives)
        {
            this.workflowType = workflowType;
            this.receives = receives;
        }

        public WorkflowRuntime WorkflowRuntime { get; } = new WorkflowRuntime();

        public void ApplyDispatchBehavior(ServiceDescription description, ServiceHostBase host)
        {
            foreach (ChannelDispatcher channelDispatcher in host.ChannelDispatchers)
                foreach (var endpoint in channelDispatcher.Endpoints)
                {
                    endpoint.DispatchRuntime.InstanceContextInitializers.Add(this);
                    endpoint.DispatchRuntime.InstanceProvider = this;
                    foreach (var operation in endpoint.DispatchRuntime.Operations)
                        operation.Invoker = new WorkflowOperationInvoker(this, operation,
                            receives.FirstOrDefault(r => r.ServiceOperationInfo.Name == operation.Name));
                }
        }

        public void Initialize(InstanceContext instanceContext, Message message) => instanceContext.Extensions.Add(new WorkflowSession());
        public object GetInstance(InstanceContext instanceContext) => instanceContext.Extensions.Find<WorkflowSession>();
        public object GetInstance(InstanceContext instanceContext, Message message) => GetInstance(instanceContext);
        public void ReleaseInstance(InstanceContext instanceContext, object instance) { }
        public void AddBindingParameters(ServiceDescription description, ServiceHostBase host, Collection<ServiceEndpoint> endpoints, BindingParameterCollection parameters) { }
        public void Validate(ServiceDescription description, ServiceHostBase host) { }

        /// <summary>The session's workflow instance; shouldCreateNew asks for a new one.</summary>
        class WorkflowSession : IExtension<InstanceContext>
        {
            internal WorkflowInstance Instance;
#pragma warning disable 649 // set by Contract.CreateWorkflowMessageInspector through reflection
            bool shouldCreateNew;
#pragma warning restore 649

            /// <summary>
            /// Starts a new instance when the session has none or one was asked for, with the
            /// InstanceId in the request's "newDurableInstanceIdProperty" where there is one.
            /// </summary>
            internal WorkflowInstance For(WorkflowOperationInvoker invoker)
            {
                lock (this)
                {
                    if (Instance != null && !shouldCreateNew)
                        return Instance;
                    if (!invoker.CanCreateInstance)
                        throw new InvalidOperationException("The operation " + invoker.Operation + " cannot start a workflow instance.");
                    object id;
                    OperationContext.Current.IncomingMessageProperties.TryGetValue("newDurableInstanceIdProperty", out id);
                    Instance = invoker.Behavior.WorkflowRuntime.CreateWorkflow(invoker.Behavior.workflowType, id as Guid? ?? Guid.NewGuid());
                    shouldCreateNew = false;
                    Instance.Start();
                    return Instance;
                }
            }

            public void Attach(InstanceContext owner) { }
            public void Detach(InstanceContext owner) { }
        }

        /// <summary>Hands a request to the session's instance (its receive activity, if any, may start one).</summary>
        class WorkflowOperationInvoker : IOperationInvoker
        {
            readonly IOperationInvoker inner;
            readonly ReceiveActivity receive;

            public WorkflowOperationInvoker(WorkflowRuntimeBehavior behavior, DispatchOperation operation, ReceiveActivity receive)
            {
                Behavior = behavior;
                Operation = operation.Name;
                inner = operation.Invoker;
                this.receive = receive;
            }

            internal WorkflowRuntimeBehavior Behavior { get; }
            internal string Operation { get; }

            /// <summary>Read by Contract.CreateWorkflowMessageInspector through reflection.</summary>
            public bool CanCreateInstance => receive != null && receive.CanCreateInstance;

            public object Invoke(object instance, object[] inputs, out object[] outputs)
            {
                outputs = new object[0];
                WorkflowInstance workflow;
                try { workflow = ((WorkflowSession)instance).For(this); }
                catch (InvalidOperationException e) { throw new Reflection.TargetInvocationException(e); }
                return workflow.Invoke(Operation, inputs);
            }

            public object[] AllocateInputs() => inner.AllocateInputs();
            public bool IsSynchronous => true;
            public IAsyncResult InvokeBegin(object instance, object[] inputs, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public object InvokeEnd(object instance, out object[] outputs, IAsyncResult result) { throw new NotSupportedException(); }
        }
    }
}
