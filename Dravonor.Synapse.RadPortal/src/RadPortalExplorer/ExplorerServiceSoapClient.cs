namespace Dravonor.Synapse.RadPortal.RadPortalExplorer {
    using System.Diagnostics;
    using System.ServiceModel;
    using System.Threading.Tasks;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class ExplorerServiceSoapClient : System.ServiceModel.ClientBase<ExplorerServiceSoap>, ExplorerServiceSoap {
        
        public ExplorerServiceSoapClient() {
        }
        
        public ExplorerServiceSoapClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public ExplorerServiceSoapClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public ExplorerServiceSoapClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public ExplorerServiceSoapClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        Dravonor.Synapse.RadPortal.RadPortalExplorer.SearchByAccessionResponse Dravonor.Synapse.RadPortal.RadPortalExplorer.ExplorerServiceSoap.SearchByAccession(Dravonor.Synapse.RadPortal.RadPortalExplorer.SearchByAccessionRequest request) {
            return base.Channel.SearchByAccession(request);
        }
        
        public Dravonor.Synapse.RadPortal.RadPortalExplorer.OrderData[] SearchByAccession(Dravonor.Synapse.RadPortal.RadPortalExplorer.AuthHeader AuthHeader, string site, string accessions, string sort) {
            Dravonor.Synapse.RadPortal.RadPortalExplorer.SearchByAccessionRequest inValue = new Dravonor.Synapse.RadPortal.RadPortalExplorer.SearchByAccessionRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.site = site;
            inValue.accessions = accessions;
            inValue.sort = sort;
            Dravonor.Synapse.RadPortal.RadPortalExplorer.SearchByAccessionResponse retVal = ((Dravonor.Synapse.RadPortal.RadPortalExplorer.ExplorerServiceSoap)(this)).SearchByAccession(inValue);
            return retVal.SearchByAccessionResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<Dravonor.Synapse.RadPortal.RadPortalExplorer.SearchByAccessionResponse> Dravonor.Synapse.RadPortal.RadPortalExplorer.ExplorerServiceSoap.SearchByAccessionAsync(Dravonor.Synapse.RadPortal.RadPortalExplorer.SearchByAccessionRequest request) {
            return base.Channel.SearchByAccessionAsync(request);
        }
        
        public System.Threading.Tasks.Task<Dravonor.Synapse.RadPortal.RadPortalExplorer.SearchByAccessionResponse> SearchByAccessionAsync(Dravonor.Synapse.RadPortal.RadPortalExplorer.AuthHeader AuthHeader, string site, string accessions, string sort) {
            Dravonor.Synapse.RadPortal.RadPortalExplorer.SearchByAccessionRequest inValue = new Dravonor.Synapse.RadPortal.RadPortalExplorer.SearchByAccessionRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.site = site;
            inValue.accessions = accessions;
            inValue.sort = sort;
            return ((Dravonor.Synapse.RadPortal.RadPortalExplorer.ExplorerServiceSoap)(this)).SearchByAccessionAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        Dravonor.Synapse.RadPortal.RadPortalExplorer.SearchByAccessionExResponse Dravonor.Synapse.RadPortal.RadPortalExplorer.ExplorerServiceSoap.SearchByAccessionEx(Dravonor.Synapse.RadPortal.RadPortalExplorer.SearchByAccessionExRequest request) {
            return base.Channel.SearchByAccessionEx(request);
        }
        
        public Dravonor.Synapse.RadPortal.RadPortalExplorer.OrderDataEx[] SearchByAccessionEx(Dravonor.Synapse.RadPortal.RadPortalExplorer.AuthHeader AuthHeader, string site, string accessions, string sort) {
            Dravonor.Synapse.RadPortal.RadPortalExplorer.SearchByAccessionExRequest inValue = new Dravonor.Synapse.RadPortal.RadPortalExplorer.SearchByAccessionExRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.site = site;
            inValue.accessions = accessions;
            inValue.sort = sort;
            Dravonor.Synapse.RadPortal.RadPortalExplorer.SearchByAccessionExResponse retVal = ((Dravonor.Synapse.RadPortal.RadPortalExplorer.ExplorerServiceSoap)(this)).SearchByAccessionEx(inValue);
            return retVal.SearchByAccessionExResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<Dravonor.Synapse.RadPortal.RadPortalExplorer.SearchByAccessionExResponse> Dravonor.Synapse.RadPortal.RadPortalExplorer.ExplorerServiceSoap.SearchByAccessionExAsync(Dravonor.Synapse.RadPortal.RadPortalExplorer.SearchByAccessionExRequest request) {
            return base.Channel.SearchByAccessionExAsync(request);
        }
        
        public System.Threading.Tasks.Task<Dravonor.Synapse.RadPortal.RadPortalExplorer.SearchByAccessionExResponse> SearchByAccessionExAsync(Dravonor.Synapse.RadPortal.RadPortalExplorer.AuthHeader AuthHeader, string site, string accessions, string sort) {
            Dravonor.Synapse.RadPortal.RadPortalExplorer.SearchByAccessionExRequest inValue = new Dravonor.Synapse.RadPortal.RadPortalExplorer.SearchByAccessionExRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.site = site;
            inValue.accessions = accessions;
            inValue.sort = sort;
            return ((Dravonor.Synapse.RadPortal.RadPortalExplorer.ExplorerServiceSoap)(this)).SearchByAccessionExAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        Dravonor.Synapse.RadPortal.RadPortalExplorer.SearchByPatientIdentifierResponse Dravonor.Synapse.RadPortal.RadPortalExplorer.ExplorerServiceSoap.SearchByPatientIdentifier(Dravonor.Synapse.RadPortal.RadPortalExplorer.SearchByPatientIdentifierRequest request) {
            return base.Channel.SearchByPatientIdentifier(request);
        }
        
        public Dravonor.Synapse.RadPortal.RadPortalExplorer.OrderData[] SearchByPatientIdentifier(Dravonor.Synapse.RadPortal.RadPortalExplorer.AuthHeader AuthHeader, string site, string identifier, string sort) {
            Dravonor.Synapse.RadPortal.RadPortalExplorer.SearchByPatientIdentifierRequest inValue = new Dravonor.Synapse.RadPortal.RadPortalExplorer.SearchByPatientIdentifierRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.site = site;
            inValue.identifier = identifier;
            inValue.sort = sort;
            Dravonor.Synapse.RadPortal.RadPortalExplorer.SearchByPatientIdentifierResponse retVal = ((Dravonor.Synapse.RadPortal.RadPortalExplorer.ExplorerServiceSoap)(this)).SearchByPatientIdentifier(inValue);
            return retVal.SearchByPatientIdentifierResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<Dravonor.Synapse.RadPortal.RadPortalExplorer.SearchByPatientIdentifierResponse> Dravonor.Synapse.RadPortal.RadPortalExplorer.ExplorerServiceSoap.SearchByPatientIdentifierAsync(Dravonor.Synapse.RadPortal.RadPortalExplorer.SearchByPatientIdentifierRequest request) {
            return base.Channel.SearchByPatientIdentifierAsync(request);
        }
        
        public System.Threading.Tasks.Task<Dravonor.Synapse.RadPortal.RadPortalExplorer.SearchByPatientIdentifierResponse> SearchByPatientIdentifierAsync(Dravonor.Synapse.RadPortal.RadPortalExplorer.AuthHeader AuthHeader, string site, string identifier, string sort) {
            Dravonor.Synapse.RadPortal.RadPortalExplorer.SearchByPatientIdentifierRequest inValue = new Dravonor.Synapse.RadPortal.RadPortalExplorer.SearchByPatientIdentifierRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.site = site;
            inValue.identifier = identifier;
            inValue.sort = sort;
            return ((Dravonor.Synapse.RadPortal.RadPortalExplorer.ExplorerServiceSoap)(this)).SearchByPatientIdentifierAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        Dravonor.Synapse.RadPortal.RadPortalExplorer.SearchByPatientIdentifierExResponse Dravonor.Synapse.RadPortal.RadPortalExplorer.ExplorerServiceSoap.SearchByPatientIdentifierEx(Dravonor.Synapse.RadPortal.RadPortalExplorer.SearchByPatientIdentifierExRequest request) {
            return base.Channel.SearchByPatientIdentifierEx(request);
        }
        
        public Dravonor.Synapse.RadPortal.RadPortalExplorer.OrderDataEx[] SearchByPatientIdentifierEx(Dravonor.Synapse.RadPortal.RadPortalExplorer.AuthHeader AuthHeader, string site, string identifier, string sort) {
            Dravonor.Synapse.RadPortal.RadPortalExplorer.SearchByPatientIdentifierExRequest inValue = new Dravonor.Synapse.RadPortal.RadPortalExplorer.SearchByPatientIdentifierExRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.site = site;
            inValue.identifier = identifier;
            inValue.sort = sort;
            Dravonor.Synapse.RadPortal.RadPortalExplorer.SearchByPatientIdentifierExResponse retVal = ((Dravonor.Synapse.RadPortal.RadPortalExplorer.ExplorerServiceSoap)(this)).SearchByPatientIdentifierEx(inValue);
            return retVal.SearchByPatientIdentifierExResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<Dravonor.Synapse.RadPortal.RadPortalExplorer.SearchByPatientIdentifierExResponse> Dravonor.Synapse.RadPortal.RadPortalExplorer.ExplorerServiceSoap.SearchByPatientIdentifierExAsync(Dravonor.Synapse.RadPortal.RadPortalExplorer.SearchByPatientIdentifierExRequest request) {
            return base.Channel.SearchByPatientIdentifierExAsync(request);
        }
        
        public System.Threading.Tasks.Task<Dravonor.Synapse.RadPortal.RadPortalExplorer.SearchByPatientIdentifierExResponse> SearchByPatientIdentifierExAsync(Dravonor.Synapse.RadPortal.RadPortalExplorer.AuthHeader AuthHeader, string site, string identifier, string sort) {
            Dravonor.Synapse.RadPortal.RadPortalExplorer.SearchByPatientIdentifierExRequest inValue = new Dravonor.Synapse.RadPortal.RadPortalExplorer.SearchByPatientIdentifierExRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.site = site;
            inValue.identifier = identifier;
            inValue.sort = sort;
            return ((Dravonor.Synapse.RadPortal.RadPortalExplorer.ExplorerServiceSoap)(this)).SearchByPatientIdentifierExAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        Dravonor.Synapse.RadPortal.RadPortalExplorer.SearchByPatientNameResponse Dravonor.Synapse.RadPortal.RadPortalExplorer.ExplorerServiceSoap.SearchByPatientName(Dravonor.Synapse.RadPortal.RadPortalExplorer.SearchByPatientNameRequest request) {
            return base.Channel.SearchByPatientName(request);
        }
        
        public Dravonor.Synapse.RadPortal.RadPortalExplorer.OrderData[] SearchByPatientName(Dravonor.Synapse.RadPortal.RadPortalExplorer.AuthHeader AuthHeader, string site, string lastName, string sort) {
            Dravonor.Synapse.RadPortal.RadPortalExplorer.SearchByPatientNameRequest inValue = new Dravonor.Synapse.RadPortal.RadPortalExplorer.SearchByPatientNameRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.site = site;
            inValue.lastName = lastName;
            inValue.sort = sort;
            Dravonor.Synapse.RadPortal.RadPortalExplorer.SearchByPatientNameResponse retVal = ((Dravonor.Synapse.RadPortal.RadPortalExplorer.ExplorerServiceSoap)(this)).SearchByPatientName(inValue);
            return retVal.SearchByPatientNameResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<Dravonor.Synapse.RadPortal.RadPortalExplorer.SearchByPatientNameResponse> Dravonor.Synapse.RadPortal.RadPortalExplorer.ExplorerServiceSoap.SearchByPatientNameAsync(Dravonor.Synapse.RadPortal.RadPortalExplorer.SearchByPatientNameRequest request) {
            return base.Channel.SearchByPatientNameAsync(request);
        }
        
        public System.Threading.Tasks.Task<Dravonor.Synapse.RadPortal.RadPortalExplorer.SearchByPatientNameResponse> SearchByPatientNameAsync(Dravonor.Synapse.RadPortal.RadPortalExplorer.AuthHeader AuthHeader, string site, string lastName, string sort) {
            Dravonor.Synapse.RadPortal.RadPortalExplorer.SearchByPatientNameRequest inValue = new Dravonor.Synapse.RadPortal.RadPortalExplorer.SearchByPatientNameRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.site = site;
            inValue.lastName = lastName;
            inValue.sort = sort;
            return ((Dravonor.Synapse.RadPortal.RadPortalExplorer.ExplorerServiceSoap)(this)).SearchByPatientNameAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        Dravonor.Synapse.RadPortal.RadPortalExplorer.SearchByPatientNameExResponse Dravonor.Synapse.RadPortal.RadPortalExplorer.ExplorerServiceSoap.SearchByPatientNameEx(Dravonor.Synapse.RadPortal.RadPortalExplorer.SearchByPatientNameExRequest request) {
            return base.Channel.SearchByPatientNameEx(request);
        }
        
        public Dravonor.Synapse.RadPortal.RadPortalExplorer.OrderDataEx[] SearchByPatientNameEx(Dravonor.Synapse.RadPortal.RadPortalExplorer.AuthHeader AuthHeader, string site, string lastName, string sort) {
            Dravonor.Synapse.RadPortal.RadPortalExplorer.SearchByPatientNameExRequest inValue = new Dravonor.Synapse.RadPortal.RadPortalExplorer.SearchByPatientNameExRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.site = site;
            inValue.lastName = lastName;
            inValue.sort = sort;
            Dravonor.Synapse.RadPortal.RadPortalExplorer.SearchByPatientNameExResponse retVal = ((Dravonor.Synapse.RadPortal.RadPortalExplorer.ExplorerServiceSoap)(this)).SearchByPatientNameEx(inValue);
            return retVal.SearchByPatientNameExResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<Dravonor.Synapse.RadPortal.RadPortalExplorer.SearchByPatientNameExResponse> Dravonor.Synapse.RadPortal.RadPortalExplorer.ExplorerServiceSoap.SearchByPatientNameExAsync(Dravonor.Synapse.RadPortal.RadPortalExplorer.SearchByPatientNameExRequest request) {
            return base.Channel.SearchByPatientNameExAsync(request);
        }
        
        public System.Threading.Tasks.Task<Dravonor.Synapse.RadPortal.RadPortalExplorer.SearchByPatientNameExResponse> SearchByPatientNameExAsync(Dravonor.Synapse.RadPortal.RadPortalExplorer.AuthHeader AuthHeader, string site, string lastName, string sort) {
            Dravonor.Synapse.RadPortal.RadPortalExplorer.SearchByPatientNameExRequest inValue = new Dravonor.Synapse.RadPortal.RadPortalExplorer.SearchByPatientNameExRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.site = site;
            inValue.lastName = lastName;
            inValue.sort = sort;
            return ((Dravonor.Synapse.RadPortal.RadPortalExplorer.ExplorerServiceSoap)(this)).SearchByPatientNameExAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        Dravonor.Synapse.RadPortal.RadPortalExplorer.ViewWorklistResponse Dravonor.Synapse.RadPortal.RadPortalExplorer.ExplorerServiceSoap.ViewWorklist(Dravonor.Synapse.RadPortal.RadPortalExplorer.ViewWorklistRequest request) {
            return base.Channel.ViewWorklist(request);
        }
        
        public Dravonor.Synapse.RadPortal.RadPortalExplorer.OrderData[] ViewWorklist(Dravonor.Synapse.RadPortal.RadPortalExplorer.AuthHeader AuthHeader, string name, string sort) {
            Dravonor.Synapse.RadPortal.RadPortalExplorer.ViewWorklistRequest inValue = new Dravonor.Synapse.RadPortal.RadPortalExplorer.ViewWorklistRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.name = name;
            inValue.sort = sort;
            Dravonor.Synapse.RadPortal.RadPortalExplorer.ViewWorklistResponse retVal = ((Dravonor.Synapse.RadPortal.RadPortalExplorer.ExplorerServiceSoap)(this)).ViewWorklist(inValue);
            return retVal.ViewWorklistResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<Dravonor.Synapse.RadPortal.RadPortalExplorer.ViewWorklistResponse> Dravonor.Synapse.RadPortal.RadPortalExplorer.ExplorerServiceSoap.ViewWorklistAsync(Dravonor.Synapse.RadPortal.RadPortalExplorer.ViewWorklistRequest request) {
            return base.Channel.ViewWorklistAsync(request);
        }
        
        public System.Threading.Tasks.Task<Dravonor.Synapse.RadPortal.RadPortalExplorer.ViewWorklistResponse> ViewWorklistAsync(Dravonor.Synapse.RadPortal.RadPortalExplorer.AuthHeader AuthHeader, string name, string sort) {
            Dravonor.Synapse.RadPortal.RadPortalExplorer.ViewWorklistRequest inValue = new Dravonor.Synapse.RadPortal.RadPortalExplorer.ViewWorklistRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.name = name;
            inValue.sort = sort;
            return ((Dravonor.Synapse.RadPortal.RadPortalExplorer.ExplorerServiceSoap)(this)).ViewWorklistAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        Dravonor.Synapse.RadPortal.RadPortalExplorer.ViewWorklistExResponse Dravonor.Synapse.RadPortal.RadPortalExplorer.ExplorerServiceSoap.ViewWorklistEx(Dravonor.Synapse.RadPortal.RadPortalExplorer.ViewWorklistExRequest request) {
            return base.Channel.ViewWorklistEx(request);
        }
        
        public Dravonor.Synapse.RadPortal.RadPortalExplorer.OrderDataEx[] ViewWorklistEx(Dravonor.Synapse.RadPortal.RadPortalExplorer.AuthHeader AuthHeader, string name, string sort) {
            Dravonor.Synapse.RadPortal.RadPortalExplorer.ViewWorklistExRequest inValue = new Dravonor.Synapse.RadPortal.RadPortalExplorer.ViewWorklistExRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.name = name;
            inValue.sort = sort;
            Dravonor.Synapse.RadPortal.RadPortalExplorer.ViewWorklistExResponse retVal = ((Dravonor.Synapse.RadPortal.RadPortalExplorer.ExplorerServiceSoap)(this)).ViewWorklistEx(inValue);
            return retVal.ViewWorklistExResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<Dravonor.Synapse.RadPortal.RadPortalExplorer.ViewWorklistExResponse> Dravonor.Synapse.RadPortal.RadPortalExplorer.ExplorerServiceSoap.ViewWorklistExAsync(Dravonor.Synapse.RadPortal.RadPortalExplorer.ViewWorklistExRequest request) {
            return base.Channel.ViewWorklistExAsync(request);
        }
        
        public System.Threading.Tasks.Task<Dravonor.Synapse.RadPortal.RadPortalExplorer.ViewWorklistExResponse> ViewWorklistExAsync(Dravonor.Synapse.RadPortal.RadPortalExplorer.AuthHeader AuthHeader, string name, string sort) {
            Dravonor.Synapse.RadPortal.RadPortalExplorer.ViewWorklistExRequest inValue = new Dravonor.Synapse.RadPortal.RadPortalExplorer.ViewWorklistExRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.name = name;
            inValue.sort = sort;
            return ((Dravonor.Synapse.RadPortal.RadPortalExplorer.ExplorerServiceSoap)(this)).ViewWorklistExAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        Dravonor.Synapse.RadPortal.RadPortalExplorer.BrowseOrdersResponse Dravonor.Synapse.RadPortal.RadPortalExplorer.ExplorerServiceSoap.BrowseOrders(Dravonor.Synapse.RadPortal.RadPortalExplorer.BrowseOrdersRequest request) {
            return base.Channel.BrowseOrders(request);
        }
        
        public Dravonor.Synapse.RadPortal.RadPortalExplorer.OrderData[] BrowseOrders(Dravonor.Synapse.RadPortal.RadPortalExplorer.AuthHeader AuthHeader, string site, Dravonor.Synapse.RadPortal.RadPortalExplorer.TimeFrame timeFrame, Dravonor.Synapse.RadPortal.RadPortalExplorer.BrowseOrderStatus orderStatus, Dravonor.Synapse.RadPortal.RadPortalExplorer.BrowseReportStatus reportStatus, Dravonor.Synapse.RadPortal.RadPortalExplorer.BrowseTransferStatus transferStatus, Dravonor.Synapse.RadPortal.RadPortalExplorer.BrowseLocking locking, Dravonor.Synapse.RadPortal.RadPortalExplorer.BrowsePatientClass patientClass, Dravonor.Synapse.RadPortal.RadPortalExplorer.AgeRange patientAge, int accountID, int siteSectionID, int siteOrderingPhysicianID, int siteLocationID, string sort) {
            Dravonor.Synapse.RadPortal.RadPortalExplorer.BrowseOrdersRequest inValue = new Dravonor.Synapse.RadPortal.RadPortalExplorer.BrowseOrdersRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.site = site;
            inValue.timeFrame = timeFrame;
            inValue.orderStatus = orderStatus;
            inValue.reportStatus = reportStatus;
            inValue.transferStatus = transferStatus;
            inValue.locking = locking;
            inValue.patientClass = patientClass;
            inValue.patientAge = patientAge;
            inValue.accountID = accountID;
            inValue.siteSectionID = siteSectionID;
            inValue.siteOrderingPhysicianID = siteOrderingPhysicianID;
            inValue.siteLocationID = siteLocationID;
            inValue.sort = sort;
            Dravonor.Synapse.RadPortal.RadPortalExplorer.BrowseOrdersResponse retVal = ((Dravonor.Synapse.RadPortal.RadPortalExplorer.ExplorerServiceSoap)(this)).BrowseOrders(inValue);
            return retVal.BrowseOrdersResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<Dravonor.Synapse.RadPortal.RadPortalExplorer.BrowseOrdersResponse> Dravonor.Synapse.RadPortal.RadPortalExplorer.ExplorerServiceSoap.BrowseOrdersAsync(Dravonor.Synapse.RadPortal.RadPortalExplorer.BrowseOrdersRequest request) {
            return base.Channel.BrowseOrdersAsync(request);
        }
        
        public System.Threading.Tasks.Task<Dravonor.Synapse.RadPortal.RadPortalExplorer.BrowseOrdersResponse> BrowseOrdersAsync(Dravonor.Synapse.RadPortal.RadPortalExplorer.AuthHeader AuthHeader, string site, Dravonor.Synapse.RadPortal.RadPortalExplorer.TimeFrame timeFrame, Dravonor.Synapse.RadPortal.RadPortalExplorer.BrowseOrderStatus orderStatus, Dravonor.Synapse.RadPortal.RadPortalExplorer.BrowseReportStatus reportStatus, Dravonor.Synapse.RadPortal.RadPortalExplorer.BrowseTransferStatus transferStatus, Dravonor.Synapse.RadPortal.RadPortalExplorer.BrowseLocking locking, Dravonor.Synapse.RadPortal.RadPortalExplorer.BrowsePatientClass patientClass, Dravonor.Synapse.RadPortal.RadPortalExplorer.AgeRange patientAge, int accountID, int siteSectionID, int siteOrderingPhysicianID, int siteLocationID, string sort) {
            Dravonor.Synapse.RadPortal.RadPortalExplorer.BrowseOrdersRequest inValue = new Dravonor.Synapse.RadPortal.RadPortalExplorer.BrowseOrdersRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.site = site;
            inValue.timeFrame = timeFrame;
            inValue.orderStatus = orderStatus;
            inValue.reportStatus = reportStatus;
            inValue.transferStatus = transferStatus;
            inValue.locking = locking;
            inValue.patientClass = patientClass;
            inValue.patientAge = patientAge;
            inValue.accountID = accountID;
            inValue.siteSectionID = siteSectionID;
            inValue.siteOrderingPhysicianID = siteOrderingPhysicianID;
            inValue.siteLocationID = siteLocationID;
            inValue.sort = sort;
            return ((Dravonor.Synapse.RadPortal.RadPortalExplorer.ExplorerServiceSoap)(this)).BrowseOrdersAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        Dravonor.Synapse.RadPortal.RadPortalExplorer.BrowseOrdersExResponse Dravonor.Synapse.RadPortal.RadPortalExplorer.ExplorerServiceSoap.BrowseOrdersEx(Dravonor.Synapse.RadPortal.RadPortalExplorer.BrowseOrdersExRequest request) {
            return base.Channel.BrowseOrdersEx(request);
        }
        
        public Dravonor.Synapse.RadPortal.RadPortalExplorer.OrderDataEx[] BrowseOrdersEx(Dravonor.Synapse.RadPortal.RadPortalExplorer.AuthHeader AuthHeader, string site, Dravonor.Synapse.RadPortal.RadPortalExplorer.TimeFrame timeFrame, Dravonor.Synapse.RadPortal.RadPortalExplorer.BrowseOrderStatus orderStatus, Dravonor.Synapse.RadPortal.RadPortalExplorer.BrowseReportStatus reportStatus, Dravonor.Synapse.RadPortal.RadPortalExplorer.BrowseTransferStatus transferStatus, Dravonor.Synapse.RadPortal.RadPortalExplorer.BrowseLocking locking, Dravonor.Synapse.RadPortal.RadPortalExplorer.BrowsePatientClass patientClass, Dravonor.Synapse.RadPortal.RadPortalExplorer.AgeRange patientAge, int accountID, int siteSectionID, int siteOrderingPhysicianID, int siteLocationID, string sort) {
            Dravonor.Synapse.RadPortal.RadPortalExplorer.BrowseOrdersExRequest inValue = new Dravonor.Synapse.RadPortal.RadPortalExplorer.BrowseOrdersExRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.site = site;
            inValue.timeFrame = timeFrame;
            inValue.orderStatus = orderStatus;
            inValue.reportStatus = reportStatus;
            inValue.transferStatus = transferStatus;
            inValue.locking = locking;
            inValue.patientClass = patientClass;
            inValue.patientAge = patientAge;
            inValue.accountID = accountID;
            inValue.siteSectionID = siteSectionID;
            inValue.siteOrderingPhysicianID = siteOrderingPhysicianID;
            inValue.siteLocationID = siteLocationID;
            inValue.sort = sort;
            Dravonor.Synapse.RadPortal.RadPortalExplorer.BrowseOrdersExResponse retVal = ((Dravonor.Synapse.RadPortal.RadPortalExplorer.ExplorerServiceSoap)(this)).BrowseOrdersEx(inValue);
            return retVal.BrowseOrdersExResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<Dravonor.Synapse.RadPortal.RadPortalExplorer.BrowseOrdersExResponse> Dravonor.Synapse.RadPortal.RadPortalExplorer.ExplorerServiceSoap.BrowseOrdersExAsync(Dravonor.Synapse.RadPortal.RadPortalExplorer.BrowseOrdersExRequest request) {
            return base.Channel.BrowseOrdersExAsync(request);
        }
        
        public System.Threading.Tasks.Task<Dravonor.Synapse.RadPortal.RadPortalExplorer.BrowseOrdersExResponse> BrowseOrdersExAsync(Dravonor.Synapse.RadPortal.RadPortalExplorer.AuthHeader AuthHeader, string site, Dravonor.Synapse.RadPortal.RadPortalExplorer.TimeFrame timeFrame, Dravonor.Synapse.RadPortal.RadPortalExplorer.BrowseOrderStatus orderStatus, Dravonor.Synapse.RadPortal.RadPortalExplorer.BrowseReportStatus reportStatus, Dravonor.Synapse.RadPortal.RadPortalExplorer.BrowseTransferStatus transferStatus, Dravonor.Synapse.RadPortal.RadPortalExplorer.BrowseLocking locking, Dravonor.Synapse.RadPortal.RadPortalExplorer.BrowsePatientClass patientClass, Dravonor.Synapse.RadPortal.RadPortalExplorer.AgeRange patientAge, int accountID, int siteSectionID, int siteOrderingPhysicianID, int siteLocationID, string sort) {
            Dravonor.Synapse.RadPortal.RadPortalExplorer.BrowseOrdersExRequest inValue = new Dravonor.Synapse.RadPortal.RadPortalExplorer.BrowseOrdersExRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.site = site;
            inValue.timeFrame = timeFrame;
            inValue.orderStatus = orderStatus;
            inValue.reportStatus = reportStatus;
            inValue.transferStatus = transferStatus;
            inValue.locking = locking;
            inValue.patientClass = patientClass;
            inValue.patientAge = patientAge;
            inValue.accountID = accountID;
            inValue.siteSectionID = siteSectionID;
            inValue.siteOrderingPhysicianID = siteOrderingPhysicianID;
            inValue.siteLocationID = siteLocationID;
            inValue.sort = sort;
            return ((Dravonor.Synapse.RadPortal.RadPortalExplorer.ExplorerServiceSoap)(this)).BrowseOrdersExAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        Dravonor.Synapse.RadPortal.RadPortalExplorer.GetSigningQueueResponse Dravonor.Synapse.RadPortal.RadPortalExplorer.ExplorerServiceSoap.GetSigningQueue(Dravonor.Synapse.RadPortal.RadPortalExplorer.GetSigningQueueRequest request) {
            return base.Channel.GetSigningQueue(request);
        }
        
        public Dravonor.Synapse.RadPortal.RadPortalExplorer.OrderData[] GetSigningQueue(Dravonor.Synapse.RadPortal.RadPortalExplorer.AuthHeader AuthHeader, int accountID, string sort) {
            Dravonor.Synapse.RadPortal.RadPortalExplorer.GetSigningQueueRequest inValue = new Dravonor.Synapse.RadPortal.RadPortalExplorer.GetSigningQueueRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.accountID = accountID;
            inValue.sort = sort;
            Dravonor.Synapse.RadPortal.RadPortalExplorer.GetSigningQueueResponse retVal = ((Dravonor.Synapse.RadPortal.RadPortalExplorer.ExplorerServiceSoap)(this)).GetSigningQueue(inValue);
            return retVal.GetSigningQueueResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<Dravonor.Synapse.RadPortal.RadPortalExplorer.GetSigningQueueResponse> Dravonor.Synapse.RadPortal.RadPortalExplorer.ExplorerServiceSoap.GetSigningQueueAsync(Dravonor.Synapse.RadPortal.RadPortalExplorer.GetSigningQueueRequest request) {
            return base.Channel.GetSigningQueueAsync(request);
        }
        
        public System.Threading.Tasks.Task<Dravonor.Synapse.RadPortal.RadPortalExplorer.GetSigningQueueResponse> GetSigningQueueAsync(Dravonor.Synapse.RadPortal.RadPortalExplorer.AuthHeader AuthHeader, int accountID, string sort) {
            Dravonor.Synapse.RadPortal.RadPortalExplorer.GetSigningQueueRequest inValue = new Dravonor.Synapse.RadPortal.RadPortalExplorer.GetSigningQueueRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.accountID = accountID;
            inValue.sort = sort;
            return ((Dravonor.Synapse.RadPortal.RadPortalExplorer.ExplorerServiceSoap)(this)).GetSigningQueueAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        Dravonor.Synapse.RadPortal.RadPortalExplorer.GetSigningQueueExResponse Dravonor.Synapse.RadPortal.RadPortalExplorer.ExplorerServiceSoap.GetSigningQueueEx(Dravonor.Synapse.RadPortal.RadPortalExplorer.GetSigningQueueExRequest request) {
            return base.Channel.GetSigningQueueEx(request);
        }
        
        public Dravonor.Synapse.RadPortal.RadPortalExplorer.OrderDataEx[] GetSigningQueueEx(Dravonor.Synapse.RadPortal.RadPortalExplorer.AuthHeader AuthHeader, int accountID, string sort) {
            Dravonor.Synapse.RadPortal.RadPortalExplorer.GetSigningQueueExRequest inValue = new Dravonor.Synapse.RadPortal.RadPortalExplorer.GetSigningQueueExRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.accountID = accountID;
            inValue.sort = sort;
            Dravonor.Synapse.RadPortal.RadPortalExplorer.GetSigningQueueExResponse retVal = ((Dravonor.Synapse.RadPortal.RadPortalExplorer.ExplorerServiceSoap)(this)).GetSigningQueueEx(inValue);
            return retVal.GetSigningQueueExResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<Dravonor.Synapse.RadPortal.RadPortalExplorer.GetSigningQueueExResponse> Dravonor.Synapse.RadPortal.RadPortalExplorer.ExplorerServiceSoap.GetSigningQueueExAsync(Dravonor.Synapse.RadPortal.RadPortalExplorer.GetSigningQueueExRequest request) {
            return base.Channel.GetSigningQueueExAsync(request);
        }
        
        public System.Threading.Tasks.Task<Dravonor.Synapse.RadPortal.RadPortalExplorer.GetSigningQueueExResponse> GetSigningQueueExAsync(Dravonor.Synapse.RadPortal.RadPortalExplorer.AuthHeader AuthHeader, int accountID, string sort) {
            Dravonor.Synapse.RadPortal.RadPortalExplorer.GetSigningQueueExRequest inValue = new Dravonor.Synapse.RadPortal.RadPortalExplorer.GetSigningQueueExRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.accountID = accountID;
            inValue.sort = sort;
            return ((Dravonor.Synapse.RadPortal.RadPortalExplorer.ExplorerServiceSoap)(this)).GetSigningQueueExAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        Dravonor.Synapse.RadPortal.RadPortalExplorer.GetSigningQueueCountResponse Dravonor.Synapse.RadPortal.RadPortalExplorer.ExplorerServiceSoap.GetSigningQueueCount(Dravonor.Synapse.RadPortal.RadPortalExplorer.GetSigningQueueCountRequest request) {
            return base.Channel.GetSigningQueueCount(request);
        }
        
        public int GetSigningQueueCount(Dravonor.Synapse.RadPortal.RadPortalExplorer.AuthHeader AuthHeader, int accountID) {
            Dravonor.Synapse.RadPortal.RadPortalExplorer.GetSigningQueueCountRequest inValue = new Dravonor.Synapse.RadPortal.RadPortalExplorer.GetSigningQueueCountRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.accountID = accountID;
            Dravonor.Synapse.RadPortal.RadPortalExplorer.GetSigningQueueCountResponse retVal = ((Dravonor.Synapse.RadPortal.RadPortalExplorer.ExplorerServiceSoap)(this)).GetSigningQueueCount(inValue);
            return retVal.GetSigningQueueCountResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<Dravonor.Synapse.RadPortal.RadPortalExplorer.GetSigningQueueCountResponse> Dravonor.Synapse.RadPortal.RadPortalExplorer.ExplorerServiceSoap.GetSigningQueueCountAsync(Dravonor.Synapse.RadPortal.RadPortalExplorer.GetSigningQueueCountRequest request) {
            return base.Channel.GetSigningQueueCountAsync(request);
        }
        
        public System.Threading.Tasks.Task<Dravonor.Synapse.RadPortal.RadPortalExplorer.GetSigningQueueCountResponse> GetSigningQueueCountAsync(Dravonor.Synapse.RadPortal.RadPortalExplorer.AuthHeader AuthHeader, int accountID) {
            Dravonor.Synapse.RadPortal.RadPortalExplorer.GetSigningQueueCountRequest inValue = new Dravonor.Synapse.RadPortal.RadPortalExplorer.GetSigningQueueCountRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.accountID = accountID;
            return ((Dravonor.Synapse.RadPortal.RadPortalExplorer.ExplorerServiceSoap)(this)).GetSigningQueueCountAsync(inValue);
        }
    }
}
