namespace Dravonor.Synapse.Agent.CV.EchoPacServiceReferenceV1 {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="urn:WcfPackageService", ConfigurationName="EchoPacServiceReferenceV1.IWcfPackageServiceAsync", CallbackContract=typeof(IWcfPackageServiceAsyncCallback), SessionMode=System.ServiceModel.SessionMode.Required)]
    public interface IWcfPackageServiceAsync {
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="urn:WcfPackageService/IWcfPackageServiceAsync/SetParam")]
        void SetParam(int id, string message, object objId, object data);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="urn:WcfPackageService/IWcfPackageServiceAsync/SetParam")]
        System.Threading.Tasks.Task SetParamAsync(int id, string message, object objId, object data);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="urn:WcfPackageService/IWcfPackageServiceAsync/GetParam")]
        void GetParam(int id, string message, object objId);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="urn:WcfPackageService/IWcfPackageServiceAsync/GetParam")]
        System.Threading.Tasks.Task GetParamAsync(int id, string message, object objId);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="urn:WcfPackageService/IWcfPackageServiceAsync/HandleEvent")]
        void HandleEvent(int id, string message, object objId, object data);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="urn:WcfPackageService/IWcfPackageServiceAsync/HandleEvent")]
        System.Threading.Tasks.Task HandleEventAsync(int id, string message, object objId, object data);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="urn:WcfPackageService/IWcfPackageServiceAsync/SubscribeCallback")]
        void SubscribeCallback(bool subscribe, object id);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="urn:WcfPackageService/IWcfPackageServiceAsync/SubscribeCallback")]
        System.Threading.Tasks.Task SubscribeCallbackAsync(bool subscribe, object id);
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public interface IWcfPackageServiceAsyncCallback {
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="urn:WcfPackageService/IWcfPackageServiceAsync/NotificationCallback")]
        void NotificationCallback(string paramName, object objectId, object data);
    }
}
namespace Dravonor.Synapse.Agent.CV.EchoPacServiceReferenceV2 {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="urn:WcfPackageService", ConfigurationName="EchoPacServiceReferenceV2.IWcfPackageServiceAsync", CallbackContract=typeof(IWcfPackageServiceAsyncCallback), SessionMode=System.ServiceModel.SessionMode.Required)]
    public interface IWcfPackageServiceAsync {
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="urn:WcfPackageService/IWcfPackageServiceAsync/SetParam")]
        void SetParam(int id, string message, object objId, object data);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="urn:WcfPackageService/IWcfPackageServiceAsync/SetParam")]
        System.Threading.Tasks.Task SetParamAsync(int id, string message, object objId, object data);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="urn:WcfPackageService/IWcfPackageServiceAsync/GetParam")]
        void GetParam(int id, string message, object objId);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="urn:WcfPackageService/IWcfPackageServiceAsync/GetParam")]
        System.Threading.Tasks.Task GetParamAsync(int id, string message, object objId);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="urn:WcfPackageService/IWcfPackageServiceAsync/HandleEvent")]
        void HandleEvent(int id, string message, object objId, object data);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="urn:WcfPackageService/IWcfPackageServiceAsync/HandleEvent")]
        System.Threading.Tasks.Task HandleEventAsync(int id, string message, object objId, object data);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="urn:WcfPackageService/IWcfPackageServiceAsync/SubscribeCallback")]
        void SubscribeCallback(bool subscribe, object id);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="urn:WcfPackageService/IWcfPackageServiceAsync/SubscribeCallback")]
        System.Threading.Tasks.Task SubscribeCallbackAsync(bool subscribe, object id);
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public interface IWcfPackageServiceAsyncCallback {
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="urn:WcfPackageService/IWcfPackageServiceAsync/NotificationCallback")]
        void NotificationCallback(string paramName, object objectId, object data);
    }
}
