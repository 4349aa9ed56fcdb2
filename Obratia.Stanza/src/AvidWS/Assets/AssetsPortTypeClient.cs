namespace AvidWS.Assets {
    using System;
    using System.ComponentModel;
    using System.CodeDom.Compiler;
    using System.Diagnostics;
    using System.Linq.Expressions;
    using System.Threading.Tasks;
    using System.ServiceModel;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    public partial class AssetsPortTypeClient : System.ServiceModel.ClientBase<AvidWS.Assets.AssetsPortType>, AvidWS.Assets.AssetsPortType {
        
        /// <summary>
        /// Implement this partial method to configure the service endpoint.
        /// </summary>
        /// <param name="serviceEndpoint">The endpoint to configure</param>
        /// <param name="clientCredentials">The client credentials</param>
        static partial void ConfigureEndpoint(System.ServiceModel.Description.ServiceEndpoint serviceEndpoint, System.ServiceModel.Description.ClientCredentials clientCredentials);
        
        public AssetsPortTypeClient() : 
                base(AssetsPortTypeClient.GetDefaultBinding(), AssetsPortTypeClient.GetDefaultEndpointAddress()) {
            this.Endpoint.Name = EndpointConfiguration.AssetsPort.ToString();
            ConfigureEndpoint(this.Endpoint, this.ClientCredentials);
        }
        
        public AssetsPortTypeClient(EndpointConfiguration endpointConfiguration) : 
                base(AssetsPortTypeClient.GetBindingForEndpoint(endpointConfiguration), AssetsPortTypeClient.GetEndpointAddress(endpointConfiguration)) {
            this.Endpoint.Name = endpointConfiguration.ToString();
            ConfigureEndpoint(this.Endpoint, this.ClientCredentials);
        }
        
        public AssetsPortTypeClient(EndpointConfiguration endpointConfiguration, string remoteAddress) : 
                base(AssetsPortTypeClient.GetBindingForEndpoint(endpointConfiguration), new System.ServiceModel.EndpointAddress(remoteAddress)) {
            this.Endpoint.Name = endpointConfiguration.ToString();
            ConfigureEndpoint(this.Endpoint, this.ClientCredentials);
        }
        
        public AssetsPortTypeClient(EndpointConfiguration endpointConfiguration, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(AssetsPortTypeClient.GetBindingForEndpoint(endpointConfiguration), remoteAddress) {
            this.Endpoint.Name = endpointConfiguration.ToString();
            ConfigureEndpoint(this.Endpoint, this.ClientCredentials);
        }
        
        public AssetsPortTypeClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AvidWS.Assets.AddReservationResponse AvidWS.Assets.AssetsPortType.AddReservation(AvidWS.Assets.AddReservationRequest request) {
            return base.Channel.AddReservation(request);
        }
        
        public AvidWS.Assets.AddReservationResponseType AddReservation(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.AddReservationType AddReservation) {
            AvidWS.Assets.AddReservationRequest inValue = new AvidWS.Assets.AddReservationRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.AddReservation = AddReservation;
            AvidWS.Assets.AddReservationResponse retVal = ((AvidWS.Assets.AssetsPortType)(this)).AddReservation(inValue);
            return retVal.AddReservationResponse1;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<AvidWS.Assets.AddReservationResponse> AvidWS.Assets.AssetsPortType.AddReservationAsync(AvidWS.Assets.AddReservationRequest request) {
            return base.Channel.AddReservationAsync(request);
        }
        
        public System.Threading.Tasks.Task<AvidWS.Assets.AddReservationResponse> AddReservationAsync(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.AddReservationType AddReservation) {
            AvidWS.Assets.AddReservationRequest inValue = new AvidWS.Assets.AddReservationRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.AddReservation = AddReservation;
            return ((AvidWS.Assets.AssetsPortType)(this)).AddReservationAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AvidWS.Assets.AddRestrictionsResponse AvidWS.Assets.AssetsPortType.AddRestrictions(AvidWS.Assets.AddRestrictionsRequest request) {
            return base.Channel.AddRestrictions(request);
        }
        
        public AvidWS.Assets.AddRestrictionsResponseType AddRestrictions(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.AddRestrictionsType AddRestrictions) {
            AvidWS.Assets.AddRestrictionsRequest inValue = new AvidWS.Assets.AddRestrictionsRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.AddRestrictions = AddRestrictions;
            AvidWS.Assets.AddRestrictionsResponse retVal = ((AvidWS.Assets.AssetsPortType)(this)).AddRestrictions(inValue);
            return retVal.AddRestrictionsResponse1;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<AvidWS.Assets.AddRestrictionsResponse> AvidWS.Assets.AssetsPortType.AddRestrictionsAsync(AvidWS.Assets.AddRestrictionsRequest request) {
            return base.Channel.AddRestrictionsAsync(request);
        }
        
        public System.Threading.Tasks.Task<AvidWS.Assets.AddRestrictionsResponse> AddRestrictionsAsync(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.AddRestrictionsType AddRestrictions) {
            AvidWS.Assets.AddRestrictionsRequest inValue = new AvidWS.Assets.AddRestrictionsRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.AddRestrictions = AddRestrictions;
            return ((AvidWS.Assets.AssetsPortType)(this)).AddRestrictionsAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AvidWS.Assets.AddFileMobsResponse AvidWS.Assets.AssetsPortType.AddFileMobs(AvidWS.Assets.AddFileMobsRequest request) {
            return base.Channel.AddFileMobs(request);
        }
        
        public AvidWS.Assets.AddFileMobsResponseType AddFileMobs(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.AddFileMobsType AddFileMobs) {
            AvidWS.Assets.AddFileMobsRequest inValue = new AvidWS.Assets.AddFileMobsRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.AddFileMobs = AddFileMobs;
            AvidWS.Assets.AddFileMobsResponse retVal = ((AvidWS.Assets.AssetsPortType)(this)).AddFileMobs(inValue);
            return retVal.AddFileMobsResponse1;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<AvidWS.Assets.AddFileMobsResponse> AvidWS.Assets.AssetsPortType.AddFileMobsAsync(AvidWS.Assets.AddFileMobsRequest request) {
            return base.Channel.AddFileMobsAsync(request);
        }
        
        public System.Threading.Tasks.Task<AvidWS.Assets.AddFileMobsResponse> AddFileMobsAsync(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.AddFileMobsType AddFileMobs) {
            AvidWS.Assets.AddFileMobsRequest inValue = new AvidWS.Assets.AddFileMobsRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.AddFileMobs = AddFileMobs;
            return ((AvidWS.Assets.AssetsPortType)(this)).AddFileMobsAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AvidWS.Assets.CheckInAMAAAFResponse AvidWS.Assets.AssetsPortType.CheckInAMAAAF(AvidWS.Assets.CheckInAMAAAFRequest request) {
            return base.Channel.CheckInAMAAAF(request);
        }
        
        public AvidWS.Assets.CheckInAAFResponseType CheckInAMAAAF(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.CheckInAAFType CheckInAMAAAF) {
            AvidWS.Assets.CheckInAMAAAFRequest inValue = new AvidWS.Assets.CheckInAMAAAFRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.CheckInAMAAAF = CheckInAMAAAF;
            AvidWS.Assets.CheckInAMAAAFResponse retVal = ((AvidWS.Assets.AssetsPortType)(this)).CheckInAMAAAF(inValue);
            return retVal.CheckInAMAAAFResponse1;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<AvidWS.Assets.CheckInAMAAAFResponse> AvidWS.Assets.AssetsPortType.CheckInAMAAAFAsync(AvidWS.Assets.CheckInAMAAAFRequest request) {
            return base.Channel.CheckInAMAAAFAsync(request);
        }
        
        public System.Threading.Tasks.Task<AvidWS.Assets.CheckInAMAAAFResponse> CheckInAMAAAFAsync(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.CheckInAAFType CheckInAMAAAF) {
            AvidWS.Assets.CheckInAMAAAFRequest inValue = new AvidWS.Assets.CheckInAMAAAFRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.CheckInAMAAAF = CheckInAMAAAF;
            return ((AvidWS.Assets.AssetsPortType)(this)).CheckInAMAAAFAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AvidWS.Assets.CheckInResponse AvidWS.Assets.AssetsPortType.CheckIn(AvidWS.Assets.CheckInRequest request) {
            return base.Channel.CheckIn(request);
        }
        
        public AvidWS.Assets.CheckInResponseType CheckIn(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.CheckInType CheckIn) {
            AvidWS.Assets.CheckInRequest inValue = new AvidWS.Assets.CheckInRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.CheckIn = CheckIn;
            AvidWS.Assets.CheckInResponse retVal = ((AvidWS.Assets.AssetsPortType)(this)).CheckIn(inValue);
            return retVal.CheckInResponse1;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<AvidWS.Assets.CheckInResponse> AvidWS.Assets.AssetsPortType.CheckInAsync(AvidWS.Assets.CheckInRequest request) {
            return base.Channel.CheckInAsync(request);
        }
        
        public System.Threading.Tasks.Task<AvidWS.Assets.CheckInResponse> CheckInAsync(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.CheckInType CheckIn) {
            AvidWS.Assets.CheckInRequest inValue = new AvidWS.Assets.CheckInRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.CheckIn = CheckIn;
            return ((AvidWS.Assets.AssetsPortType)(this)).CheckInAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AvidWS.Assets.CheckInAAFResponse AvidWS.Assets.AssetsPortType.CheckInAAF(AvidWS.Assets.CheckInAAFRequest request) {
            return base.Channel.CheckInAAF(request);
        }
        
        public AvidWS.Assets.CheckInAAFResponseType CheckInAAF(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.CheckInAAFType CheckInAAF) {
            AvidWS.Assets.CheckInAAFRequest inValue = new AvidWS.Assets.CheckInAAFRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.CheckInAAF = CheckInAAF;
            AvidWS.Assets.CheckInAAFResponse retVal = ((AvidWS.Assets.AssetsPortType)(this)).CheckInAAF(inValue);
            return retVal.CheckInAAFResponse1;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<AvidWS.Assets.CheckInAAFResponse> AvidWS.Assets.AssetsPortType.CheckInAAFAsync(AvidWS.Assets.CheckInAAFRequest request) {
            return base.Channel.CheckInAAFAsync(request);
        }
        
        public System.Threading.Tasks.Task<AvidWS.Assets.CheckInAAFResponse> CheckInAAFAsync(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.CheckInAAFType CheckInAAF) {
            AvidWS.Assets.CheckInAAFRequest inValue = new AvidWS.Assets.CheckInAAFRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.CheckInAAF = CheckInAAF;
            return ((AvidWS.Assets.AssetsPortType)(this)).CheckInAAFAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AvidWS.Assets.CreateFolderResponse AvidWS.Assets.AssetsPortType.CreateFolder(AvidWS.Assets.CreateFolderRequest request) {
            return base.Channel.CreateFolder(request);
        }
        
        public AvidWS.Assets.CreateFolderResponseType CreateFolder(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.CreateFolderType CreateFolder) {
            AvidWS.Assets.CreateFolderRequest inValue = new AvidWS.Assets.CreateFolderRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.CreateFolder = CreateFolder;
            AvidWS.Assets.CreateFolderResponse retVal = ((AvidWS.Assets.AssetsPortType)(this)).CreateFolder(inValue);
            return retVal.CreateFolderResponse1;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<AvidWS.Assets.CreateFolderResponse> AvidWS.Assets.AssetsPortType.CreateFolderAsync(AvidWS.Assets.CreateFolderRequest request) {
            return base.Channel.CreateFolderAsync(request);
        }
        
        public System.Threading.Tasks.Task<AvidWS.Assets.CreateFolderResponse> CreateFolderAsync(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.CreateFolderType CreateFolder) {
            AvidWS.Assets.CreateFolderRequest inValue = new AvidWS.Assets.CreateFolderRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.CreateFolder = CreateFolder;
            return ((AvidWS.Assets.AssetsPortType)(this)).CreateFolderAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AvidWS.Assets.CreateFoldersResponse AvidWS.Assets.AssetsPortType.CreateFolders(AvidWS.Assets.CreateFoldersRequest request) {
            return base.Channel.CreateFolders(request);
        }
        
        public AvidWS.Assets.CreateFoldersResponseType CreateFolders(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.CreateFoldersType CreateFolders) {
            AvidWS.Assets.CreateFoldersRequest inValue = new AvidWS.Assets.CreateFoldersRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.CreateFolders = CreateFolders;
            AvidWS.Assets.CreateFoldersResponse retVal = ((AvidWS.Assets.AssetsPortType)(this)).CreateFolders(inValue);
            return retVal.CreateFoldersResponse1;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<AvidWS.Assets.CreateFoldersResponse> AvidWS.Assets.AssetsPortType.CreateFoldersAsync(AvidWS.Assets.CreateFoldersRequest request) {
            return base.Channel.CreateFoldersAsync(request);
        }
        
        public System.Threading.Tasks.Task<AvidWS.Assets.CreateFoldersResponse> CreateFoldersAsync(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.CreateFoldersType CreateFolders) {
            AvidWS.Assets.CreateFoldersRequest inValue = new AvidWS.Assets.CreateFoldersRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.CreateFolders = CreateFolders;
            return ((AvidWS.Assets.AssetsPortType)(this)).CreateFoldersAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AvidWS.Assets.CreateMasterClipResponse AvidWS.Assets.AssetsPortType.CreateMasterClip(AvidWS.Assets.CreateMasterClipRequest request) {
            return base.Channel.CreateMasterClip(request);
        }
        
        public AvidWS.Assets.CreateMasterClipResponseType CreateMasterClip(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.CreateMasterClipType CreateMasterClip) {
            AvidWS.Assets.CreateMasterClipRequest inValue = new AvidWS.Assets.CreateMasterClipRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.CreateMasterClip = CreateMasterClip;
            AvidWS.Assets.CreateMasterClipResponse retVal = ((AvidWS.Assets.AssetsPortType)(this)).CreateMasterClip(inValue);
            return retVal.CreateMasterClipResponse1;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<AvidWS.Assets.CreateMasterClipResponse> AvidWS.Assets.AssetsPortType.CreateMasterClipAsync(AvidWS.Assets.CreateMasterClipRequest request) {
            return base.Channel.CreateMasterClipAsync(request);
        }
        
        public System.Threading.Tasks.Task<AvidWS.Assets.CreateMasterClipResponse> CreateMasterClipAsync(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.CreateMasterClipType CreateMasterClip) {
            AvidWS.Assets.CreateMasterClipRequest inValue = new AvidWS.Assets.CreateMasterClipRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.CreateMasterClip = CreateMasterClip;
            return ((AvidWS.Assets.AssetsPortType)(this)).CreateMasterClipAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AvidWS.Assets.CreateShotlistResponse AvidWS.Assets.AssetsPortType.CreateShotlist(AvidWS.Assets.CreateShotlistRequest request) {
            return base.Channel.CreateShotlist(request);
        }
        
        public AvidWS.Assets.CreateShotlistResponseType CreateShotlist(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.CreateShotlistType CreateShotlist) {
            AvidWS.Assets.CreateShotlistRequest inValue = new AvidWS.Assets.CreateShotlistRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.CreateShotlist = CreateShotlist;
            AvidWS.Assets.CreateShotlistResponse retVal = ((AvidWS.Assets.AssetsPortType)(this)).CreateShotlist(inValue);
            return retVal.CreateShotlistResponse1;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<AvidWS.Assets.CreateShotlistResponse> AvidWS.Assets.AssetsPortType.CreateShotlistAsync(AvidWS.Assets.CreateShotlistRequest request) {
            return base.Channel.CreateShotlistAsync(request);
        }
        
        public System.Threading.Tasks.Task<AvidWS.Assets.CreateShotlistResponse> CreateShotlistAsync(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.CreateShotlistType CreateShotlist) {
            AvidWS.Assets.CreateShotlistRequest inValue = new AvidWS.Assets.CreateShotlistRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.CreateShotlist = CreateShotlist;
            return ((AvidWS.Assets.AssetsPortType)(this)).CreateShotlistAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AvidWS.Assets.CreateSubclipResponse AvidWS.Assets.AssetsPortType.CreateSubclip(AvidWS.Assets.CreateSubclipRequest request) {
            return base.Channel.CreateSubclip(request);
        }
        
        public AvidWS.Assets.CreateSubclipResponseType CreateSubclip(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.CreateSubclipType CreateSubclip) {
            AvidWS.Assets.CreateSubclipRequest inValue = new AvidWS.Assets.CreateSubclipRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.CreateSubclip = CreateSubclip;
            AvidWS.Assets.CreateSubclipResponse retVal = ((AvidWS.Assets.AssetsPortType)(this)).CreateSubclip(inValue);
            return retVal.CreateSubclipResponse1;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<AvidWS.Assets.CreateSubclipResponse> AvidWS.Assets.AssetsPortType.CreateSubclipAsync(AvidWS.Assets.CreateSubclipRequest request) {
            return base.Channel.CreateSubclipAsync(request);
        }
        
        public System.Threading.Tasks.Task<AvidWS.Assets.CreateSubclipResponse> CreateSubclipAsync(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.CreateSubclipType CreateSubclip) {
            AvidWS.Assets.CreateSubclipRequest inValue = new AvidWS.Assets.CreateSubclipRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.CreateSubclip = CreateSubclip;
            return ((AvidWS.Assets.AssetsPortType)(this)).CreateSubclipAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AvidWS.Assets.DeleteAssetsResponse AvidWS.Assets.AssetsPortType.DeleteAssets(AvidWS.Assets.DeleteAssetsRequest request) {
            return base.Channel.DeleteAssets(request);
        }
        
        public AvidWS.Assets.DeleteAssetsResponseType DeleteAssets(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.DeleteAssetsType DeleteAssets) {
            AvidWS.Assets.DeleteAssetsRequest inValue = new AvidWS.Assets.DeleteAssetsRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.DeleteAssets = DeleteAssets;
            AvidWS.Assets.DeleteAssetsResponse retVal = ((AvidWS.Assets.AssetsPortType)(this)).DeleteAssets(inValue);
            return retVal.DeleteAssetsResponse1;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<AvidWS.Assets.DeleteAssetsResponse> AvidWS.Assets.AssetsPortType.DeleteAssetsAsync(AvidWS.Assets.DeleteAssetsRequest request) {
            return base.Channel.DeleteAssetsAsync(request);
        }
        
        public System.Threading.Tasks.Task<AvidWS.Assets.DeleteAssetsResponse> DeleteAssetsAsync(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.DeleteAssetsType DeleteAssets) {
            AvidWS.Assets.DeleteAssetsRequest inValue = new AvidWS.Assets.DeleteAssetsRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.DeleteAssets = DeleteAssets;
            return ((AvidWS.Assets.AssetsPortType)(this)).DeleteAssetsAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AvidWS.Assets.DuplicateResponse AvidWS.Assets.AssetsPortType.Duplicate(AvidWS.Assets.DuplicateRequest request) {
            return base.Channel.Duplicate(request);
        }
        
        public AvidWS.Assets.DuplicateResponseType Duplicate(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.DuplicateType Duplicate) {
            AvidWS.Assets.DuplicateRequest inValue = new AvidWS.Assets.DuplicateRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.Duplicate = Duplicate;
            AvidWS.Assets.DuplicateResponse retVal = ((AvidWS.Assets.AssetsPortType)(this)).Duplicate(inValue);
            return retVal.DuplicateResponse1;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<AvidWS.Assets.DuplicateResponse> AvidWS.Assets.AssetsPortType.DuplicateAsync(AvidWS.Assets.DuplicateRequest request) {
            return base.Channel.DuplicateAsync(request);
        }
        
        public System.Threading.Tasks.Task<AvidWS.Assets.DuplicateResponse> DuplicateAsync(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.DuplicateType Duplicate) {
            AvidWS.Assets.DuplicateRequest inValue = new AvidWS.Assets.DuplicateRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.Duplicate = Duplicate;
            return ((AvidWS.Assets.AssetsPortType)(this)).DuplicateAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AvidWS.Assets.FindLinksResponse AvidWS.Assets.AssetsPortType.FindLinks(AvidWS.Assets.FindLinksRequest request) {
            return base.Channel.FindLinks(request);
        }
        
        public AvidWS.Assets.FindLinksResponseType FindLinks(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.FindLinksType FindLinks) {
            AvidWS.Assets.FindLinksRequest inValue = new AvidWS.Assets.FindLinksRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.FindLinks = FindLinks;
            AvidWS.Assets.FindLinksResponse retVal = ((AvidWS.Assets.AssetsPortType)(this)).FindLinks(inValue);
            return retVal.FindLinksResponse1;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<AvidWS.Assets.FindLinksResponse> AvidWS.Assets.AssetsPortType.FindLinksAsync(AvidWS.Assets.FindLinksRequest request) {
            return base.Channel.FindLinksAsync(request);
        }
        
        public System.Threading.Tasks.Task<AvidWS.Assets.FindLinksResponse> FindLinksAsync(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.FindLinksType FindLinks) {
            AvidWS.Assets.FindLinksRequest inValue = new AvidWS.Assets.FindLinksRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.FindLinks = FindLinks;
            return ((AvidWS.Assets.AssetsPortType)(this)).FindLinksAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AvidWS.Assets.FindRelativesResponse AvidWS.Assets.AssetsPortType.FindRelatives(AvidWS.Assets.FindRelativesRequest request) {
            return base.Channel.FindRelatives(request);
        }
        
        public AvidWS.Assets.FindRelativesResponseType FindRelatives(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.FindRelativesType FindRelatives) {
            AvidWS.Assets.FindRelativesRequest inValue = new AvidWS.Assets.FindRelativesRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.FindRelatives = FindRelatives;
            AvidWS.Assets.FindRelativesResponse retVal = ((AvidWS.Assets.AssetsPortType)(this)).FindRelatives(inValue);
            return retVal.FindRelativesResponse1;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<AvidWS.Assets.FindRelativesResponse> AvidWS.Assets.AssetsPortType.FindRelativesAsync(AvidWS.Assets.FindRelativesRequest request) {
            return base.Channel.FindRelativesAsync(request);
        }
        
        public System.Threading.Tasks.Task<AvidWS.Assets.FindRelativesResponse> FindRelativesAsync(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.FindRelativesType FindRelatives) {
            AvidWS.Assets.FindRelativesRequest inValue = new AvidWS.Assets.FindRelativesRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.FindRelatives = FindRelatives;
            return ((AvidWS.Assets.AssetsPortType)(this)).FindRelativesAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AvidWS.Assets.GetAttributesResponse AvidWS.Assets.AssetsPortType.GetAttributes(AvidWS.Assets.GetAttributesRequest request) {
            return base.Channel.GetAttributes(request);
        }
        
        public AvidWS.Assets.GetAttributesResponseType GetAttributes(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.GetAttributesType GetAttributes) {
            AvidWS.Assets.GetAttributesRequest inValue = new AvidWS.Assets.GetAttributesRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.GetAttributes = GetAttributes;
            AvidWS.Assets.GetAttributesResponse retVal = ((AvidWS.Assets.AssetsPortType)(this)).GetAttributes(inValue);
            return retVal.GetAttributesResponse1;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<AvidWS.Assets.GetAttributesResponse> AvidWS.Assets.AssetsPortType.GetAttributesAsync(AvidWS.Assets.GetAttributesRequest request) {
            return base.Channel.GetAttributesAsync(request);
        }
        
        public System.Threading.Tasks.Task<AvidWS.Assets.GetAttributesResponse> GetAttributesAsync(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.GetAttributesType GetAttributes) {
            AvidWS.Assets.GetAttributesRequest inValue = new AvidWS.Assets.GetAttributesRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.GetAttributes = GetAttributes;
            return ((AvidWS.Assets.AssetsPortType)(this)).GetAttributesAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AvidWS.Assets.GetAttributesInternalResponse AvidWS.Assets.AssetsPortType.GetAttributesInternal(AvidWS.Assets.GetAttributesInternalRequest request) {
            return base.Channel.GetAttributesInternal(request);
        }
        
        public AvidWS.Assets.GetAttributesInternalResponseType GetAttributesInternal(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.GetAttributesInternalType GetAttributesInternal) {
            AvidWS.Assets.GetAttributesInternalRequest inValue = new AvidWS.Assets.GetAttributesInternalRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.GetAttributesInternal = GetAttributesInternal;
            AvidWS.Assets.GetAttributesInternalResponse retVal = ((AvidWS.Assets.AssetsPortType)(this)).GetAttributesInternal(inValue);
            return retVal.GetAttributesInternalResponse1;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<AvidWS.Assets.GetAttributesInternalResponse> AvidWS.Assets.AssetsPortType.GetAttributesInternalAsync(AvidWS.Assets.GetAttributesInternalRequest request) {
            return base.Channel.GetAttributesInternalAsync(request);
        }
        
        public System.Threading.Tasks.Task<AvidWS.Assets.GetAttributesInternalResponse> GetAttributesInternalAsync(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.GetAttributesInternalType GetAttributesInternal) {
            AvidWS.Assets.GetAttributesInternalRequest inValue = new AvidWS.Assets.GetAttributesInternalRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.GetAttributesInternal = GetAttributesInternal;
            return ((AvidWS.Assets.AssetsPortType)(this)).GetAttributesInternalAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AvidWS.Assets.GetSegmentsFromCompositionResponse AvidWS.Assets.AssetsPortType.GetSegmentsFromComposition(AvidWS.Assets.GetSegmentsFromCompositionRequest request) {
            return base.Channel.GetSegmentsFromComposition(request);
        }
        
        public AvidWS.Assets.GetSegmentsFromCompositionResponseType GetSegmentsFromComposition(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.GetSegmentsFromCompositionType GetSegmentsFromComposition) {
            AvidWS.Assets.GetSegmentsFromCompositionRequest inValue = new AvidWS.Assets.GetSegmentsFromCompositionRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.GetSegmentsFromComposition = GetSegmentsFromComposition;
            AvidWS.Assets.GetSegmentsFromCompositionResponse retVal = ((AvidWS.Assets.AssetsPortType)(this)).GetSegmentsFromComposition(inValue);
            return retVal.GetSegmentsFromCompositionResponse1;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<AvidWS.Assets.GetSegmentsFromCompositionResponse> AvidWS.Assets.AssetsPortType.GetSegmentsFromCompositionAsync(AvidWS.Assets.GetSegmentsFromCompositionRequest request) {
            return base.Channel.GetSegmentsFromCompositionAsync(request);
        }
        
        public System.Threading.Tasks.Task<AvidWS.Assets.GetSegmentsFromCompositionResponse> GetSegmentsFromCompositionAsync(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.GetSegmentsFromCompositionType GetSegmentsFromComposition) {
            AvidWS.Assets.GetSegmentsFromCompositionRequest inValue = new AvidWS.Assets.GetSegmentsFromCompositionRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.GetSegmentsFromComposition = GetSegmentsFromComposition;
            return ((AvidWS.Assets.AssetsPortType)(this)).GetSegmentsFromCompositionAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AvidWS.Assets.GetCategoriesResponse AvidWS.Assets.AssetsPortType.GetCategories(AvidWS.Assets.GetCategoriesRequest request) {
            return base.Channel.GetCategories(request);
        }
        
        public AvidWS.Assets.GetCategoriesResponseType GetCategories(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.GetCategoriesType GetCategories) {
            AvidWS.Assets.GetCategoriesRequest inValue = new AvidWS.Assets.GetCategoriesRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.GetCategories = GetCategories;
            AvidWS.Assets.GetCategoriesResponse retVal = ((AvidWS.Assets.AssetsPortType)(this)).GetCategories(inValue);
            return retVal.GetCategoriesResponse1;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<AvidWS.Assets.GetCategoriesResponse> AvidWS.Assets.AssetsPortType.GetCategoriesAsync(AvidWS.Assets.GetCategoriesRequest request) {
            return base.Channel.GetCategoriesAsync(request);
        }
        
        public System.Threading.Tasks.Task<AvidWS.Assets.GetCategoriesResponse> GetCategoriesAsync(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.GetCategoriesType GetCategories) {
            AvidWS.Assets.GetCategoriesRequest inValue = new AvidWS.Assets.GetCategoriesRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.GetCategories = GetCategories;
            return ((AvidWS.Assets.AssetsPortType)(this)).GetCategoriesAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AvidWS.Assets.GetChildrenResponse AvidWS.Assets.AssetsPortType.GetChildren(AvidWS.Assets.GetChildrenRequest request) {
            return base.Channel.GetChildren(request);
        }
        
        public AvidWS.Assets.GetChildrenResponseType GetChildren(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.GetChildrenType GetChildren) {
            AvidWS.Assets.GetChildrenRequest inValue = new AvidWS.Assets.GetChildrenRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.GetChildren = GetChildren;
            AvidWS.Assets.GetChildrenResponse retVal = ((AvidWS.Assets.AssetsPortType)(this)).GetChildren(inValue);
            return retVal.GetChildrenResponse1;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<AvidWS.Assets.GetChildrenResponse> AvidWS.Assets.AssetsPortType.GetChildrenAsync(AvidWS.Assets.GetChildrenRequest request) {
            return base.Channel.GetChildrenAsync(request);
        }
        
        public System.Threading.Tasks.Task<AvidWS.Assets.GetChildrenResponse> GetChildrenAsync(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.GetChildrenType GetChildren) {
            AvidWS.Assets.GetChildrenRequest inValue = new AvidWS.Assets.GetChildrenRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.GetChildren = GetChildren;
            return ((AvidWS.Assets.AssetsPortType)(this)).GetChildrenAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AvidWS.Assets.GetCustomUserAttributesResponse AvidWS.Assets.AssetsPortType.GetCustomUserAttributes(AvidWS.Assets.GetCustomUserAttributesRequest request) {
            return base.Channel.GetCustomUserAttributes(request);
        }
        
        public AvidWS.Assets.GetCustomUserAttributesResponseType GetCustomUserAttributes(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.GetCustomUserAttributesType GetCustomUserAttributes) {
            AvidWS.Assets.GetCustomUserAttributesRequest inValue = new AvidWS.Assets.GetCustomUserAttributesRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.GetCustomUserAttributes = GetCustomUserAttributes;
            AvidWS.Assets.GetCustomUserAttributesResponse retVal = ((AvidWS.Assets.AssetsPortType)(this)).GetCustomUserAttributes(inValue);
            return retVal.GetCustomUserAttributesResponse1;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<AvidWS.Assets.GetCustomUserAttributesResponse> AvidWS.Assets.AssetsPortType.GetCustomUserAttributesAsync(AvidWS.Assets.GetCustomUserAttributesRequest request) {
            return base.Channel.GetCustomUserAttributesAsync(request);
        }
        
        public System.Threading.Tasks.Task<AvidWS.Assets.GetCustomUserAttributesResponse> GetCustomUserAttributesAsync(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.GetCustomUserAttributesType GetCustomUserAttributes) {
            AvidWS.Assets.GetCustomUserAttributesRequest inValue = new AvidWS.Assets.GetCustomUserAttributesRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.GetCustomUserAttributes = GetCustomUserAttributes;
            return ((AvidWS.Assets.AssetsPortType)(this)).GetCustomUserAttributesAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AvidWS.Assets.GetFileDetailsResponse AvidWS.Assets.AssetsPortType.GetFileDetails(AvidWS.Assets.GetFileDetailsRequest request) {
            return base.Channel.GetFileDetails(request);
        }
        
        public AvidWS.Assets.GetFileDetailsResponseType GetFileDetails(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.GetFileDetailsType GetFileDetails) {
            AvidWS.Assets.GetFileDetailsRequest inValue = new AvidWS.Assets.GetFileDetailsRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.GetFileDetails = GetFileDetails;
            AvidWS.Assets.GetFileDetailsResponse retVal = ((AvidWS.Assets.AssetsPortType)(this)).GetFileDetails(inValue);
            return retVal.GetFileDetailsResponse1;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<AvidWS.Assets.GetFileDetailsResponse> AvidWS.Assets.AssetsPortType.GetFileDetailsAsync(AvidWS.Assets.GetFileDetailsRequest request) {
            return base.Channel.GetFileDetailsAsync(request);
        }
        
        public System.Threading.Tasks.Task<AvidWS.Assets.GetFileDetailsResponse> GetFileDetailsAsync(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.GetFileDetailsType GetFileDetails) {
            AvidWS.Assets.GetFileDetailsRequest inValue = new AvidWS.Assets.GetFileDetailsRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.GetFileDetails = GetFileDetails;
            return ((AvidWS.Assets.AssetsPortType)(this)).GetFileDetailsAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AvidWS.Assets.GetHeadframeResponse AvidWS.Assets.AssetsPortType.GetHeadframe(AvidWS.Assets.GetHeadframeRequest request) {
            return base.Channel.GetHeadframe(request);
        }
        
        public AvidWS.Assets.GetHeadframeResponseType GetHeadframe(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.GetHeadframeType GetHeadframe) {
            AvidWS.Assets.GetHeadframeRequest inValue = new AvidWS.Assets.GetHeadframeRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.GetHeadframe = GetHeadframe;
            AvidWS.Assets.GetHeadframeResponse retVal = ((AvidWS.Assets.AssetsPortType)(this)).GetHeadframe(inValue);
            return retVal.GetHeadframeResponse1;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<AvidWS.Assets.GetHeadframeResponse> AvidWS.Assets.AssetsPortType.GetHeadframeAsync(AvidWS.Assets.GetHeadframeRequest request) {
            return base.Channel.GetHeadframeAsync(request);
        }
        
        public System.Threading.Tasks.Task<AvidWS.Assets.GetHeadframeResponse> GetHeadframeAsync(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.GetHeadframeType GetHeadframe) {
            AvidWS.Assets.GetHeadframeRequest inValue = new AvidWS.Assets.GetHeadframeRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.GetHeadframe = GetHeadframe;
            return ((AvidWS.Assets.AssetsPortType)(this)).GetHeadframeAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AvidWS.Assets.GetLatestResponse AvidWS.Assets.AssetsPortType.GetLatest(AvidWS.Assets.GetLatestRequest request) {
            return base.Channel.GetLatest(request);
        }
        
        public AvidWS.Assets.GetLatestResponseType GetLatest(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.GetLatestType GetLatest) {
            AvidWS.Assets.GetLatestRequest inValue = new AvidWS.Assets.GetLatestRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.GetLatest = GetLatest;
            AvidWS.Assets.GetLatestResponse retVal = ((AvidWS.Assets.AssetsPortType)(this)).GetLatest(inValue);
            return retVal.GetLatestResponse1;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<AvidWS.Assets.GetLatestResponse> AvidWS.Assets.AssetsPortType.GetLatestAsync(AvidWS.Assets.GetLatestRequest request) {
            return base.Channel.GetLatestAsync(request);
        }
        
        public System.Threading.Tasks.Task<AvidWS.Assets.GetLatestResponse> GetLatestAsync(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.GetLatestType GetLatest) {
            AvidWS.Assets.GetLatestRequest inValue = new AvidWS.Assets.GetLatestRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.GetLatest = GetLatest;
            return ((AvidWS.Assets.AssetsPortType)(this)).GetLatestAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AvidWS.Assets.GetLocatorsResponse AvidWS.Assets.AssetsPortType.GetLocators(AvidWS.Assets.GetLocatorsRequest request) {
            return base.Channel.GetLocators(request);
        }
        
        public AvidWS.Assets.GetLocatorsResponseType GetLocators(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.GetLocatorsType GetLocators) {
            AvidWS.Assets.GetLocatorsRequest inValue = new AvidWS.Assets.GetLocatorsRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.GetLocators = GetLocators;
            AvidWS.Assets.GetLocatorsResponse retVal = ((AvidWS.Assets.AssetsPortType)(this)).GetLocators(inValue);
            return retVal.GetLocatorsResponse1;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<AvidWS.Assets.GetLocatorsResponse> AvidWS.Assets.AssetsPortType.GetLocatorsAsync(AvidWS.Assets.GetLocatorsRequest request) {
            return base.Channel.GetLocatorsAsync(request);
        }
        
        public System.Threading.Tasks.Task<AvidWS.Assets.GetLocatorsResponse> GetLocatorsAsync(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.GetLocatorsType GetLocators) {
            AvidWS.Assets.GetLocatorsRequest inValue = new AvidWS.Assets.GetLocatorsRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.GetLocators = GetLocators;
            return ((AvidWS.Assets.AssetsPortType)(this)).GetLocatorsAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AvidWS.Assets.GetUMIDLocatorsResponse AvidWS.Assets.AssetsPortType.GetUMIDLocators(AvidWS.Assets.GetUMIDLocatorsRequest request) {
            return base.Channel.GetUMIDLocators(request);
        }
        
        public AvidWS.Assets.GetUMIDLocatorsResponseType GetUMIDLocators(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.GetLocatorsType GetUMIDLocators) {
            AvidWS.Assets.GetUMIDLocatorsRequest inValue = new AvidWS.Assets.GetUMIDLocatorsRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.GetUMIDLocators = GetUMIDLocators;
            AvidWS.Assets.GetUMIDLocatorsResponse retVal = ((AvidWS.Assets.AssetsPortType)(this)).GetUMIDLocators(inValue);
            return retVal.GetUMIDLocatorsResponse1;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<AvidWS.Assets.GetUMIDLocatorsResponse> AvidWS.Assets.AssetsPortType.GetUMIDLocatorsAsync(AvidWS.Assets.GetUMIDLocatorsRequest request) {
            return base.Channel.GetUMIDLocatorsAsync(request);
        }
        
        public System.Threading.Tasks.Task<AvidWS.Assets.GetUMIDLocatorsResponse> GetUMIDLocatorsAsync(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.GetLocatorsType GetUMIDLocators) {
            AvidWS.Assets.GetUMIDLocatorsRequest inValue = new AvidWS.Assets.GetUMIDLocatorsRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.GetUMIDLocators = GetUMIDLocators;
            return ((AvidWS.Assets.AssetsPortType)(this)).GetUMIDLocatorsAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AvidWS.Assets.GetMetaSyncXMLResponse AvidWS.Assets.AssetsPortType.GetMetaSyncXML(AvidWS.Assets.GetMetaSyncXMLRequest request) {
            return base.Channel.GetMetaSyncXML(request);
        }
        
        public AvidWS.Assets.GetMetaSyncXMLResponseType GetMetaSyncXML(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.GetMetaSyncXMLType GetMetaSyncXML) {
            AvidWS.Assets.GetMetaSyncXMLRequest inValue = new AvidWS.Assets.GetMetaSyncXMLRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.GetMetaSyncXML = GetMetaSyncXML;
            AvidWS.Assets.GetMetaSyncXMLResponse retVal = ((AvidWS.Assets.AssetsPortType)(this)).GetMetaSyncXML(inValue);
            return retVal.GetMetaSyncXMLResponse1;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<AvidWS.Assets.GetMetaSyncXMLResponse> AvidWS.Assets.AssetsPortType.GetMetaSyncXMLAsync(AvidWS.Assets.GetMetaSyncXMLRequest request) {
            return base.Channel.GetMetaSyncXMLAsync(request);
        }
        
        public System.Threading.Tasks.Task<AvidWS.Assets.GetMetaSyncXMLResponse> GetMetaSyncXMLAsync(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.GetMetaSyncXMLType GetMetaSyncXML) {
            AvidWS.Assets.GetMetaSyncXMLRequest inValue = new AvidWS.Assets.GetMetaSyncXMLRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.GetMetaSyncXML = GetMetaSyncXML;
            return ((AvidWS.Assets.AssetsPortType)(this)).GetMetaSyncXMLAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AvidWS.Assets.GetReservationsResponse AvidWS.Assets.AssetsPortType.GetReservations(AvidWS.Assets.GetReservationsRequest request) {
            return base.Channel.GetReservations(request);
        }
        
        public AvidWS.Assets.GetReservationsResponseType GetReservations(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.GetReservationsType GetReservations) {
            AvidWS.Assets.GetReservationsRequest inValue = new AvidWS.Assets.GetReservationsRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.GetReservations = GetReservations;
            AvidWS.Assets.GetReservationsResponse retVal = ((AvidWS.Assets.AssetsPortType)(this)).GetReservations(inValue);
            return retVal.GetReservationsResponse1;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<AvidWS.Assets.GetReservationsResponse> AvidWS.Assets.AssetsPortType.GetReservationsAsync(AvidWS.Assets.GetReservationsRequest request) {
            return base.Channel.GetReservationsAsync(request);
        }
        
        public System.Threading.Tasks.Task<AvidWS.Assets.GetReservationsResponse> GetReservationsAsync(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.GetReservationsType GetReservations) {
            AvidWS.Assets.GetReservationsRequest inValue = new AvidWS.Assets.GetReservationsRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.GetReservations = GetReservations;
            return ((AvidWS.Assets.AssetsPortType)(this)).GetReservationsAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AvidWS.Assets.GetResolutionsResponse AvidWS.Assets.AssetsPortType.GetResolutions(AvidWS.Assets.GetResolutionsRequest request) {
            return base.Channel.GetResolutions(request);
        }
        
        public AvidWS.Assets.GetResolutionsResponseType GetResolutions(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.GetResolutionsType GetResolutions) {
            AvidWS.Assets.GetResolutionsRequest inValue = new AvidWS.Assets.GetResolutionsRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.GetResolutions = GetResolutions;
            AvidWS.Assets.GetResolutionsResponse retVal = ((AvidWS.Assets.AssetsPortType)(this)).GetResolutions(inValue);
            return retVal.GetResolutionsResponse1;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<AvidWS.Assets.GetResolutionsResponse> AvidWS.Assets.AssetsPortType.GetResolutionsAsync(AvidWS.Assets.GetResolutionsRequest request) {
            return base.Channel.GetResolutionsAsync(request);
        }
        
        public System.Threading.Tasks.Task<AvidWS.Assets.GetResolutionsResponse> GetResolutionsAsync(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.GetResolutionsType GetResolutions) {
            AvidWS.Assets.GetResolutionsRequest inValue = new AvidWS.Assets.GetResolutionsRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.GetResolutions = GetResolutions;
            return ((AvidWS.Assets.AssetsPortType)(this)).GetResolutionsAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AvidWS.Assets.GetRestrictionsResponse AvidWS.Assets.AssetsPortType.GetRestrictions(AvidWS.Assets.GetRestrictionsRequest request) {
            return base.Channel.GetRestrictions(request);
        }
        
        public AvidWS.Assets.GetRestrictionsResponseType GetRestrictions(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.GetRestrictionsType GetRestrictions) {
            AvidWS.Assets.GetRestrictionsRequest inValue = new AvidWS.Assets.GetRestrictionsRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.GetRestrictions = GetRestrictions;
            AvidWS.Assets.GetRestrictionsResponse retVal = ((AvidWS.Assets.AssetsPortType)(this)).GetRestrictions(inValue);
            return retVal.GetRestrictionsResponse1;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<AvidWS.Assets.GetRestrictionsResponse> AvidWS.Assets.AssetsPortType.GetRestrictionsAsync(AvidWS.Assets.GetRestrictionsRequest request) {
            return base.Channel.GetRestrictionsAsync(request);
        }
        
        public System.Threading.Tasks.Task<AvidWS.Assets.GetRestrictionsResponse> GetRestrictionsAsync(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.GetRestrictionsType GetRestrictions) {
            AvidWS.Assets.GetRestrictionsRequest inValue = new AvidWS.Assets.GetRestrictionsRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.GetRestrictions = GetRestrictions;
            return ((AvidWS.Assets.AssetsPortType)(this)).GetRestrictionsAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AvidWS.Assets.GetStreamingURLResponse AvidWS.Assets.AssetsPortType.GetStreamingURL(AvidWS.Assets.GetStreamingURLRequest request) {
            return base.Channel.GetStreamingURL(request);
        }
        
        public AvidWS.Assets.GetStreamingURLResponseType GetStreamingURL(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.GetStreamingURLType GetStreamingURL) {
            AvidWS.Assets.GetStreamingURLRequest inValue = new AvidWS.Assets.GetStreamingURLRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.GetStreamingURL = GetStreamingURL;
            AvidWS.Assets.GetStreamingURLResponse retVal = ((AvidWS.Assets.AssetsPortType)(this)).GetStreamingURL(inValue);
            return retVal.GetStreamingURLResponse1;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<AvidWS.Assets.GetStreamingURLResponse> AvidWS.Assets.AssetsPortType.GetStreamingURLAsync(AvidWS.Assets.GetStreamingURLRequest request) {
            return base.Channel.GetStreamingURLAsync(request);
        }
        
        public System.Threading.Tasks.Task<AvidWS.Assets.GetStreamingURLResponse> GetStreamingURLAsync(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.GetStreamingURLType GetStreamingURL) {
            AvidWS.Assets.GetStreamingURLRequest inValue = new AvidWS.Assets.GetStreamingURLRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.GetStreamingURL = GetStreamingURL;
            return ((AvidWS.Assets.AssetsPortType)(this)).GetStreamingURLAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AvidWS.Assets.LinkToMOBResponse AvidWS.Assets.AssetsPortType.LinkToMOB(AvidWS.Assets.LinkToMOBRequest request) {
            return base.Channel.LinkToMOB(request);
        }
        
        public AvidWS.Assets.LinkToMOBResponseType LinkToMOB(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.LinkToMOBType LinkToMOB) {
            AvidWS.Assets.LinkToMOBRequest inValue = new AvidWS.Assets.LinkToMOBRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.LinkToMOB = LinkToMOB;
            AvidWS.Assets.LinkToMOBResponse retVal = ((AvidWS.Assets.AssetsPortType)(this)).LinkToMOB(inValue);
            return retVal.LinkToMOBResponse1;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<AvidWS.Assets.LinkToMOBResponse> AvidWS.Assets.AssetsPortType.LinkToMOBAsync(AvidWS.Assets.LinkToMOBRequest request) {
            return base.Channel.LinkToMOBAsync(request);
        }
        
        public System.Threading.Tasks.Task<AvidWS.Assets.LinkToMOBResponse> LinkToMOBAsync(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.LinkToMOBType LinkToMOB) {
            AvidWS.Assets.LinkToMOBRequest inValue = new AvidWS.Assets.LinkToMOBRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.LinkToMOB = LinkToMOB;
            return ((AvidWS.Assets.AssetsPortType)(this)).LinkToMOBAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AvidWS.Assets.ModifyFolderACLsResponse AvidWS.Assets.AssetsPortType.ModifyFolderACLs(AvidWS.Assets.ModifyFolderACLsRequest request) {
            return base.Channel.ModifyFolderACLs(request);
        }
        
        public AvidWS.Assets.ModifyFolderACLsResponseType ModifyFolderACLs(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.ModifyFolderACLsType ModifyFolderACLs) {
            AvidWS.Assets.ModifyFolderACLsRequest inValue = new AvidWS.Assets.ModifyFolderACLsRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.ModifyFolderACLs = ModifyFolderACLs;
            AvidWS.Assets.ModifyFolderACLsResponse retVal = ((AvidWS.Assets.AssetsPortType)(this)).ModifyFolderACLs(inValue);
            return retVal.ModifyFolderACLsResponse1;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<AvidWS.Assets.ModifyFolderACLsResponse> AvidWS.Assets.AssetsPortType.ModifyFolderACLsAsync(AvidWS.Assets.ModifyFolderACLsRequest request) {
            return base.Channel.ModifyFolderACLsAsync(request);
        }
        
        public System.Threading.Tasks.Task<AvidWS.Assets.ModifyFolderACLsResponse> ModifyFolderACLsAsync(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.ModifyFolderACLsType ModifyFolderACLs) {
            AvidWS.Assets.ModifyFolderACLsRequest inValue = new AvidWS.Assets.ModifyFolderACLsRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.ModifyFolderACLs = ModifyFolderACLs;
            return ((AvidWS.Assets.AssetsPortType)(this)).ModifyFolderACLsAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AvidWS.Assets.MoveResponse AvidWS.Assets.AssetsPortType.Move(AvidWS.Assets.MoveRequest request) {
            return base.Channel.Move(request);
        }
        
        public AvidWS.Assets.MoveResponseType Move(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.MoveType Move) {
            AvidWS.Assets.MoveRequest inValue = new AvidWS.Assets.MoveRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.Move = Move;
            AvidWS.Assets.MoveResponse retVal = ((AvidWS.Assets.AssetsPortType)(this)).Move(inValue);
            return retVal.MoveResponse1;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<AvidWS.Assets.MoveResponse> AvidWS.Assets.AssetsPortType.MoveAsync(AvidWS.Assets.MoveRequest request) {
            return base.Channel.MoveAsync(request);
        }
        
        public System.Threading.Tasks.Task<AvidWS.Assets.MoveResponse> MoveAsync(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.MoveType Move) {
            AvidWS.Assets.MoveRequest inValue = new AvidWS.Assets.MoveRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.Move = Move;
            return ((AvidWS.Assets.AssetsPortType)(this)).MoveAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AvidWS.Assets.RenameResponse AvidWS.Assets.AssetsPortType.Rename(AvidWS.Assets.RenameRequest request) {
            return base.Channel.Rename(request);
        }
        
        public AvidWS.Assets.RenameResponseType Rename(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.RenameType Rename) {
            AvidWS.Assets.RenameRequest inValue = new AvidWS.Assets.RenameRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.Rename = Rename;
            AvidWS.Assets.RenameResponse retVal = ((AvidWS.Assets.AssetsPortType)(this)).Rename(inValue);
            return retVal.RenameResponse1;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<AvidWS.Assets.RenameResponse> AvidWS.Assets.AssetsPortType.RenameAsync(AvidWS.Assets.RenameRequest request) {
            return base.Channel.RenameAsync(request);
        }
        
        public System.Threading.Tasks.Task<AvidWS.Assets.RenameResponse> RenameAsync(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.RenameType Rename) {
            AvidWS.Assets.RenameRequest inValue = new AvidWS.Assets.RenameRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.Rename = Rename;
            return ((AvidWS.Assets.AssetsPortType)(this)).RenameAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AvidWS.Assets.RemoveLocatorsResponse AvidWS.Assets.AssetsPortType.RemoveLocators(AvidWS.Assets.RemoveLocatorsRequest request) {
            return base.Channel.RemoveLocators(request);
        }
        
        public AvidWS.Assets.RemoveLocatorsResponseType RemoveLocators(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.RemoveLocatorsType RemoveLocators) {
            AvidWS.Assets.RemoveLocatorsRequest inValue = new AvidWS.Assets.RemoveLocatorsRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.RemoveLocators = RemoveLocators;
            AvidWS.Assets.RemoveLocatorsResponse retVal = ((AvidWS.Assets.AssetsPortType)(this)).RemoveLocators(inValue);
            return retVal.RemoveLocatorsResponse1;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<AvidWS.Assets.RemoveLocatorsResponse> AvidWS.Assets.AssetsPortType.RemoveLocatorsAsync(AvidWS.Assets.RemoveLocatorsRequest request) {
            return base.Channel.RemoveLocatorsAsync(request);
        }
        
        public System.Threading.Tasks.Task<AvidWS.Assets.RemoveLocatorsResponse> RemoveLocatorsAsync(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.RemoveLocatorsType RemoveLocators) {
            AvidWS.Assets.RemoveLocatorsRequest inValue = new AvidWS.Assets.RemoveLocatorsRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.RemoveLocators = RemoveLocators;
            return ((AvidWS.Assets.AssetsPortType)(this)).RemoveLocatorsAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AvidWS.Assets.RemoveUMIDLocatorsResponse AvidWS.Assets.AssetsPortType.RemoveUMIDLocators(AvidWS.Assets.RemoveUMIDLocatorsRequest request) {
            return base.Channel.RemoveUMIDLocators(request);
        }
        
        public AvidWS.Assets.RemoveLocatorsResponseType RemoveUMIDLocators(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.RemoveUMIDLocatorsType RemoveUMIDLocators) {
            AvidWS.Assets.RemoveUMIDLocatorsRequest inValue = new AvidWS.Assets.RemoveUMIDLocatorsRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.RemoveUMIDLocators = RemoveUMIDLocators;
            AvidWS.Assets.RemoveUMIDLocatorsResponse retVal = ((AvidWS.Assets.AssetsPortType)(this)).RemoveUMIDLocators(inValue);
            return retVal.RemoveUMIDLocatorsResponse1;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<AvidWS.Assets.RemoveUMIDLocatorsResponse> AvidWS.Assets.AssetsPortType.RemoveUMIDLocatorsAsync(AvidWS.Assets.RemoveUMIDLocatorsRequest request) {
            return base.Channel.RemoveUMIDLocatorsAsync(request);
        }
        
        public System.Threading.Tasks.Task<AvidWS.Assets.RemoveUMIDLocatorsResponse> RemoveUMIDLocatorsAsync(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.RemoveUMIDLocatorsType RemoveUMIDLocators) {
            AvidWS.Assets.RemoveUMIDLocatorsRequest inValue = new AvidWS.Assets.RemoveUMIDLocatorsRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.RemoveUMIDLocators = RemoveUMIDLocators;
            return ((AvidWS.Assets.AssetsPortType)(this)).RemoveUMIDLocatorsAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AvidWS.Assets.RemoveReservationsResponse AvidWS.Assets.AssetsPortType.RemoveReservations(AvidWS.Assets.RemoveReservationsRequest request) {
            return base.Channel.RemoveReservations(request);
        }
        
        public AvidWS.Assets.RemoveReservationsResponseType RemoveReservations(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.RemoveReservationsType RemoveReservations) {
            AvidWS.Assets.RemoveReservationsRequest inValue = new AvidWS.Assets.RemoveReservationsRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.RemoveReservations = RemoveReservations;
            AvidWS.Assets.RemoveReservationsResponse retVal = ((AvidWS.Assets.AssetsPortType)(this)).RemoveReservations(inValue);
            return retVal.RemoveReservationsResponse1;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<AvidWS.Assets.RemoveReservationsResponse> AvidWS.Assets.AssetsPortType.RemoveReservationsAsync(AvidWS.Assets.RemoveReservationsRequest request) {
            return base.Channel.RemoveReservationsAsync(request);
        }
        
        public System.Threading.Tasks.Task<AvidWS.Assets.RemoveReservationsResponse> RemoveReservationsAsync(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.RemoveReservationsType RemoveReservations) {
            AvidWS.Assets.RemoveReservationsRequest inValue = new AvidWS.Assets.RemoveReservationsRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.RemoveReservations = RemoveReservations;
            return ((AvidWS.Assets.AssetsPortType)(this)).RemoveReservationsAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AvidWS.Assets.SaveLocatorsResponse AvidWS.Assets.AssetsPortType.SaveLocators(AvidWS.Assets.SaveLocatorsRequest request) {
            return base.Channel.SaveLocators(request);
        }
        
        public AvidWS.Assets.SaveLocatorsResponseType SaveLocators(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.SaveLocatorsType SaveLocators) {
            AvidWS.Assets.SaveLocatorsRequest inValue = new AvidWS.Assets.SaveLocatorsRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.SaveLocators = SaveLocators;
            AvidWS.Assets.SaveLocatorsResponse retVal = ((AvidWS.Assets.AssetsPortType)(this)).SaveLocators(inValue);
            return retVal.SaveLocatorsResponse1;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<AvidWS.Assets.SaveLocatorsResponse> AvidWS.Assets.AssetsPortType.SaveLocatorsAsync(AvidWS.Assets.SaveLocatorsRequest request) {
            return base.Channel.SaveLocatorsAsync(request);
        }
        
        public System.Threading.Tasks.Task<AvidWS.Assets.SaveLocatorsResponse> SaveLocatorsAsync(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.SaveLocatorsType SaveLocators) {
            AvidWS.Assets.SaveLocatorsRequest inValue = new AvidWS.Assets.SaveLocatorsRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.SaveLocators = SaveLocators;
            return ((AvidWS.Assets.AssetsPortType)(this)).SaveLocatorsAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AvidWS.Assets.SaveUMIDLocatorsResponse AvidWS.Assets.AssetsPortType.SaveUMIDLocators(AvidWS.Assets.SaveUMIDLocatorsRequest request) {
            return base.Channel.SaveUMIDLocators(request);
        }
        
        public AvidWS.Assets.SaveUMIDLocatorsResponseType SaveUMIDLocators(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.SaveUMIDLocatorsType SaveUMIDLocators) {
            AvidWS.Assets.SaveUMIDLocatorsRequest inValue = new AvidWS.Assets.SaveUMIDLocatorsRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.SaveUMIDLocators = SaveUMIDLocators;
            AvidWS.Assets.SaveUMIDLocatorsResponse retVal = ((AvidWS.Assets.AssetsPortType)(this)).SaveUMIDLocators(inValue);
            return retVal.SaveUMIDLocatorsResponse1;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<AvidWS.Assets.SaveUMIDLocatorsResponse> AvidWS.Assets.AssetsPortType.SaveUMIDLocatorsAsync(AvidWS.Assets.SaveUMIDLocatorsRequest request) {
            return base.Channel.SaveUMIDLocatorsAsync(request);
        }
        
        public System.Threading.Tasks.Task<AvidWS.Assets.SaveUMIDLocatorsResponse> SaveUMIDLocatorsAsync(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.SaveUMIDLocatorsType SaveUMIDLocators) {
            AvidWS.Assets.SaveUMIDLocatorsRequest inValue = new AvidWS.Assets.SaveUMIDLocatorsRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.SaveUMIDLocators = SaveUMIDLocators;
            return ((AvidWS.Assets.AssetsPortType)(this)).SaveUMIDLocatorsAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AvidWS.Assets.SearchResponse AvidWS.Assets.AssetsPortType.Search(AvidWS.Assets.SearchRequest request) {
            return base.Channel.Search(request);
        }
        
        public AvidWS.Assets.SearchResponseType Search(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.SearchType Search) {
            AvidWS.Assets.SearchRequest inValue = new AvidWS.Assets.SearchRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.Search = Search;
            AvidWS.Assets.SearchResponse retVal = ((AvidWS.Assets.AssetsPortType)(this)).Search(inValue);
            return retVal.SearchResponse1;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<AvidWS.Assets.SearchResponse> AvidWS.Assets.AssetsPortType.SearchAsync(AvidWS.Assets.SearchRequest request) {
            return base.Channel.SearchAsync(request);
        }
        
        public System.Threading.Tasks.Task<AvidWS.Assets.SearchResponse> SearchAsync(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.SearchType Search) {
            AvidWS.Assets.SearchRequest inValue = new AvidWS.Assets.SearchRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.Search = Search;
            return ((AvidWS.Assets.AssetsPortType)(this)).SearchAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AvidWS.Assets.SetAttributesResponse AvidWS.Assets.AssetsPortType.SetAttributes(AvidWS.Assets.SetAttributesRequest request) {
            return base.Channel.SetAttributes(request);
        }
        
        public AvidWS.Assets.SetAttributesResponseType SetAttributes(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.SetAttributesType SetAttributes) {
            AvidWS.Assets.SetAttributesRequest inValue = new AvidWS.Assets.SetAttributesRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.SetAttributes = SetAttributes;
            AvidWS.Assets.SetAttributesResponse retVal = ((AvidWS.Assets.AssetsPortType)(this)).SetAttributes(inValue);
            return retVal.SetAttributesResponse1;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<AvidWS.Assets.SetAttributesResponse> AvidWS.Assets.AssetsPortType.SetAttributesAsync(AvidWS.Assets.SetAttributesRequest request) {
            return base.Channel.SetAttributesAsync(request);
        }
        
        public System.Threading.Tasks.Task<AvidWS.Assets.SetAttributesResponse> SetAttributesAsync(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.SetAttributesType SetAttributes) {
            AvidWS.Assets.SetAttributesRequest inValue = new AvidWS.Assets.SetAttributesRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.SetAttributes = SetAttributes;
            return ((AvidWS.Assets.AssetsPortType)(this)).SetAttributesAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AvidWS.Assets.SetCategoriesResponse AvidWS.Assets.AssetsPortType.SetCategories(AvidWS.Assets.SetCategoriesRequest request) {
            return base.Channel.SetCategories(request);
        }
        
        public AvidWS.Assets.SetCategoriesResponseType SetCategories(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.SetCategoriesType SetCategories) {
            AvidWS.Assets.SetCategoriesRequest inValue = new AvidWS.Assets.SetCategoriesRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.SetCategories = SetCategories;
            AvidWS.Assets.SetCategoriesResponse retVal = ((AvidWS.Assets.AssetsPortType)(this)).SetCategories(inValue);
            return retVal.SetCategoriesResponse1;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<AvidWS.Assets.SetCategoriesResponse> AvidWS.Assets.AssetsPortType.SetCategoriesAsync(AvidWS.Assets.SetCategoriesRequest request) {
            return base.Channel.SetCategoriesAsync(request);
        }
        
        public System.Threading.Tasks.Task<AvidWS.Assets.SetCategoriesResponse> SetCategoriesAsync(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.SetCategoriesType SetCategories) {
            AvidWS.Assets.SetCategoriesRequest inValue = new AvidWS.Assets.SetCategoriesRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.SetCategories = SetCategories;
            return ((AvidWS.Assets.AssetsPortType)(this)).SetCategoriesAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AvidWS.Assets.SetHeadframeResponse AvidWS.Assets.AssetsPortType.SetHeadframe(AvidWS.Assets.SetHeadframeRequest request) {
            return base.Channel.SetHeadframe(request);
        }
        
        public AvidWS.Assets.SetHeadframeResponseType SetHeadframe(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.SetHeadframeType SetHeadframe) {
            AvidWS.Assets.SetHeadframeRequest inValue = new AvidWS.Assets.SetHeadframeRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.SetHeadframe = SetHeadframe;
            AvidWS.Assets.SetHeadframeResponse retVal = ((AvidWS.Assets.AssetsPortType)(this)).SetHeadframe(inValue);
            return retVal.SetHeadframeResponse1;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<AvidWS.Assets.SetHeadframeResponse> AvidWS.Assets.AssetsPortType.SetHeadframeAsync(AvidWS.Assets.SetHeadframeRequest request) {
            return base.Channel.SetHeadframeAsync(request);
        }
        
        public System.Threading.Tasks.Task<AvidWS.Assets.SetHeadframeResponse> SetHeadframeAsync(AvidWS.Assets.UserCredentialsType UserCredentials, AvidWS.Assets.SetHeadframeType SetHeadframe) {
            AvidWS.Assets.SetHeadframeRequest inValue = new AvidWS.Assets.SetHeadframeRequest();
            inValue.UserCredentials = UserCredentials;
            inValue.SetHeadframe = SetHeadframe;
            return ((AvidWS.Assets.AssetsPortType)(this)).SetHeadframeAsync(inValue);
        }
        
        public virtual System.Threading.Tasks.Task OpenAsync() {
            return System.Threading.Tasks.Task.Factory.FromAsync(((System.ServiceModel.ICommunicationObject)(this)).BeginOpen(null, null), new System.Action<System.IAsyncResult>(((System.ServiceModel.ICommunicationObject)(this)).EndOpen));
        }
        
        public virtual System.Threading.Tasks.Task CloseAsync() {
            return System.Threading.Tasks.Task.Factory.FromAsync(((System.ServiceModel.ICommunicationObject)(this)).BeginClose(null, null), new System.Action<System.IAsyncResult>(((System.ServiceModel.ICommunicationObject)(this)).EndClose));
        }
        
        private static System.ServiceModel.Channels.Binding GetBindingForEndpoint(EndpointConfiguration endpointConfiguration) {
            if ((endpointConfiguration == EndpointConfiguration.AssetsPort)) {
                System.ServiceModel.BasicHttpBinding result = new System.ServiceModel.BasicHttpBinding();
                result.MaxBufferSize = int.MaxValue;
                result.ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max;
                result.MaxReceivedMessageSize = 2147483647;
                result.AllowCookies = true;
                return result;
            }
            throw new System.InvalidOperationException(string.Format("Could not find endpoint with name \'{0}\'.", endpointConfiguration));
        }
        
        private static System.ServiceModel.EndpointAddress GetEndpointAddress(EndpointConfiguration endpointConfiguration) {
            if ((endpointConfiguration == EndpointConfiguration.AssetsPort)) {
                return new System.ServiceModel.EndpointAddress("http://mam-host.example:3400/services/Assets");
            }
            throw new System.InvalidOperationException(string.Format("Could not find endpoint with name \'{0}\'.", endpointConfiguration));
        }
        
        private static System.ServiceModel.Channels.Binding GetDefaultBinding() {
            return AssetsPortTypeClient.GetBindingForEndpoint(EndpointConfiguration.AssetsPort);
        }
        
        private static System.ServiceModel.EndpointAddress GetDefaultEndpointAddress() {
            return AssetsPortTypeClient.GetEndpointAddress(EndpointConfiguration.AssetsPort);
        }
        
        public enum EndpointConfiguration {
            
            AssetsPort,
        }
    }
}
