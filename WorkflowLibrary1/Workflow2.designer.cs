namespace WorkflowLibrary1 {
    using global::System;
    using global::System.Collections;
    using global::System.Drawing;
    using global::System.Workflow.ComponentModel.Compiler;
    using global::System.Workflow.ComponentModel.Serialization;
    using global::System.Workflow.ComponentModel;
    using global::System.Workflow.ComponentModel.Design;
    using global::System.Workflow.Runtime;
    using global::System.Workflow.Activities;
    using global::System.Workflow.Activities.Rules;
    using Contract;
    
    
    public sealed class Workflow2 : global::System.Workflow.Activities.SequentialWorkflowActivity {
        
        private global::System.Workflow.Activities.CodeActivity codeActivity2;
        
        private global::System.Workflow.Activities.ReceiveActivity receiveActivity2;
        
        private global::System.Workflow.Activities.SendActivity sendActivity1;
        
        private global::System.Workflow.Activities.DelayActivity delayActivity1;
        
        private global::System.Workflow.Activities.SendActivity sendActivity2;
        
        private global::System.Workflow.Activities.CodeActivity codeActivity1;
        
        private global::System.Workflow.Activities.ReceiveActivity receiveActivity1;
        
        public string receiveActivity1__ReturnValue_1 = "D O N E";
        
        public int receiveActivity1_value1 = 0;
        
        public Workflow2() {
            InitializeComponent();
        }
        
        private void validate(object sender, OperationValidationEventArgs e) {
            Console.WriteLine("ValidateMessage");
            e.IsValid = true;
        }
        
        private void DoIt(object sender, EventArgs e) {
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine("\nWorkflow2: E X E C U T E, value={0}, tid={1}\n", receiveActivity1_value1, System.Threading.Thread.CurrentThread.GetHashCode());
            Console.ResetColor();
        }
        
        private void timeout(object sender, EventArgs e) {
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine("\nTIMEOUT");
            Console.ResetColor();
        }
        
        private void AfterResponse(object sender, SendActivityEventArgs e) {
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine("\nWorkflow2: AFTER_RESPONSE,  {0}, tid={1}\n", receiveActivity1__ReturnValue_1, System.Threading.Thread.CurrentThread.GetHashCode());
            Console.ResetColor();
        }
        
        private void AfterResponse_2(object sender, SendActivityEventArgs e) {
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine("\nWorkflow2: AFTER_RESPONSE_2,  {0}, tid={1}\n", receiveActivity1__ReturnValue_1, System.Threading.Thread.CurrentThread.GetHashCode());
            Console.ResetColor();
        }
        
        [System.Diagnostics.DebuggerNonUserCode]
        private void InitializeComponent() {
            this.CanModifyActivities = true;
            global::System.Workflow.ComponentModel.ActivityBind activitybind1 = new global::System.Workflow.ComponentModel.ActivityBind();
            global::System.Workflow.ComponentModel.WorkflowParameterBinding workflowparameterbinding1 = new global::System.Workflow.ComponentModel.WorkflowParameterBinding();
            global::System.Workflow.Activities.ChannelToken channeltoken1 = new global::System.Workflow.Activities.ChannelToken();
            global::System.Workflow.ComponentModel.WorkflowParameterBinding workflowparameterbinding2 = new global::System.Workflow.ComponentModel.WorkflowParameterBinding();
            global::System.Workflow.Activities.TypedOperationInfo typedoperationinfo1 = new global::System.Workflow.Activities.TypedOperationInfo();
            global::System.Workflow.Activities.ChannelToken channeltoken2 = new global::System.Workflow.Activities.ChannelToken();
            global::System.Workflow.ComponentModel.ActivityBind activitybind2 = new global::System.Workflow.ComponentModel.ActivityBind();
            global::System.Workflow.ComponentModel.WorkflowParameterBinding workflowparameterbinding3 = new global::System.Workflow.ComponentModel.WorkflowParameterBinding();
            global::System.Workflow.ComponentModel.WorkflowParameterBinding workflowparameterbinding4 = new global::System.Workflow.ComponentModel.WorkflowParameterBinding();
            global::System.Workflow.Activities.TypedOperationInfo typedoperationinfo2 = new global::System.Workflow.Activities.TypedOperationInfo();
            global::System.Workflow.ComponentModel.WorkflowParameterBinding workflowparameterbinding5 = new global::System.Workflow.ComponentModel.WorkflowParameterBinding();
            global::System.Workflow.Activities.TypedOperationInfo typedoperationinfo3 = new global::System.Workflow.Activities.TypedOperationInfo();
            global::System.Workflow.ComponentModel.ActivityBind activitybind3 = new global::System.Workflow.ComponentModel.ActivityBind();
            global::System.Workflow.ComponentModel.WorkflowParameterBinding workflowparameterbinding6 = new global::System.Workflow.ComponentModel.WorkflowParameterBinding();
            global::System.Workflow.ComponentModel.ActivityBind activitybind4 = new global::System.Workflow.ComponentModel.ActivityBind();
            global::System.Workflow.ComponentModel.WorkflowParameterBinding workflowparameterbinding7 = new global::System.Workflow.ComponentModel.WorkflowParameterBinding();
            global::System.Workflow.Activities.TypedOperationInfo typedoperationinfo4 = new global::System.Workflow.Activities.TypedOperationInfo();
            global::System.Workflow.Activities.WorkflowServiceAttributes workflowserviceattributes1 = new global::System.Workflow.Activities.WorkflowServiceAttributes();
            this.codeActivity2 = new global::System.Workflow.Activities.CodeActivity();
            this.codeActivity1 = new global::System.Workflow.Activities.CodeActivity();
            this.delayActivity1 = new global::System.Workflow.Activities.DelayActivity();
            this.sendActivity1 = new global::System.Workflow.Activities.SendActivity();
            this.sendActivity2 = new global::System.Workflow.Activities.SendActivity();
            this.receiveActivity2 = new global::System.Workflow.Activities.ReceiveActivity();
            this.receiveActivity1 = new global::System.Workflow.Activities.ReceiveActivity();
            // 
            // codeActivity2
            // 
            this.codeActivity2.Name = "codeActivity2";
            this.codeActivity2.ExecuteCode += new System.EventHandler(this.DoIt);
            // 
            // codeActivity1
            // 
            this.codeActivity1.Name = "codeActivity1";
            this.codeActivity1.ExecuteCode += new System.EventHandler(this.DoIt);
            // 
            // delayActivity1
            // 
            this.delayActivity1.Name = "delayActivity1";
            this.delayActivity1.TimeoutDuration = System.TimeSpan.Parse("00:00:05");
            // 
            // sendActivity1
            // 
            channeltoken1.EndpointName = "fafa";
            channeltoken1.Name = "call_workflow";
            channeltoken1.OwnerActivityName = "Workflow2";
            this.sendActivity1.ChannelToken = channeltoken1;
            this.sendActivity1.Name = "sendActivity1";
            workflowparameterbinding1.ParameterName = "value";
            workflowparameterbinding1.Value = 911;
            activitybind1.Name = "Workflow2";
            activitybind1.Path = "receiveActivity1__ReturnValue_1";
            workflowparameterbinding2.ParameterName = "(ReturnValue)";
            workflowparameterbinding2.SetBinding(global::System.Workflow.ComponentModel.WorkflowParameterBinding.ValueProperty, ((global::System.Workflow.ComponentModel.ActivityBind)(activitybind1)));
            this.sendActivity1.ParameterBindings.Add(workflowparameterbinding1);
            this.sendActivity1.ParameterBindings.Add(workflowparameterbinding2);
            typedoperationinfo1.ContractType = typeof(global::Contract.ITest);
            typedoperationinfo1.Name = "Ping2";
            this.sendActivity1.ServiceOperationInfo = typedoperationinfo1;
            this.sendActivity1.AfterResponse += new System.EventHandler<System.Workflow.Activities.SendActivityEventArgs>(this.AfterResponse_2);
            // 
            // sendActivity2
            // 
            channeltoken2.EndpointName = "dada";
            channeltoken2.Name = "abcd";
            channeltoken2.OwnerActivityName = "Workflow2";
            this.sendActivity2.ChannelToken = channeltoken2;
            this.sendActivity2.Name = "sendActivity2";
            activitybind2.Name = "Workflow2";
            activitybind2.Path = "receiveActivity1__ReturnValue_1";
            workflowparameterbinding3.ParameterName = "(ReturnValue)";
            workflowparameterbinding3.SetBinding(global::System.Workflow.ComponentModel.WorkflowParameterBinding.ValueProperty, ((global::System.Workflow.ComponentModel.ActivityBind)(activitybind2)));
            workflowparameterbinding4.ParameterName = "value";
            workflowparameterbinding4.Value = 1234567890;
            this.sendActivity2.ParameterBindings.Add(workflowparameterbinding3);
            this.sendActivity2.ParameterBindings.Add(workflowparameterbinding4);
            typedoperationinfo2.ContractType = typeof(global::Contract.ITest);
            typedoperationinfo2.Name = "Ping2";
            this.sendActivity2.ServiceOperationInfo = typedoperationinfo2;
            this.sendActivity2.AfterResponse += new System.EventHandler<System.Workflow.Activities.SendActivityEventArgs>(this.AfterResponse);
            // 
            // receiveActivity2
            // 
            this.receiveActivity2.Activities.Add(this.codeActivity2);
            this.receiveActivity2.Name = "receiveActivity2";
            workflowparameterbinding5.ParameterName = "value";
            workflowparameterbinding5.Value = 111111;
            this.receiveActivity2.ParameterBindings.Add(workflowparameterbinding5);
            typedoperationinfo3.ContractType = typeof(global::Contract.ITest);
            typedoperationinfo3.Name = "Ping";
            this.receiveActivity2.ServiceOperationInfo = typedoperationinfo3;
            // 
            // receiveActivity1
            // 
            this.receiveActivity1.Activities.Add(this.codeActivity1);
            this.receiveActivity1.CanCreateInstance = true;
            this.receiveActivity1.Name = "receiveActivity1";
            activitybind3.Name = "Workflow2";
            activitybind3.Path = "receiveActivity1__ReturnValue_1";
            workflowparameterbinding6.ParameterName = "(ReturnValue)";
            workflowparameterbinding6.SetBinding(global::System.Workflow.ComponentModel.WorkflowParameterBinding.ValueProperty, ((global::System.Workflow.ComponentModel.ActivityBind)(activitybind3)));
            activitybind4.Name = "Workflow2";
            activitybind4.Path = "receiveActivity1_value1";
            workflowparameterbinding7.ParameterName = "value";
            workflowparameterbinding7.SetBinding(global::System.Workflow.ComponentModel.WorkflowParameterBinding.ValueProperty, ((global::System.Workflow.ComponentModel.ActivityBind)(activitybind4)));
            this.receiveActivity1.ParameterBindings.Add(workflowparameterbinding6);
            this.receiveActivity1.ParameterBindings.Add(workflowparameterbinding7);
            typedoperationinfo4.ContractType = typeof(global::Contract.ITest);
            typedoperationinfo4.Name = "Ping2";
            this.receiveActivity1.ServiceOperationInfo = typedoperationinfo4;
            // 
            // workflowserviceattributes1
            // 
            workflowserviceattributes1.ConfigurationName = "WorkflowLibrary1.Workflow2";
            workflowserviceattributes1.Name = "Workflow2";
            // 
            // Workflow2
            // 
            this.Activities.Add(this.receiveActivity1);
            this.Activities.Add(this.receiveActivity2);
            this.Activities.Add(this.sendActivity2);
            this.Activities.Add(this.sendActivity1);
            this.Activities.Add(this.delayActivity1);
            this.Name = "Workflow2";
            this.SetValue(global::System.Workflow.Activities.ReceiveActivity.WorkflowServiceAttributesProperty, workflowserviceattributes1);
            this.CanModifyActivities = false;
        }
    }
}
