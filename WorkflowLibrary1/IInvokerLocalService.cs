/*
 * Exposes one Request event for host-to-workflow data exchange.
 */
using System;
using System.Workflow.Activities;

namespace WorkflowLibrary1
{
    [ExternalDataExchange]
    public interface IInvokerLocalService
    {
        event EventHandler<EventArgs> Request;
    }
}
