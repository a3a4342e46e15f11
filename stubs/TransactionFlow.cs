// Stand-in for WCF's transaction flow, which Mono ignores ([TransactionFlow] and
// [OperationBehavior(TransactionScopeRequired = true)] have no effect there). This service
// behavior (<flowedTransactions/> under <behaviorExtensions>) runs each operation marked
// TransactionScopeRequired in a TransactionScope: it joins the transaction that the in-process
// transport carried from the caller when the operation's TransactionFlow allows it, and uses a
// transaction of its own otherwise; TransactionAutoComplete completes it when the operation returns.
using System;
using System.Collections.ObjectModel;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Transactions;

namespace Stubs
{
    public class FlowedTransactionsBehavior : BehaviorExtensionElement, IServiceBehavior
    {
        public override Type BehaviorType => typeof(FlowedTransactionsBehavior);
        protected override object CreateBehavior() => new FlowedTransactionsBehavior();

        public void ApplyDispatchBehavior(ServiceDescription description, ServiceHostBase host)
        {
            foreach (ChannelDispatcher channelDispatcher in host.ChannelDispatchers)
                foreach (var endpoint in channelDispatcher.Endpoints)
                    foreach (var operation in endpoint.DispatchRuntime.Operations)
                    {
                        var method = description.ServiceType.GetMethod(operation.Name);
                        var behavior = method == null ? null : method.GetCustomAttribute<OperationBehaviorAttribute>();
                        if (behavior == null || !behavior.TransactionScopeRequired)
                            continue;
                        var contractMethod = Array.Find(method.DeclaringType.GetInterfaces(), i => i.Name == endpoint.ContractName).GetMethod(operation.Name);
                        var flow = contractMethod.GetCustomAttribute<TransactionFlowAttribute>();
                        // TransactionFlowOption.Mandatory is treated like Allowed: a message with
                        // no flowed transaction runs in a new one, whereas WCF rejects it.
                        operation.Invoker = new TransactionScopeInvoker(operation.Invoker, behavior.TransactionAutoComplete,
                            flow != null && flow.Transactions != TransactionFlowOption.NotAllowed);
                    }
        }

        public void AddBindingParameters(ServiceDescription description, ServiceHostBase host, Collection<ServiceEndpoint> endpoints, BindingParameterCollection parameters) { }
        public void Validate(ServiceDescription description, ServiceHostBase host) { }
    }

    class TransactionScopeInvoker : IOperationInvoker
    {
        readonly IOperationInvoker inner;
        readonly bool autoComplete, joinFlowed;

        public TransactionScopeInvoker(IOperationInvoker inner, bool autoComplete, bool joinFlowed)
        {
            this.inner = inner;
            this.autoComplete = autoComplete;
            this.joinFlowed = joinFlowed;
        }

        public object Invoke(object instance, object[] inputs, out object[] outputs)
        {
            object flowed = null;
            if (joinFlowed)
                OperationContext.Current.IncomingMessageProperties.TryGetValue(InProcTransportBindingElement.TransactionProperty, out flowed);
            using (var scope = flowed != null ? new TransactionScope((Transaction)flowed) : new TransactionScope(TransactionScopeOption.RequiresNew))
            {
                var result = inner.Invoke(instance, inputs, out outputs);
                // When TransactionAutoComplete is false, nothing here completes the scope, so the
                // transaction is never committed. WCF commits it after
                // OperationContext.SetTransactionComplete.
                if (autoComplete)
                    scope.Complete();
                return result;
            }
        }

        public object[] AllocateInputs() => inner.AllocateInputs();
        public bool IsSynchronous => true;
        public IAsyncResult InvokeBegin(object instance, object[] inputs, AsyncCallback callback, object state) { throw new NotSupportedException(); }
        public object InvokeEnd(object instance, out object[] outputs, IAsyncResult result) { throw new NotSupportedException(); }
    }
}
