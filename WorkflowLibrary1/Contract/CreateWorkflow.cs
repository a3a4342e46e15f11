#define CONDITIONAL_OPERATION_BEHAVIOR

#if CONDITIONAL_OPERATION_BEHAVIOR
using System;
using System.Reflection;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Description;
using System.ServiceModel;
using System.Xml;


namespace Contract
{
    public class CreateWorkflowMessageInspector : IDispatchMessageInspector
    {
        DispatchOperation _dispatch = null;
        XmlQualifiedName _durableDispatchContextName = null;

        public CreateWorkflowMessageInspector(DispatchOperation dispatch)
        {
            _dispatch = dispatch;
            _durableDispatchContextName = new XmlQualifiedName("InstanceId", "http://schemas.microsoft.com/ws/2006/05/context");
        }

        public object AfterReceiveRequest(ref System.ServiceModel.Channels.Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            string instanceId = null;
            ContextMessageProperty contextProperty = null;

            // Only create a new workflow if the context contains receive context
            // and instanceId exists within the ContextMessageProterty and
            // There is only one extension that implements IInstance context
            if ((_dispatch.Action == request.Headers.Action) &&
                (ContextMessageProperty.TryGet(request, out contextProperty) &&
                (contextProperty.Context.TryGetValue(_durableDispatchContextName.Name, out instanceId))) &&
                (instanceContext.Extensions.Count == 1))
            {
                // Use reflection to get CanCreateInstance property (it is internal)
                PropertyInfo canCreateInstanceProp = _dispatch.Invoker.GetType().GetProperty("CanCreateInstance");
                if (null != canCreateInstanceProp)
                {
                    // Only instantiate a new workflow if CanCreateInstance is true
                    bool canCreateInstance = (bool)canCreateInstanceProp.GetValue(_dispatch.Invoker, null);
                    if (canCreateInstance)
                    {
                        // Get extension from instance context
                        IExtension<InstanceContext>[] extensions = new IExtension<InstanceContext>[1];
                        instanceContext.Extensions.CopyTo(extensions, 0);
                        // Get shouldCreateNew field
                        FieldInfo fieldInfo = extensions[0].GetType()
                            .GetField("shouldCreateNew", BindingFlags.NonPublic | BindingFlags.Instance);
                        // Only create a new instance if the field exists in the extension
                        if (null != fieldInfo)
                        {
                            // Set shouldCreateNew to true
                            fieldInfo.SetValue(extensions[0], true);
                            // Pass durable instance id to DurableInstanceContextProvider
                            request.Properties["newDurableInstanceIdProperty"] = new Guid(instanceId);
                            // Return instanceId id for correlation state used in BeforeSendReply
                            return instanceId;
                        }
                    }
                }
            }
            return null;
        }

        public void BeforeSendReply(ref System.ServiceModel.Channels.Message reply, object correlationState)
        {
            // Do nothing
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class CreateWorkflowAttribute : Attribute, IOperationBehavior
    {
        public CreateWorkflowAttribute() { }

        public void AddBindingParameters(OperationDescription description, BindingParameterCollection parameters)
        {
            // Do nothing
        }

        public void ApplyClientBehavior(OperationDescription description, ClientOperation proxy)
        {
            // Do nothing
        }

        public void Validate(OperationDescription description)
        {
            // Do nothing
        }

        public void ApplyDispatchBehavior(OperationDescription description, DispatchOperation dispatch)
        {
            // Only add the message inspector if the operation contains this attribute
            if (description.Behaviors.Contains(typeof(CreateWorkflowAttribute)))
            {
                dispatch.Parent.MessageInspectors.Add(new CreateWorkflowMessageInspector(dispatch));
            }
        }
    }
}
#endif
