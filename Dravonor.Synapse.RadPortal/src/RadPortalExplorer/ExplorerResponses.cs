namespace Dravonor.Synapse.RadPortal.RadPortalExplorer {
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="SearchByPatientIdentifierResponse", WrapperNamespace="http://nuance.com/commissure/webservices/explorer/2010/06", IsWrapped=true)]
    public class SearchByPatientIdentifierResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=0)]
        public OrderData[] SearchByPatientIdentifierResult;
        
        public SearchByPatientIdentifierResponse() {
        }
        
        public SearchByPatientIdentifierResponse(OrderData[] SearchByPatientIdentifierResult) {
            this.SearchByPatientIdentifierResult = SearchByPatientIdentifierResult;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="SearchByPatientIdentifierExResponse", WrapperNamespace="http://nuance.com/commissure/webservices/explorer/2010/06", IsWrapped=true)]
    public class SearchByPatientIdentifierExResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=0)]
        public OrderDataEx[] SearchByPatientIdentifierExResult;
        
        public SearchByPatientIdentifierExResponse() {
        }
        
        public SearchByPatientIdentifierExResponse(OrderDataEx[] SearchByPatientIdentifierExResult) {
            this.SearchByPatientIdentifierExResult = SearchByPatientIdentifierExResult;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="SearchByPatientNameResponse", WrapperNamespace="http://nuance.com/commissure/webservices/explorer/2010/06", IsWrapped=true)]
    public class SearchByPatientNameResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=0)]
        public OrderData[] SearchByPatientNameResult;
        
        public SearchByPatientNameResponse() {
        }
        
        public SearchByPatientNameResponse(OrderData[] SearchByPatientNameResult) {
            this.SearchByPatientNameResult = SearchByPatientNameResult;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="SearchByPatientNameExResponse", WrapperNamespace="http://nuance.com/commissure/webservices/explorer/2010/06", IsWrapped=true)]
    public class SearchByPatientNameExResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=0)]
        public OrderDataEx[] SearchByPatientNameExResult;
        
        public SearchByPatientNameExResponse() {
        }
        
        public SearchByPatientNameExResponse(OrderDataEx[] SearchByPatientNameExResult) {
            this.SearchByPatientNameExResult = SearchByPatientNameExResult;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="ViewWorklistResponse", WrapperNamespace="http://nuance.com/commissure/webservices/explorer/2010/06", IsWrapped=true)]
    public class ViewWorklistResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=0)]
        public OrderData[] ViewWorklistResult;
        
        public ViewWorklistResponse() {
        }
        
        public ViewWorklistResponse(OrderData[] ViewWorklistResult) {
            this.ViewWorklistResult = ViewWorklistResult;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="ViewWorklistExResponse", WrapperNamespace="http://nuance.com/commissure/webservices/explorer/2010/06", IsWrapped=true)]
    public class ViewWorklistExResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=0)]
        public OrderDataEx[] ViewWorklistExResult;
        
        public ViewWorklistExResponse() {
        }
        
        public ViewWorklistExResponse(OrderDataEx[] ViewWorklistExResult) {
            this.ViewWorklistExResult = ViewWorklistExResult;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="BrowseOrdersResponse", WrapperNamespace="http://nuance.com/commissure/webservices/explorer/2010/06", IsWrapped=true)]
    public class BrowseOrdersResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=0)]
        public OrderData[] BrowseOrdersResult;
        
        public BrowseOrdersResponse() {
        }
        
        public BrowseOrdersResponse(OrderData[] BrowseOrdersResult) {
            this.BrowseOrdersResult = BrowseOrdersResult;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="BrowseOrdersExResponse", WrapperNamespace="http://nuance.com/commissure/webservices/explorer/2010/06", IsWrapped=true)]
    public class BrowseOrdersExResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=0)]
        public OrderDataEx[] BrowseOrdersExResult;
        
        public BrowseOrdersExResponse() {
        }
        
        public BrowseOrdersExResponse(OrderDataEx[] BrowseOrdersExResult) {
            this.BrowseOrdersExResult = BrowseOrdersExResult;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="GetSigningQueueResponse", WrapperNamespace="http://nuance.com/commissure/webservices/explorer/2010/06", IsWrapped=true)]
    public class GetSigningQueueResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=0)]
        public OrderData[] GetSigningQueueResult;
        
        public GetSigningQueueResponse() {
        }
        
        public GetSigningQueueResponse(OrderData[] GetSigningQueueResult) {
            this.GetSigningQueueResult = GetSigningQueueResult;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="GetSigningQueueExResponse", WrapperNamespace="http://nuance.com/commissure/webservices/explorer/2010/06", IsWrapped=true)]
    public class GetSigningQueueExResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=0)]
        public OrderDataEx[] GetSigningQueueExResult;
        
        public GetSigningQueueExResponse() {
        }
        
        public GetSigningQueueExResponse(OrderDataEx[] GetSigningQueueExResult) {
            this.GetSigningQueueExResult = GetSigningQueueExResult;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="GetSigningQueueCountResponse", WrapperNamespace="http://nuance.com/commissure/webservices/explorer/2010/06", IsWrapped=true)]
    public class GetSigningQueueCountResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=0)]
        public int GetSigningQueueCountResult;
        
        public GetSigningQueueCountResponse() {
        }
        
        public GetSigningQueueCountResponse(int GetSigningQueueCountResult) {
            this.GetSigningQueueCountResult = GetSigningQueueCountResult;
        }
    }
}
