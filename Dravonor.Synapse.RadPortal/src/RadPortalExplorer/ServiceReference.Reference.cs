namespace Dravonor.Synapse.RadPortal.RadPortalExplorer {
    using System;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.2102.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06")]
    public enum TimePeriod {
        
        /// <remarks/>
        Custom,
        
        /// <remarks/>
        PastHour,
        
        /// <remarks/>
        PastFourHours,
        
        /// <remarks/>
        Today,
        
        /// <remarks/>
        Yesterday,
        
        /// <remarks/>
        PastTwoDays,
        
        /// <remarks/>
        PastThreeDays,
        
        /// <remarks/>
        PastWeek,
        
        /// <remarks/>
        PastTwoWeeks,
        
        /// <remarks/>
        PastMonth,
        
        /// <remarks/>
        Tomorrow,
        
        /// <remarks/>
        AllFuture,
        
        /// <remarks/>
        NoLimit,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.2102.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06")]
    public enum PatientClass {
        
        /// <remarks/>
        Unknown,
        
        /// <remarks/>
        Inpatient,
        
        /// <remarks/>
        Outpatient,
        
        /// <remarks/>
        PreAdmit,
        
        /// <remarks/>
        Emergency,
        
        /// <remarks/>
        RecurringPatient,
        
        /// <remarks/>
        Obstetrics,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.2102.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06")]
    public enum Gender {
        
        /// <remarks/>
        Unknown,
        
        /// <remarks/>
        Female,
        
        /// <remarks/>
        Male,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.2102.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06")]
    public enum OrderStatus {
        
        /// <remarks/>
        None,
        
        /// <remarks/>
        Scheduled,
        
        /// <remarks/>
        Completed,
        
        /// <remarks/>
        Temporary,
        
        /// <remarks/>
        Cancelled,
        
        /// <remarks/>
        DictatedExt,
        
        /// <remarks/>
        Entered,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.2102.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06")]
    public enum ReportStatus {
        
        /// <remarks/>
        None,
        
        /// <remarks/>
        WetRead,
        
        /// <remarks/>
        Draft,
        
        /// <remarks/>
        PendingCorrection,
        
        /// <remarks/>
        CorrectionRejected,
        
        /// <remarks/>
        Corrected,
        
        /// <remarks/>
        PendingSignature,
        
        /// <remarks/>
        SignRejected,
        
        /// <remarks/>
        Final,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.2102.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06")]
    public enum TransferStatus {
        
        /// <remarks/>
        None,
        
        /// <remarks/>
        NotReady,
        
        /// <remarks/>
        Ready,
        
        /// <remarks/>
        Sent,
        
        /// <remarks/>
        Rejected,
        
        /// <remarks/>
        Failed,
        
        /// <remarks/>
        Held,
        
        /// <remarks/>
        Queued,
        
        /// <remarks/>
        ForceSend,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", ConfigurationName="RadPortalExplorer.ExplorerServiceSoap")]
    public interface ExplorerServiceSoap {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://nuance.com/commissure/webservices/explorer/2010/06/SearchByAccession", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        SearchByAccessionResponse SearchByAccession(SearchByAccessionRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://nuance.com/commissure/webservices/explorer/2010/06/SearchByAccession", ReplyAction="*")]
        System.Threading.Tasks.Task<SearchByAccessionResponse> SearchByAccessionAsync(SearchByAccessionRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://nuance.com/commissure/webservices/explorer/2010/06/SearchByAccessionEx", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        SearchByAccessionExResponse SearchByAccessionEx(SearchByAccessionExRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://nuance.com/commissure/webservices/explorer/2010/06/SearchByAccessionEx", ReplyAction="*")]
        System.Threading.Tasks.Task<SearchByAccessionExResponse> SearchByAccessionExAsync(SearchByAccessionExRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://nuance.com/commissure/webservices/explorer/2010/06/SearchByPatientIdentifier" +
            "", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        SearchByPatientIdentifierResponse SearchByPatientIdentifier(SearchByPatientIdentifierRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://nuance.com/commissure/webservices/explorer/2010/06/SearchByPatientIdentifier" +
            "", ReplyAction="*")]
        System.Threading.Tasks.Task<SearchByPatientIdentifierResponse> SearchByPatientIdentifierAsync(SearchByPatientIdentifierRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://nuance.com/commissure/webservices/explorer/2010/06/SearchByPatientIdentifier" +
            "Ex", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        SearchByPatientIdentifierExResponse SearchByPatientIdentifierEx(SearchByPatientIdentifierExRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://nuance.com/commissure/webservices/explorer/2010/06/SearchByPatientIdentifier" +
            "Ex", ReplyAction="*")]
        System.Threading.Tasks.Task<SearchByPatientIdentifierExResponse> SearchByPatientIdentifierExAsync(SearchByPatientIdentifierExRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://nuance.com/commissure/webservices/explorer/2010/06/SearchByPatientName", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        SearchByPatientNameResponse SearchByPatientName(SearchByPatientNameRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://nuance.com/commissure/webservices/explorer/2010/06/SearchByPatientName", ReplyAction="*")]
        System.Threading.Tasks.Task<SearchByPatientNameResponse> SearchByPatientNameAsync(SearchByPatientNameRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://nuance.com/commissure/webservices/explorer/2010/06/SearchByPatientNameEx", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        SearchByPatientNameExResponse SearchByPatientNameEx(SearchByPatientNameExRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://nuance.com/commissure/webservices/explorer/2010/06/SearchByPatientNameEx", ReplyAction="*")]
        System.Threading.Tasks.Task<SearchByPatientNameExResponse> SearchByPatientNameExAsync(SearchByPatientNameExRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://nuance.com/commissure/webservices/explorer/2010/06/ViewWorklist", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        ViewWorklistResponse ViewWorklist(ViewWorklistRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://nuance.com/commissure/webservices/explorer/2010/06/ViewWorklist", ReplyAction="*")]
        System.Threading.Tasks.Task<ViewWorklistResponse> ViewWorklistAsync(ViewWorklistRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://nuance.com/commissure/webservices/explorer/2010/06/ViewWorklistEx", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        ViewWorklistExResponse ViewWorklistEx(ViewWorklistExRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://nuance.com/commissure/webservices/explorer/2010/06/ViewWorklistEx", ReplyAction="*")]
        System.Threading.Tasks.Task<ViewWorklistExResponse> ViewWorklistExAsync(ViewWorklistExRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://nuance.com/commissure/webservices/explorer/2010/06/BrowseOrders", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        BrowseOrdersResponse BrowseOrders(BrowseOrdersRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://nuance.com/commissure/webservices/explorer/2010/06/BrowseOrders", ReplyAction="*")]
        System.Threading.Tasks.Task<BrowseOrdersResponse> BrowseOrdersAsync(BrowseOrdersRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://nuance.com/commissure/webservices/explorer/2010/06/BrowseOrdersEx", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        BrowseOrdersExResponse BrowseOrdersEx(BrowseOrdersExRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://nuance.com/commissure/webservices/explorer/2010/06/BrowseOrdersEx", ReplyAction="*")]
        System.Threading.Tasks.Task<BrowseOrdersExResponse> BrowseOrdersExAsync(BrowseOrdersExRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://nuance.com/commissure/webservices/explorer/2010/06/GetSigningQueue", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        GetSigningQueueResponse GetSigningQueue(GetSigningQueueRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://nuance.com/commissure/webservices/explorer/2010/06/GetSigningQueue", ReplyAction="*")]
        System.Threading.Tasks.Task<GetSigningQueueResponse> GetSigningQueueAsync(GetSigningQueueRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://nuance.com/commissure/webservices/explorer/2010/06/GetSigningQueueEx", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        GetSigningQueueExResponse GetSigningQueueEx(GetSigningQueueExRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://nuance.com/commissure/webservices/explorer/2010/06/GetSigningQueueEx", ReplyAction="*")]
        System.Threading.Tasks.Task<GetSigningQueueExResponse> GetSigningQueueExAsync(GetSigningQueueExRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://nuance.com/commissure/webservices/explorer/2010/06/GetSigningQueueCount", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        GetSigningQueueCountResponse GetSigningQueueCount(GetSigningQueueCountRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://nuance.com/commissure/webservices/explorer/2010/06/GetSigningQueueCount", ReplyAction="*")]
        System.Threading.Tasks.Task<GetSigningQueueCountResponse> GetSigningQueueCountAsync(GetSigningQueueCountRequest request);
    }
}
