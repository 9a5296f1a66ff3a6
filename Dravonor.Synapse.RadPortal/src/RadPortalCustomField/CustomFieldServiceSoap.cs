namespace Dravonor.Synapse.RadPortal.RadPortalCustomField
{
    using System;
    using System.CodeDom.Compiler;
    using System.ServiceModel;
    using System.Threading.Tasks;
    using System.Xml.Serialization;

    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [ServiceContractAttribute(Namespace="http://nuance.com/commissure/webservices/customfield/2008/06", ConfigurationName="RadPortalCustomField.CustomFieldServiceSoap")]
    public interface CustomFieldServiceSoap
    {
        //
        // CUSTOM FIELD DEFINITIONS
        //

        // GetCustomFieldDefinitions
        [OperationContractAttribute(Action="http://nuance.com/commissure/webservices/customfield/2008/06/GetCustomFieldDefinitions", ReplyAction="*")]
        [XmlSerializerFormatAttribute(SupportFaults = true)]
        GetCustomFieldDefinitionsResponse GetCustomFieldDefinitions(GetCustomFieldDefinitionsRequest request);
        
        // GetCustomFieldDefinitionsAsync
        [OperationContractAttribute(Action="http://nuance.com/commissure/webservices/customfield/2008/06/GetCustomFieldDefinitions", ReplyAction="*")]
        Task<GetCustomFieldDefinitionsResponse> GetCustomFieldDefinitionsAsync(GetCustomFieldDefinitionsRequest request);
        
        //
        // ORDER CUSTOM FIELDS
        //

        // SetOrderCustomField
        [OperationContractAttribute(Action="http://nuance.com/commissure/webservices/customfield/2008/06/SetOrderCustomField", ReplyAction="*")]
        [XmlSerializerFormatAttribute(SupportFaults = true)]
        SetOrderCustomFieldResponse SetOrderCustomField(SetOrderCustomFieldRequest request);
        
        // SetOrderCustomFieldAsync
        [OperationContractAttribute(Action="http://nuance.com/commissure/webservices/customfield/2008/06/SetOrderCustomField", ReplyAction="*")]
        Task<SetOrderCustomFieldResponse> SetOrderCustomFieldAsync(SetOrderCustomFieldRequest request);
       
        // SetOrderCustomFieldByName
        [OperationContractAttribute(Action="http://nuance.com/commissure/webservices/customfield/2008/06/SetOrderCustomFieldByName", ReplyAction="*")]
        [XmlSerializerFormatAttribute(SupportFaults = true)]
        SetOrderCustomFieldByNameResponse SetOrderCustomFieldByName(SetOrderCustomFieldByNameRequest request);
      
        // SetOrderCustomFieldByNameAsync
        [OperationContractAttribute(Action="http://nuance.com/commissure/webservices/customfield/2008/06/SetOrderCustomFieldByName", ReplyAction="*")]
        Task<SetOrderCustomFieldByNameResponse> SetOrderCustomFieldByNameAsync(SetOrderCustomFieldByNameRequest request);
        
        //
        // REPORT CUSTOM FIELDS
        //

        // SetReportCustomField
        [OperationContractAttribute(Action="http://nuance.com/commissure/webservices/customfield/2008/06/SetReportCustomField", ReplyAction="*")]
        [XmlSerializerFormatAttribute(SupportFaults = true)]
        SetReportCustomFieldResponse SetReportCustomField(SetReportCustomFieldRequest request);
        
        // SetReportCustomFieldAsync
        [OperationContractAttribute(Action="http://nuance.com/commissure/webservices/customfield/2008/06/SetReportCustomField", ReplyAction="*")]
        Task<SetReportCustomFieldResponse> SetReportCustomFieldAsync(SetReportCustomFieldRequest request);
        
        // SetReportCustomFieldByName
        [OperationContractAttribute(Action="http://nuance.com/commissure/webservices/customfield/2008/06/SetReportCustomFieldByName", ReplyAction="*")]
        [XmlSerializerFormatAttribute(SupportFaults = true)]
        SetReportCustomFieldByNameResponse SetReportCustomFieldByName(SetReportCustomFieldByNameRequest request);

        // SetReportCustomFieldByNameAsync
        [OperationContractAttribute(Action="http://nuance.com/commissure/webservices/customfield/2008/06/SetReportCustomFieldByName", ReplyAction="*")]
        Task<SetReportCustomFieldByNameResponse> SetReportCustomFieldByNameAsync(SetReportCustomFieldByNameRequest request);
    }
}
