namespace Dravonor.Synapse.RadPortal.RadPortalCustomField {
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="SetOrderCustomFieldByNameResponse", WrapperNamespace="http://nuance.com/commissure/webservices/customfield/2008/06", IsWrapped=true)]
    public class SetOrderCustomFieldByNameResponse {
        
        public SetOrderCustomFieldByNameResponse() {
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="SetReportCustomFieldResponse", WrapperNamespace="http://nuance.com/commissure/webservices/customfield/2008/06", IsWrapped=true)]
    public class SetReportCustomFieldResponse {
        
        public SetReportCustomFieldResponse() {
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="SetReportCustomFieldByNameResponse", WrapperNamespace="http://nuance.com/commissure/webservices/customfield/2008/06", IsWrapped=true)]
    public class SetReportCustomFieldByNameResponse {
        
        public SetReportCustomFieldByNameResponse() {
        }
    }
}
