namespace WorkflowLibrary1 {
    
    
    public class InvokerLocalService : global::WorkflowLibrary1.IInvokerLocalService {
        
        private System.EventHandler<System.EventArgs> RequestEvent;
        
        public event System.EventHandler<System.EventArgs> Request {
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add {
                this.RequestEvent += value;
            }
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove {
                this.RequestEvent -= value;
            }
        }
    }
}
