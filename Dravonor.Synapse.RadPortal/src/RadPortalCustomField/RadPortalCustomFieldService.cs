namespace Dravonor.Synapse.RadPortal.RadPortalCustomField {
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Xml.Serialization;
    using System;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.2102.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://nuance.com/commissure/webservices/customfield/2008/06")]
    public class AuthHeader : object, System.ComponentModel.INotifyPropertyChanged {
        
        private int systemIDField;
        
        private string accessCodeField;
        
        private string usernameField;
        
        private string passwordField;
        
        private System.Xml.XmlAttribute[] anyAttrField;
        
        [System.Xml.Serialization.XmlElementAttribute(Order=0)]
        public int SystemID {
            get {
                return this.systemIDField;
            }
            set {
                this.systemIDField = value;
                this.RaisePropertyChanged("SystemID");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=1)]
        public string AccessCode {
            get {
                return this.accessCodeField;
            }
            set {
                this.accessCodeField = value;
                this.RaisePropertyChanged("AccessCode");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=2)]
        public string Username {
            get {
                return this.usernameField;
            }
            set {
                this.usernameField = value;
                this.RaisePropertyChanged("Username");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=3)]
        public string Password {
            get {
                return this.passwordField;
            }
            set {
                this.passwordField = value;
                this.RaisePropertyChanged("Password");
            }
        }
        
        [System.Xml.Serialization.XmlAnyAttributeAttribute()]
        public System.Xml.XmlAttribute[] AnyAttr {
            get {
                return this.anyAttrField;
            }
            set {
                this.anyAttrField = value;
                this.RaisePropertyChanged("AnyAttr");
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.2102.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://nuance.com/commissure/webservices/customfield/2008/06")]
    public class CustomFieldDefinition : object, System.ComponentModel.INotifyPropertyChanged {
        
        private int definitionIDField;
        
        private string siteField;
        
        private string nameField;
        
        private string typeField;
        
        private string descriptionField;
        
        private bool isRequiredField;
        
        private string[] choicesField;
        
        [System.Xml.Serialization.XmlElementAttribute(Order=0)]
        public int DefinitionID {
            get {
                return this.definitionIDField;
            }
            set {
                this.definitionIDField = value;
                this.RaisePropertyChanged("DefinitionID");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=1)]
        public string Site {
            get {
                return this.siteField;
            }
            set {
                this.siteField = value;
                this.RaisePropertyChanged("Site");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=2)]
        public string Name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
                this.RaisePropertyChanged("Name");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=3)]
        public string Type {
            get {
                return this.typeField;
            }
            set {
                this.typeField = value;
                this.RaisePropertyChanged("Type");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=4)]
        public string Description {
            get {
                return this.descriptionField;
            }
            set {
                this.descriptionField = value;
                this.RaisePropertyChanged("Description");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=5)]
        public bool IsRequired {
            get {
                return this.isRequiredField;
            }
            set {
                this.isRequiredField = value;
                this.RaisePropertyChanged("IsRequired");
            }
        }
        
        [System.Xml.Serialization.XmlArrayAttribute(Order=6)]
        public string[] Choices {
            get {
                return this.choicesField;
            }
            set {
                this.choicesField = value;
                this.RaisePropertyChanged("Choices");
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="GetCustomFieldDefinitions", WrapperNamespace="http://nuance.com/commissure/webservices/customfield/2008/06", IsWrapped=true)]
    public class GetCustomFieldDefinitionsRequest {
        
        [System.ServiceModel.MessageHeaderAttribute(Namespace="http://nuance.com/commissure/webservices/customfield/2008/06")]
        public Dravonor.Synapse.RadPortal.RadPortalCustomField.AuthHeader AuthHeader;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/customfield/2008/06", Order=0)]
        public string site;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/customfield/2008/06", Order=1)]
        public string accession;
        
        public GetCustomFieldDefinitionsRequest() {
        }
        
        public GetCustomFieldDefinitionsRequest(Dravonor.Synapse.RadPortal.RadPortalCustomField.AuthHeader AuthHeader, string site, string accession) {
            this.AuthHeader = AuthHeader;
            this.site = site;
            this.accession = accession;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="GetCustomFieldDefinitionsResponse", WrapperNamespace="http://nuance.com/commissure/webservices/customfield/2008/06", IsWrapped=true)]
    public class GetCustomFieldDefinitionsResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/customfield/2008/06", Order=0)]
        public Dravonor.Synapse.RadPortal.RadPortalCustomField.CustomFieldDefinition[] GetCustomFieldDefinitionsResult;
        
        public GetCustomFieldDefinitionsResponse() {
        }
        
        public GetCustomFieldDefinitionsResponse(Dravonor.Synapse.RadPortal.RadPortalCustomField.CustomFieldDefinition[] GetCustomFieldDefinitionsResult) {
            this.GetCustomFieldDefinitionsResult = GetCustomFieldDefinitionsResult;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="SetOrderCustomField", WrapperNamespace="http://nuance.com/commissure/webservices/customfield/2008/06", IsWrapped=true)]
    public class SetOrderCustomFieldRequest {
        
        [System.ServiceModel.MessageHeaderAttribute(Namespace="http://nuance.com/commissure/webservices/customfield/2008/06")]
        public Dravonor.Synapse.RadPortal.RadPortalCustomField.AuthHeader AuthHeader;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/customfield/2008/06", Order=0)]
        public int orderID;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/customfield/2008/06", Order=1)]
        public int definitionID;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/customfield/2008/06", Order=2)]
        public string value;
        
        public SetOrderCustomFieldRequest() {
        }
        
        public SetOrderCustomFieldRequest(Dravonor.Synapse.RadPortal.RadPortalCustomField.AuthHeader AuthHeader, int orderID, int definitionID, string value) {
            this.AuthHeader = AuthHeader;
            this.orderID = orderID;
            this.definitionID = definitionID;
            this.value = value;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="SetOrderCustomFieldResponse", WrapperNamespace="http://nuance.com/commissure/webservices/customfield/2008/06", IsWrapped=true)]
    public class SetOrderCustomFieldResponse {
        
        public SetOrderCustomFieldResponse() {
        }
    }
}
