namespace Dravonor.Synapse.Agent.CV.EchoPacServiceReferenceV1 {
    using System.Diagnostics;
    using System.ServiceModel;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class WcfPackageServiceAsyncClient : System.ServiceModel.DuplexClientBase<IWcfPackageServiceAsync>, IWcfPackageServiceAsync {
        public WcfPackageServiceAsyncClient(System.ServiceModel.InstanceContext callbackInstance) : 
                base(callbackInstance) {
        }
        
        public WcfPackageServiceAsyncClient(System.ServiceModel.InstanceContext callbackInstance, string endpointConfigurationName) : 
                base(callbackInstance, endpointConfigurationName) {
        }
        
        public WcfPackageServiceAsyncClient(System.ServiceModel.InstanceContext callbackInstance, string endpointConfigurationName, string remoteAddress) : 
                base(callbackInstance, endpointConfigurationName, remoteAddress) {
        }
        
        public WcfPackageServiceAsyncClient(System.ServiceModel.InstanceContext callbackInstance, string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(callbackInstance, endpointConfigurationName, remoteAddress) {
        }
        
        public WcfPackageServiceAsyncClient(System.ServiceModel.InstanceContext callbackInstance, System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(callbackInstance, binding, remoteAddress) {
        }
        
        public void SetParam(int id, string message, object objId, object data) {
            base.Channel.SetParam(id, message, objId, data);
        }
        
        public System.Threading.Tasks.Task SetParamAsync(int id, string message, object objId, object data) {
            return base.Channel.SetParamAsync(id, message, objId, data);
        }
        
        public void GetParam(int id, string message, object objId) {
            base.Channel.GetParam(id, message, objId);
        }
        
        public System.Threading.Tasks.Task GetParamAsync(int id, string message, object objId) {
            return base.Channel.GetParamAsync(id, message, objId);
        }
        
        public void HandleEvent(int id, string message, object objId, object data) {
            base.Channel.HandleEvent(id, message, objId, data);
        }
        
        public System.Threading.Tasks.Task HandleEventAsync(int id, string message, object objId, object data) {
            return base.Channel.HandleEventAsync(id, message, objId, data);
        }
        
        public void SubscribeCallback(bool subscribe, object id) {
            base.Channel.SubscribeCallback(subscribe, id);
        }
        
        public System.Threading.Tasks.Task SubscribeCallbackAsync(bool subscribe, object id) {
            return base.Channel.SubscribeCallbackAsync(subscribe, id);
        }
    }
}
