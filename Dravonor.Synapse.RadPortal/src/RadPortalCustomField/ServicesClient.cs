namespace Dravonor.Synapse.RadPortal.RadPortalCustomField {
    using System.Diagnostics;
    using System.ServiceModel;
    using System.Threading.Tasks;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="SetOrderCustomFieldByName", WrapperNamespace="http://nuance.com/commissure/webservices/customfield/2008/06", IsWrapped=true)]
    public class SetOrderCustomFieldByNameRequest {
        
        [System.ServiceModel.MessageHeaderAttribute(Namespace="http://nuance.com/commissure/webservices/customfield/2008/06")]
        public Dravonor.Synapse.RadPortal.RadPortalCustomField.AuthHeader AuthHeader;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/customfield/2008/06", Order=0)]
        public int orderID;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/customfield/2008/06", Order=1)]
        public string name;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/customfield/2008/06", Order=2)]
        public string value;
        
        public SetOrderCustomFieldByNameRequest() {
        }
        
        public SetOrderCustomFieldByNameRequest(Dravonor.Synapse.RadPortal.RadPortalCustomField.AuthHeader AuthHeader, int orderID, string name, string value) {
            this.AuthHeader = AuthHeader;
            this.orderID = orderID;
            this.name = name;
            this.value = value;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="SetReportCustomField", WrapperNamespace="http://nuance.com/commissure/webservices/customfield/2008/06", IsWrapped=true)]
    public class SetReportCustomFieldRequest {
        
        [System.ServiceModel.MessageHeaderAttribute(Namespace="http://nuance.com/commissure/webservices/customfield/2008/06")]
        public Dravonor.Synapse.RadPortal.RadPortalCustomField.AuthHeader AuthHeader;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/customfield/2008/06", Order=0)]
        public int reportID;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/customfield/2008/06", Order=1)]
        public int definitionID;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/customfield/2008/06", Order=2)]
        public string value;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/customfield/2008/06", Order=3)]
        public bool merge;
        
        public SetReportCustomFieldRequest() {
        }
        
        public SetReportCustomFieldRequest(Dravonor.Synapse.RadPortal.RadPortalCustomField.AuthHeader AuthHeader, int reportID, int definitionID, string value, bool merge) {
            this.AuthHeader = AuthHeader;
            this.reportID = reportID;
            this.definitionID = definitionID;
            this.value = value;
            this.merge = merge;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="SetReportCustomFieldByName", WrapperNamespace="http://nuance.com/commissure/webservices/customfield/2008/06", IsWrapped=true)]
    public class SetReportCustomFieldByNameRequest {
        
        [System.ServiceModel.MessageHeaderAttribute(Namespace="http://nuance.com/commissure/webservices/customfield/2008/06")]
        public Dravonor.Synapse.RadPortal.RadPortalCustomField.AuthHeader AuthHeader;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/customfield/2008/06", Order=0)]
        public int reportID;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/customfield/2008/06", Order=1)]
        public string name;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/customfield/2008/06", Order=2)]
        public string value;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/customfield/2008/06", Order=3)]
        public bool merge;
        
        public SetReportCustomFieldByNameRequest() {
        }
        
        public SetReportCustomFieldByNameRequest(Dravonor.Synapse.RadPortal.RadPortalCustomField.AuthHeader AuthHeader, int reportID, string name, string value, bool merge) {
            this.AuthHeader = AuthHeader;
            this.reportID = reportID;
            this.name = name;
            this.value = value;
            this.merge = merge;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class CustomFieldServiceSoapClient : System.ServiceModel.ClientBase<Dravonor.Synapse.RadPortal.RadPortalCustomField.CustomFieldServiceSoap>, Dravonor.Synapse.RadPortal.RadPortalCustomField.CustomFieldServiceSoap {
        
        public CustomFieldServiceSoapClient() {
        }
        
        public CustomFieldServiceSoapClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public CustomFieldServiceSoapClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public CustomFieldServiceSoapClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public CustomFieldServiceSoapClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        Dravonor.Synapse.RadPortal.RadPortalCustomField.GetCustomFieldDefinitionsResponse Dravonor.Synapse.RadPortal.RadPortalCustomField.CustomFieldServiceSoap.GetCustomFieldDefinitions(Dravonor.Synapse.RadPortal.RadPortalCustomField.GetCustomFieldDefinitionsRequest request) {
            return base.Channel.GetCustomFieldDefinitions(request);
        }
        
        public Dravonor.Synapse.RadPortal.RadPortalCustomField.CustomFieldDefinition[] GetCustomFieldDefinitions(Dravonor.Synapse.RadPortal.RadPortalCustomField.AuthHeader AuthHeader, string site, string accession) {
            Dravonor.Synapse.RadPortal.RadPortalCustomField.GetCustomFieldDefinitionsRequest inValue = new Dravonor.Synapse.RadPortal.RadPortalCustomField.GetCustomFieldDefinitionsRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.site = site;
            inValue.accession = accession;
            return ((Dravonor.Synapse.RadPortal.RadPortalCustomField.CustomFieldServiceSoap)(this)).GetCustomFieldDefinitions(inValue).GetCustomFieldDefinitionsResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<Dravonor.Synapse.RadPortal.RadPortalCustomField.GetCustomFieldDefinitionsResponse> Dravonor.Synapse.RadPortal.RadPortalCustomField.CustomFieldServiceSoap.GetCustomFieldDefinitionsAsync(Dravonor.Synapse.RadPortal.RadPortalCustomField.GetCustomFieldDefinitionsRequest request) {
            return base.Channel.GetCustomFieldDefinitionsAsync(request);
        }
        
        public System.Threading.Tasks.Task<Dravonor.Synapse.RadPortal.RadPortalCustomField.GetCustomFieldDefinitionsResponse> GetCustomFieldDefinitionsAsync(Dravonor.Synapse.RadPortal.RadPortalCustomField.AuthHeader AuthHeader, string site, string accession) {
            Dravonor.Synapse.RadPortal.RadPortalCustomField.GetCustomFieldDefinitionsRequest inValue = new Dravonor.Synapse.RadPortal.RadPortalCustomField.GetCustomFieldDefinitionsRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.site = site;
            inValue.accession = accession;
            return ((Dravonor.Synapse.RadPortal.RadPortalCustomField.CustomFieldServiceSoap)(this)).GetCustomFieldDefinitionsAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        Dravonor.Synapse.RadPortal.RadPortalCustomField.SetOrderCustomFieldResponse Dravonor.Synapse.RadPortal.RadPortalCustomField.CustomFieldServiceSoap.SetOrderCustomField(Dravonor.Synapse.RadPortal.RadPortalCustomField.SetOrderCustomFieldRequest request) {
            return base.Channel.SetOrderCustomField(request);
        }
        
        public void SetOrderCustomField(Dravonor.Synapse.RadPortal.RadPortalCustomField.AuthHeader AuthHeader, int orderID, int definitionID, string value) {
            Dravonor.Synapse.RadPortal.RadPortalCustomField.SetOrderCustomFieldRequest inValue = new Dravonor.Synapse.RadPortal.RadPortalCustomField.SetOrderCustomFieldRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.orderID = orderID;
            inValue.definitionID = definitionID;
            inValue.value = value;
            ((Dravonor.Synapse.RadPortal.RadPortalCustomField.CustomFieldServiceSoap)(this)).SetOrderCustomField(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<Dravonor.Synapse.RadPortal.RadPortalCustomField.SetOrderCustomFieldResponse> Dravonor.Synapse.RadPortal.RadPortalCustomField.CustomFieldServiceSoap.SetOrderCustomFieldAsync(Dravonor.Synapse.RadPortal.RadPortalCustomField.SetOrderCustomFieldRequest request) {
            return base.Channel.SetOrderCustomFieldAsync(request);
        }
        
        public System.Threading.Tasks.Task<Dravonor.Synapse.RadPortal.RadPortalCustomField.SetOrderCustomFieldResponse> SetOrderCustomFieldAsync(Dravonor.Synapse.RadPortal.RadPortalCustomField.AuthHeader AuthHeader, int orderID, int definitionID, string value) {
            Dravonor.Synapse.RadPortal.RadPortalCustomField.SetOrderCustomFieldRequest inValue = new Dravonor.Synapse.RadPortal.RadPortalCustomField.SetOrderCustomFieldRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.orderID = orderID;
            inValue.definitionID = definitionID;
            inValue.value = value;
            return ((Dravonor.Synapse.RadPortal.RadPortalCustomField.CustomFieldServiceSoap)(this)).SetOrderCustomFieldAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        Dravonor.Synapse.RadPortal.RadPortalCustomField.SetOrderCustomFieldByNameResponse Dravonor.Synapse.RadPortal.RadPortalCustomField.CustomFieldServiceSoap.SetOrderCustomFieldByName(Dravonor.Synapse.RadPortal.RadPortalCustomField.SetOrderCustomFieldByNameRequest request) {
            return base.Channel.SetOrderCustomFieldByName(request);
        }
        
        public void SetOrderCustomFieldByName(Dravonor.Synapse.RadPortal.RadPortalCustomField.AuthHeader AuthHeader, int orderID, string name, string value) {
            Dravonor.Synapse.RadPortal.RadPortalCustomField.SetOrderCustomFieldByNameRequest inValue = new Dravonor.Synapse.RadPortal.RadPortalCustomField.SetOrderCustomFieldByNameRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.orderID = orderID;
            inValue.name = name;
            inValue.value = value;
            ((Dravonor.Synapse.RadPortal.RadPortalCustomField.CustomFieldServiceSoap)(this)).SetOrderCustomFieldByName(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<Dravonor.Synapse.RadPortal.RadPortalCustomField.SetOrderCustomFieldByNameResponse> Dravonor.Synapse.RadPortal.RadPortalCustomField.CustomFieldServiceSoap.SetOrderCustomFieldByNameAsync(Dravonor.Synapse.RadPortal.RadPortalCustomField.SetOrderCustomFieldByNameRequest request) {
            return base.Channel.SetOrderCustomFieldByNameAsync(request);
        }
        
        public System.Threading.Tasks.Task<Dravonor.Synapse.RadPortal.RadPortalCustomField.SetOrderCustomFieldByNameResponse> SetOrderCustomFieldByNameAsync(Dravonor.Synapse.RadPortal.RadPortalCustomField.AuthHeader AuthHeader, int orderID, string name, string value) {
            Dravonor.Synapse.RadPortal.RadPortalCustomField.SetOrderCustomFieldByNameRequest inValue = new Dravonor.Synapse.RadPortal.RadPortalCustomField.SetOrderCustomFieldByNameRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.orderID = orderID;
            inValue.name = name;
            inValue.value = value;
            return ((Dravonor.Synapse.RadPortal.RadPortalCustomField.CustomFieldServiceSoap)(this)).SetOrderCustomFieldByNameAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        Dravonor.Synapse.RadPortal.RadPortalCustomField.SetReportCustomFieldResponse Dravonor.Synapse.RadPortal.RadPortalCustomField.CustomFieldServiceSoap.SetReportCustomField(Dravonor.Synapse.RadPortal.RadPortalCustomField.SetReportCustomFieldRequest request) {
            return base.Channel.SetReportCustomField(request);
        }
        
        public void SetReportCustomField(Dravonor.Synapse.RadPortal.RadPortalCustomField.AuthHeader AuthHeader, int reportID, int definitionID, string value, bool merge) {
            Dravonor.Synapse.RadPortal.RadPortalCustomField.SetReportCustomFieldRequest inValue = new Dravonor.Synapse.RadPortal.RadPortalCustomField.SetReportCustomFieldRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.reportID = reportID;
            inValue.definitionID = definitionID;
            inValue.value = value;
            inValue.merge = merge;
            ((Dravonor.Synapse.RadPortal.RadPortalCustomField.CustomFieldServiceSoap)(this)).SetReportCustomField(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<Dravonor.Synapse.RadPortal.RadPortalCustomField.SetReportCustomFieldResponse> Dravonor.Synapse.RadPortal.RadPortalCustomField.CustomFieldServiceSoap.SetReportCustomFieldAsync(Dravonor.Synapse.RadPortal.RadPortalCustomField.SetReportCustomFieldRequest request) {
            return base.Channel.SetReportCustomFieldAsync(request);
        }
        
        public System.Threading.Tasks.Task<Dravonor.Synapse.RadPortal.RadPortalCustomField.SetReportCustomFieldResponse> SetReportCustomFieldAsync(Dravonor.Synapse.RadPortal.RadPortalCustomField.AuthHeader AuthHeader, int reportID, int definitionID, string value, bool merge) {
            Dravonor.Synapse.RadPortal.RadPortalCustomField.SetReportCustomFieldRequest inValue = new Dravonor.Synapse.RadPortal.RadPortalCustomField.SetReportCustomFieldRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.reportID = reportID;
            inValue.definitionID = definitionID;
            inValue.value = value;
            inValue.merge = merge;
            return ((Dravonor.Synapse.RadPortal.RadPortalCustomField.CustomFieldServiceSoap)(this)).SetReportCustomFieldAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        Dravonor.Synapse.RadPortal.RadPortalCustomField.SetReportCustomFieldByNameResponse Dravonor.Synapse.RadPortal.RadPortalCustomField.CustomFieldServiceSoap.SetReportCustomFieldByName(Dravonor.Synapse.RadPortal.RadPortalCustomField.SetReportCustomFieldByNameRequest request) {
            return base.Channel.SetReportCustomFieldByName(request);
        }
        
        public void SetReportCustomFieldByName(Dravonor.Synapse.RadPortal.RadPortalCustomField.AuthHeader AuthHeader, int reportID, string name, string value, bool merge) {
            Dravonor.Synapse.RadPortal.RadPortalCustomField.SetReportCustomFieldByNameRequest inValue = new Dravonor.Synapse.RadPortal.RadPortalCustomField.SetReportCustomFieldByNameRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.reportID = reportID;
            inValue.name = name;
            inValue.value = value;
            inValue.merge = merge;
            ((Dravonor.Synapse.RadPortal.RadPortalCustomField.CustomFieldServiceSoap)(this)).SetReportCustomFieldByName(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<Dravonor.Synapse.RadPortal.RadPortalCustomField.SetReportCustomFieldByNameResponse> Dravonor.Synapse.RadPortal.RadPortalCustomField.CustomFieldServiceSoap.SetReportCustomFieldByNameAsync(Dravonor.Synapse.RadPortal.RadPortalCustomField.SetReportCustomFieldByNameRequest request) {
            return base.Channel.SetReportCustomFieldByNameAsync(request);
        }
        
        public System.Threading.Tasks.Task<Dravonor.Synapse.RadPortal.RadPortalCustomField.SetReportCustomFieldByNameResponse> SetReportCustomFieldByNameAsync(Dravonor.Synapse.RadPortal.RadPortalCustomField.AuthHeader AuthHeader, int reportID, string name, string value, bool merge) {
            Dravonor.Synapse.RadPortal.RadPortalCustomField.SetReportCustomFieldByNameRequest inValue = new Dravonor.Synapse.RadPortal.RadPortalCustomField.SetReportCustomFieldByNameRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.reportID = reportID;
            inValue.name = name;
            inValue.value = value;
            inValue.merge = merge;
            return ((Dravonor.Synapse.RadPortal.RadPortalCustomField.CustomFieldServiceSoap)(this)).SetReportCustomFieldByNameAsync(inValue);
        }
    }
}
