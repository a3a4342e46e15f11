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
    
    
    [global::System.Workflow.ComponentModel.Compiler.WorkflowMarkupSourceAttribute(@"C:\Samples\NullChannel\Test\WorkflowLibrary1\Workflow1.xoml", "A4DF7F534F24F5152FD58984F6F68E11")]
    public class Workflow1 : global::System.Workflow.Activities.SequentialWorkflowActivity {
        
        private global::System.Workflow.Activities.CodeActivity codeActivity1;
        
        private global::System.Workflow.Activities.ReceiveActivity receiveActivity1;
        
        private void DoIt(object sender, EventArgs e) {
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine("\n>>>> Workflow1: {0} <<<<\n", receiveActivity1_value1);
            Console.ResetColor();
            this.receiveActivity1__ReturnValue_1 = String.Format("WorkflowReturnValue: {0} - {1}", DateTime.Now, receiveActivity1_value1);
        }
        
        public int receiveActivity1_value1 = 0;
        
        public string receiveActivity1__ReturnValue_1 = null;
        
        public Workflow1() {
            InitializeComponent();
        }
        
        private void InitializeComponent() {
            this.CanModifyActivities = true;
            global::System.Workflow.ComponentModel.ActivityBind activitybind1 = new global::System.Workflow.ComponentModel.ActivityBind();
            global::System.Workflow.ComponentModel.WorkflowParameterBinding workflowparameterbinding1 = new global::System.Workflow.ComponentModel.WorkflowParameterBinding();
            global::System.Workflow.ComponentModel.ActivityBind activitybind2 = new global::System.Workflow.ComponentModel.ActivityBind();
            global::System.Workflow.ComponentModel.WorkflowParameterBinding workflowparameterbinding2 = new global::System.Workflow.ComponentModel.WorkflowParameterBinding();
            global::System.Workflow.Activities.TypedOperationInfo typedoperationinfo1 = new global::System.Workflow.Activities.TypedOperationInfo();
            global::System.Workflow.Activities.WorkflowServiceAttributes workflowserviceattributes1 = new global::System.Workflow.Activities.WorkflowServiceAttributes();
            this.codeActivity1 = new global::System.Workflow.Activities.CodeActivity();
            this.receiveActivity1 = new global::System.Workflow.Activities.ReceiveActivity();
            // 
            // codeActivity1
            // 
            this.codeActivity1.Name = "codeActivity1";
            this.codeActivity1.ExecuteCode += new System.EventHandler(this.DoIt);
            // 
            // receiveActivity1
            // 
            this.receiveActivity1.Activities.Add(this.codeActivity1);
            this.receiveActivity1.CanCreateInstance = true;
            this.receiveActivity1.Name = "receiveActivity1";
            activitybind1.Name = "Workflow1";
            activitybind1.Path = "receiveActivity1__ReturnValue_1";
            workflowparameterbinding1.ParameterName = "(ReturnValue)";
            workflowparameterbinding1.SetBinding(global::System.Workflow.ComponentModel.WorkflowParameterBinding.ValueProperty, ((global::System.Workflow.ComponentModel.ActivityBind)(activitybind1)));
            activitybind2.Name = "Workflow1";
            activitybind2.Path = "receiveActivity1_value1";
            workflowparameterbinding2.ParameterName = "value";
            workflowparameterbinding2.SetBinding(global::System.Workflow.ComponentModel.WorkflowParameterBinding.ValueProperty, ((global::System.Workflow.ComponentModel.ActivityBind)(activitybind2)));
            this.receiveActivity1.ParameterBindings.Add(workflowparameterbinding1);
            this.receiveActivity1.ParameterBindings.Add(workflowparameterbinding2);
            typedoperationinfo1.ContractType = typeof(global::Contract.ITest);
            typedoperationinfo1.Name = "Ping2";
            this.receiveActivity1.ServiceOperationInfo = typedoperationinfo1;
            // 
            // workflowserviceattributes1
            // 
            workflowserviceattributes1.ConfigurationName = "WorkflowLibrary1.Workflow1";
            workflowserviceattributes1.Name = "Workflow1";
            // 
            // Workflow1
            // 
            this.Activities.Add(this.receiveActivity1);
            this.Name = "Workflow1";
            this.SetValue(global::System.Workflow.Activities.ReceiveActivity.WorkflowServiceAttributesProperty, workflowserviceattributes1);
            this.CanModifyActivities = false;
        }
    }
}
