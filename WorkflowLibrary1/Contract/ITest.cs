/*
 * Session-bound contract in which both operations require the caller's transaction to flow.
 */
using System.ServiceModel;


namespace Contract
{
    [ServiceContract(SessionMode = SessionMode.Required)]
	public interface ITest
	{
        [OperationContract]
        [TransactionFlow(TransactionFlowOption.Mandatory)]
        void Ping(int value);

        /// <summary>
        /// Ping2 opens the session, and CreateWorkflow attaches the message inspector that starts
        /// new workflows.
        /// </summary>
        [CreateWorkflow]
        [OperationContract(IsInitiating = true)]
        [TransactionFlow(TransactionFlowOption.Mandatory)]
        string Ping2(int value);
    }
}
