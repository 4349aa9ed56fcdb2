namespace AvidWS.Infrastructure {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute(
        "Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ServiceModel.ServiceContractAttribute(
        Namespace="http://avid.com/interplay/ws/infrastructure", 
        ConfigurationName="AvidWS.Infrastructure.InfrastructurePortType")]
    public interface InfrastructurePortType {
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(
            typeof(AvidWS.Infrastructure.InfrastructureFaultType), 
            Action="", 
            Name="InfrastructureFaultType", 
            Namespace="http://avid.com/interplay/ws/infrastructure/types")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        AvidWS.Infrastructure.GetConfigurationInformationResponse GetConfigurationInformation(AvidWS.Infrastructure.GetConfigurationInformationRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        System.Threading.Tasks.Task<AvidWS.Infrastructure.GetConfigurationInformationResponse> GetConfigurationInformationAsync(AvidWS.Infrastructure.GetConfigurationInformationRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(
            typeof(AvidWS.Infrastructure.InfrastructureFaultType), 
            Action="", 
            Name="InfrastructureFaultType", 
            Namespace="http://avid.com/interplay/ws/infrastructure/types")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        AvidWS.Infrastructure.GetVersionInformationResponse GetVersionInformation(AvidWS.Infrastructure.GetVersionInformationRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        System.Threading.Tasks.Task<AvidWS.Infrastructure.GetVersionInformationResponse> GetVersionInformationAsync(AvidWS.Infrastructure.GetVersionInformationRequest request);
    }
}
