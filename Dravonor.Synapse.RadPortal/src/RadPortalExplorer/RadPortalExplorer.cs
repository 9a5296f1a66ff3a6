namespace Dravonor.Synapse.RadPortal.RadPortalExplorer {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="SearchByPatientIdentifierEx", WrapperNamespace="http://nuance.com/commissure/webservices/explorer/2010/06", IsWrapped=true)]
    public class SearchByPatientIdentifierExRequest {
        
        [System.ServiceModel.MessageHeaderAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06")]
        public AuthHeader AuthHeader;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=0)]
        public string site;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=1)]
        public string identifier;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=2)]
        public string sort;
        
        public SearchByPatientIdentifierExRequest() {
        }
        
        public SearchByPatientIdentifierExRequest(AuthHeader AuthHeader, string site, string identifier, string sort) {
            this.AuthHeader = AuthHeader;
            this.site = site;
            this.identifier = identifier;
            this.sort = sort;
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="SearchByPatientName", WrapperNamespace="http://nuance.com/commissure/webservices/explorer/2010/06", IsWrapped=true)]
    public class SearchByPatientNameRequest {
        
        [System.ServiceModel.MessageHeaderAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06")]
        public AuthHeader AuthHeader;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=0)]
        public string site;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=1)]
        public string lastName;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=2)]
        public string sort;
        
        public SearchByPatientNameRequest() {
        }
        
        public SearchByPatientNameRequest(AuthHeader AuthHeader, string site, string lastName, string sort) {
            this.AuthHeader = AuthHeader;
            this.site = site;
            this.lastName = lastName;
            this.sort = sort;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="SearchByPatientNameEx", WrapperNamespace="http://nuance.com/commissure/webservices/explorer/2010/06", IsWrapped=true)]
    public class SearchByPatientNameExRequest {
        
        [System.ServiceModel.MessageHeaderAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06")]
        public AuthHeader AuthHeader;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=0)]
        public string site;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=1)]
        public string lastName;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=2)]
        public string sort;
        
        public SearchByPatientNameExRequest() {
        }
        
        public SearchByPatientNameExRequest(AuthHeader AuthHeader, string site, string lastName, string sort) {
            this.AuthHeader = AuthHeader;
            this.site = site;
            this.lastName = lastName;
            this.sort = sort;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="ViewWorklist", WrapperNamespace="http://nuance.com/commissure/webservices/explorer/2010/06", IsWrapped=true)]
    public class ViewWorklistRequest {
        
        [System.ServiceModel.MessageHeaderAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06")]
        public AuthHeader AuthHeader;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=0)]
        public string name;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=1)]
        public string sort;
        
        public ViewWorklistRequest() {
        }
        
        public ViewWorklistRequest(AuthHeader AuthHeader, string name, string sort) {
            this.AuthHeader = AuthHeader;
            this.name = name;
            this.sort = sort;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="ViewWorklistEx", WrapperNamespace="http://nuance.com/commissure/webservices/explorer/2010/06", IsWrapped=true)]
    public class ViewWorklistExRequest {
        
        [System.ServiceModel.MessageHeaderAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06")]
        public AuthHeader AuthHeader;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=0)]
        public string name;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=1)]
        public string sort;
        
        public ViewWorklistExRequest() {
        }
        
        public ViewWorklistExRequest(AuthHeader AuthHeader, string name, string sort) {
            this.AuthHeader = AuthHeader;
            this.name = name;
            this.sort = sort;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="BrowseOrders", WrapperNamespace="http://nuance.com/commissure/webservices/explorer/2010/06", IsWrapped=true)]
    public class BrowseOrdersRequest {
        
        [System.ServiceModel.MessageHeaderAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06")]
        public AuthHeader AuthHeader;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=0)]
        public string site;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=1)]
        public TimeFrame timeFrame;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=2)]
        public BrowseOrderStatus orderStatus;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=3)]
        public BrowseReportStatus reportStatus;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=4)]
        public BrowseTransferStatus transferStatus;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=5)]
        public BrowseLocking locking;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=6)]
        public BrowsePatientClass patientClass;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=7)]
        public AgeRange patientAge;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=8)]
        public int accountID;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=9)]
        public int siteSectionID;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=10)]
        public int siteOrderingPhysicianID;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=11)]
        public int siteLocationID;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=12)]
        public string sort;
        
        public BrowseOrdersRequest() {
        }
        
        public BrowseOrdersRequest(AuthHeader AuthHeader, string site, TimeFrame timeFrame, BrowseOrderStatus orderStatus, BrowseReportStatus reportStatus, BrowseTransferStatus transferStatus, BrowseLocking locking, BrowsePatientClass patientClass, AgeRange patientAge, int accountID, int siteSectionID, int siteOrderingPhysicianID, int siteLocationID, string sort) {
            this.AuthHeader = AuthHeader;
            this.site = site;
            this.timeFrame = timeFrame;
            this.orderStatus = orderStatus;
            this.reportStatus = reportStatus;
            this.transferStatus = transferStatus;
            this.locking = locking;
            this.patientClass = patientClass;
            this.patientAge = patientAge;
            this.accountID = accountID;
            this.siteSectionID = siteSectionID;
            this.siteOrderingPhysicianID = siteOrderingPhysicianID;
            this.siteLocationID = siteLocationID;
            this.sort = sort;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="BrowseOrdersEx", WrapperNamespace="http://nuance.com/commissure/webservices/explorer/2010/06", IsWrapped=true)]
    public class BrowseOrdersExRequest {
        
        [System.ServiceModel.MessageHeaderAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06")]
        public AuthHeader AuthHeader;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=0)]
        public string site;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=1)]
        public TimeFrame timeFrame;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=2)]
        public BrowseOrderStatus orderStatus;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=3)]
        public BrowseReportStatus reportStatus;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=4)]
        public BrowseTransferStatus transferStatus;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=5)]
        public BrowseLocking locking;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=6)]
        public BrowsePatientClass patientClass;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=7)]
        public AgeRange patientAge;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=8)]
        public int accountID;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=9)]
        public int siteSectionID;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=10)]
        public int siteOrderingPhysicianID;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=11)]
        public int siteLocationID;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=12)]
        public string sort;
        
        public BrowseOrdersExRequest() {
        }
        
        public BrowseOrdersExRequest(AuthHeader AuthHeader, string site, TimeFrame timeFrame, BrowseOrderStatus orderStatus, BrowseReportStatus reportStatus, BrowseTransferStatus transferStatus, BrowseLocking locking, BrowsePatientClass patientClass, AgeRange patientAge, int accountID, int siteSectionID, int siteOrderingPhysicianID, int siteLocationID, string sort) {
            this.AuthHeader = AuthHeader;
            this.site = site;
            this.timeFrame = timeFrame;
            this.orderStatus = orderStatus;
            this.reportStatus = reportStatus;
            this.transferStatus = transferStatus;
            this.locking = locking;
            this.patientClass = patientClass;
            this.patientAge = patientAge;
            this.accountID = accountID;
            this.siteSectionID = siteSectionID;
            this.siteOrderingPhysicianID = siteOrderingPhysicianID;
            this.siteLocationID = siteLocationID;
            this.sort = sort;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="GetSigningQueue", WrapperNamespace="http://nuance.com/commissure/webservices/explorer/2010/06", IsWrapped=true)]
    public class GetSigningQueueRequest {
        
        [System.ServiceModel.MessageHeaderAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06")]
        public AuthHeader AuthHeader;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=0)]
        public int accountID;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=1)]
        public string sort;
        
        public GetSigningQueueRequest() {
        }
        
        public GetSigningQueueRequest(AuthHeader AuthHeader, int accountID, string sort) {
            this.AuthHeader = AuthHeader;
            this.accountID = accountID;
            this.sort = sort;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="GetSigningQueueEx", WrapperNamespace="http://nuance.com/commissure/webservices/explorer/2010/06", IsWrapped=true)]
    public class GetSigningQueueExRequest {
        
        [System.ServiceModel.MessageHeaderAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06")]
        public AuthHeader AuthHeader;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=0)]
        public int accountID;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=1)]
        public string sort;
        
        public GetSigningQueueExRequest() {
        }
        
        public GetSigningQueueExRequest(AuthHeader AuthHeader, int accountID, string sort) {
            this.AuthHeader = AuthHeader;
            this.accountID = accountID;
            this.sort = sort;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="GetSigningQueueCount", WrapperNamespace="http://nuance.com/commissure/webservices/explorer/2010/06", IsWrapped=true)]
    public class GetSigningQueueCountRequest {
        
        [System.ServiceModel.MessageHeaderAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06")]
        public AuthHeader AuthHeader;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=0)]
        public int accountID;
        
        public GetSigningQueueCountRequest() {
        }
        
        public GetSigningQueueCountRequest(AuthHeader AuthHeader, int accountID) {
            this.AuthHeader = AuthHeader;
            this.accountID = accountID;
        }
    }
}
