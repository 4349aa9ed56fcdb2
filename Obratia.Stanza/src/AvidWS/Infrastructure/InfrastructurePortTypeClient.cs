// The missing half of the generated Infrastructure client: the client class, its message contracts and XML types.
// Element and array item names are inferred from the callers (the service's WSDL is not in the tree).
using System.ServiceModel;
using System.Xml.Serialization;

namespace AvidWS.Infrastructure {

    /// <summary>
    /// Provides a SOAP client for two infrastructure operations, with the message contracts and
    /// XML-serialized types they exchange. Each public method packs its arguments into an unwrapped
    /// request contract. It calls the matching explicit interface member, which forwards to the
    /// ClientBase channel, and then returns the single body member of the response contract. Every
    /// body member, the credentials header and all XML types use the one namespace held in
    /// Ns.Types, so client and service must agree on it. The version request sends credentials as a
    /// SOAP header beside its body.
    /// </summary>
    internal static class Ns { public const string Types = "http://avid.com/interplay/ws/infrastructure/types"; }

    public partial class InfrastructurePortTypeClient : ClientBase<InfrastructurePortType>, InfrastructurePortType {

        /// <summary>
        /// Uses a default BasicHttpBinding and a fixed endpoint; callers that need another host,
        /// security or timeouts must use the constructor that takes a binding and address.
        /// </summary>
        public InfrastructurePortTypeClient() :
                base(new BasicHttpBinding(), new EndpointAddress("http://mam-host.example:3400/services/Infrastructure")) {
        }

        public InfrastructurePortTypeClient(System.ServiceModel.Channels.Binding binding, EndpointAddress remoteAddress) :
                base(binding, remoteAddress) {
        }

        /// <summary>
        /// Explicit implementations are reachable only through an InfrastructurePortType reference,
        /// which keeps the contract-typed overloads off the class's public surface.
        /// </summary>
        GetConfigurationInformationResponse InfrastructurePortType.GetConfigurationInformation(GetConfigurationInformationRequest request) {
            return base.Channel.GetConfigurationInformation(request);
        }

        System.Threading.Tasks.Task<GetConfigurationInformationResponse> InfrastructurePortType.GetConfigurationInformationAsync(GetConfigurationInformationRequest request) {
            return base.Channel.GetConfigurationInformationAsync(request);
        }

        /// <summary>
        /// The argument becomes the request's only body element, and the method returns just the
        /// unwrapped response body. For example, passing an empty GetConfigurationInformationType
        /// yields a GetConfigurationInformationResponseType whose Results holds the workgroups.
        /// </summary>
        public GetConfigurationInformationResponseType GetConfigurationInformation(GetConfigurationInformationType GetConfigurationInformation) {
            GetConfigurationInformationRequest inValue = new GetConfigurationInformationRequest();
            inValue.GetConfigurationInformation = GetConfigurationInformation;
            // The cast is required: without it the call would bind only to the public overload,
            // whose parameter type differs, and fail to compile.
            return ((InfrastructurePortType)(this)).GetConfigurationInformation(inValue).GetConfigurationInformationResponse1;
        }

        GetVersionInformationResponse InfrastructurePortType.GetVersionInformation(GetVersionInformationRequest request) {
            return base.Channel.GetVersionInformation(request);
        }

        System.Threading.Tasks.Task<GetVersionInformationResponse> InfrastructurePortType.GetVersionInformationAsync(GetVersionInformationRequest request) {
            return base.Channel.GetVersionInformationAsync(request);
        }

        /// <summary>
        /// UserCredentials travels as a SOAP header, and GetVersionInformation is the body; either
        /// may be null, and nothing here checks them.
        /// </summary>
        public GetVersionInformationResponseType GetVersionInformation(UserCredentialsType UserCredentials, GetVersionInformationType GetVersionInformation) {
            GetVersionInformationRequest inValue = new GetVersionInformationRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.GetVersionInformation = GetVersionInformation;
            return ((InfrastructurePortType)(this)).GetVersionInformation(inValue).GetVersionInformationResponse1;
        }
    }

    [MessageContract(IsWrapped = false)] public partial class GetConfigurationInformationRequest { [MessageBodyMember(Namespace = Ns.Types, Order = 0)] public GetConfigurationInformationType GetConfigurationInformation; }
    [MessageContract(IsWrapped = false)] public partial class GetConfigurationInformationResponse { [MessageBodyMember(Name = "GetConfigurationInformationResponse", Namespace = Ns.Types, Order = 0)] public GetConfigurationInformationResponseType GetConfigurationInformationResponse1; }
    [MessageContract(IsWrapped = false)] public partial class GetVersionInformationRequest { [MessageHeader(Namespace = Ns.Types)] public UserCredentialsType UserCredentials; [MessageBodyMember(Namespace = Ns.Types, Order = 0)] public GetVersionInformationType GetVersionInformation; }
    [MessageContract(IsWrapped = false)] public partial class GetVersionInformationResponse { [MessageBodyMember(Name = "GetVersionInformationResponse", Namespace = Ns.Types, Order = 0)] public GetVersionInformationResponseType GetVersionInformationResponse1; }

    [XmlType(Namespace = Ns.Types)]
    public partial class UserCredentialsType {
        /// <summary>
        /// Serialized as plain child elements of the UserCredentials header.
        /// </summary>
        public string Username;
        public string Password;
    }

    [XmlType(Namespace = Ns.Types)]
    public partial class ErrorType {
        public string Message;
        public string Details;
    }

    [XmlType(Namespace = Ns.Types)]
    public partial class WorkgroupType {
        public string WorkgroupName;
    }

    [XmlType(Namespace = Ns.Types)]
    public partial class GetVersionInformationType {
        public string WorkgroupURI;
    }

    [XmlType(Namespace = Ns.Types)]
    public partial class GetVersionInformationResponseType {
        /// <summary>
        /// XmlArrayItem gives a wrapper element, for example Errors containing repeated Error
        /// children.
        /// </summary>
        [XmlArrayItem("Error")] public ErrorType[] Errors;
        [XmlArrayItem("Workgroup")] public WorkgroupType[] Workgroups;
        public string InterplayWebServicesVersion;
    }

    [XmlType(Namespace = Ns.Types)]
    public partial class ConfigurationInformationType {
        /// <summary>
        /// XmlElement instead gives repeated Workgroup elements directly under the parent, with no
        /// wrapper element, unlike Workgroups above.
        /// </summary>
        [XmlElement("Workgroup")] public WorkgroupType[] Workgroup;
    }

    [XmlType(Namespace = Ns.Types)]
    public partial class GetConfigurationInformationResponseType {
        /// <summary>
        /// Left null when the response has no Results element, and the public wrapper passes that
        /// null through.
        /// </summary>
        public ConfigurationInformationType Results;
    }

    [XmlType(Namespace = Ns.Types)] public partial class GetConfigurationInformationType { }
    [XmlType(Namespace = Ns.Types)] public partial class InfrastructureFaultType { }
}
