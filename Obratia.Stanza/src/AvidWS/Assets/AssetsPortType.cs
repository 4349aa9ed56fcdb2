namespace AvidWS.Assets {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute(
        "Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ServiceModel.ServiceContractAttribute(
        Namespace="http://avid.com/interplay/ws/assets", 
        ConfigurationName="AvidWS.Assets.AssetsPortType")]
    public interface AssetsPortType {
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(
            typeof(AvidWS.Assets.AssetsFaultType), 
            Action="", 
            Name="AssetsFaultType", 
            Namespace="http://avid.com/interplay/ws/assets/types")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        AvidWS.Assets.AddReservationResponse AddReservation(AvidWS.Assets.AddReservationRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        System.Threading.Tasks.Task<AvidWS.Assets.AddReservationResponse> AddReservationAsync(AvidWS.Assets.AddReservationRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(
            typeof(AvidWS.Assets.AssetsFaultType), 
            Action="", 
            Name="AssetsFaultType", 
            Namespace="http://avid.com/interplay/ws/assets/types")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        AvidWS.Assets.AddRestrictionsResponse AddRestrictions(AvidWS.Assets.AddRestrictionsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        System.Threading.Tasks.Task<AvidWS.Assets.AddRestrictionsResponse> AddRestrictionsAsync(AvidWS.Assets.AddRestrictionsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(
            typeof(AvidWS.Assets.AssetsFaultType), 
            Action="", 
            Name="AssetsFaultType", 
            Namespace="http://avid.com/interplay/ws/assets/types")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        AvidWS.Assets.AddFileMobsResponse AddFileMobs(AvidWS.Assets.AddFileMobsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        System.Threading.Tasks.Task<AvidWS.Assets.AddFileMobsResponse> AddFileMobsAsync(AvidWS.Assets.AddFileMobsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(
            typeof(AvidWS.Assets.AssetsFaultType), 
            Action="", 
            Name="AssetsFaultType", 
            Namespace="http://avid.com/interplay/ws/assets/types")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        AvidWS.Assets.CheckInAMAAAFResponse CheckInAMAAAF(AvidWS.Assets.CheckInAMAAAFRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        System.Threading.Tasks.Task<AvidWS.Assets.CheckInAMAAAFResponse> CheckInAMAAAFAsync(AvidWS.Assets.CheckInAMAAAFRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(
            typeof(AvidWS.Assets.AssetsFaultType), 
            Action="", 
            Name="AssetsFaultType", 
            Namespace="http://avid.com/interplay/ws/assets/types")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        AvidWS.Assets.CheckInResponse CheckIn(AvidWS.Assets.CheckInRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        System.Threading.Tasks.Task<AvidWS.Assets.CheckInResponse> CheckInAsync(AvidWS.Assets.CheckInRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(
            typeof(AvidWS.Assets.AssetsFaultType), 
            Action="", 
            Name="AssetsFaultType", 
            Namespace="http://avid.com/interplay/ws/assets/types")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        AvidWS.Assets.CheckInAAFResponse CheckInAAF(AvidWS.Assets.CheckInAAFRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        System.Threading.Tasks.Task<AvidWS.Assets.CheckInAAFResponse> CheckInAAFAsync(AvidWS.Assets.CheckInAAFRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(
            typeof(AvidWS.Assets.AssetsFaultType), 
            Action="", 
            Name="AssetsFaultType", 
            Namespace="http://avid.com/interplay/ws/assets/types")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        AvidWS.Assets.CreateFolderResponse CreateFolder(AvidWS.Assets.CreateFolderRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        System.Threading.Tasks.Task<AvidWS.Assets.CreateFolderResponse> CreateFolderAsync(AvidWS.Assets.CreateFolderRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(
            typeof(AvidWS.Assets.AssetsFaultType), 
            Action="", 
            Name="AssetsFaultType", 
            Namespace="http://avid.com/interplay/ws/assets/types")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        AvidWS.Assets.CreateFoldersResponse CreateFolders(AvidWS.Assets.CreateFoldersRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        System.Threading.Tasks.Task<AvidWS.Assets.CreateFoldersResponse> CreateFoldersAsync(AvidWS.Assets.CreateFoldersRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(
            typeof(AvidWS.Assets.AssetsFaultType), 
            Action="", 
            Name="AssetsFaultType", 
            Namespace="http://avid.com/interplay/ws/assets/types")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        AvidWS.Assets.CreateMasterClipResponse CreateMasterClip(AvidWS.Assets.CreateMasterClipRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        System.Threading.Tasks.Task<AvidWS.Assets.CreateMasterClipResponse> CreateMasterClipAsync(AvidWS.Assets.CreateMasterClipRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(
            typeof(AvidWS.Assets.AssetsFaultType), 
            Action="", 
            Name="AssetsFaultType", 
            Namespace="http://avid.com/interplay/ws/assets/types")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        AvidWS.Assets.CreateShotlistResponse CreateShotlist(AvidWS.Assets.CreateShotlistRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        System.Threading.Tasks.Task<AvidWS.Assets.CreateShotlistResponse> CreateShotlistAsync(AvidWS.Assets.CreateShotlistRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(
            typeof(AvidWS.Assets.AssetsFaultType), 
            Action="", 
            Name="AssetsFaultType", 
            Namespace="http://avid.com/interplay/ws/assets/types")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        AvidWS.Assets.CreateSubclipResponse CreateSubclip(AvidWS.Assets.CreateSubclipRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        System.Threading.Tasks.Task<AvidWS.Assets.CreateSubclipResponse> CreateSubclipAsync(AvidWS.Assets.CreateSubclipRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(
            typeof(AvidWS.Assets.AssetsFaultType), 
            Action="", 
            Name="AssetsFaultType", 
            Namespace="http://avid.com/interplay/ws/assets/types")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        AvidWS.Assets.DeleteAssetsResponse DeleteAssets(AvidWS.Assets.DeleteAssetsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        System.Threading.Tasks.Task<AvidWS.Assets.DeleteAssetsResponse> DeleteAssetsAsync(AvidWS.Assets.DeleteAssetsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(
            typeof(AvidWS.Assets.AssetsFaultType), 
            Action="", 
            Name="AssetsFaultType", 
            Namespace="http://avid.com/interplay/ws/assets/types")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        AvidWS.Assets.DuplicateResponse Duplicate(AvidWS.Assets.DuplicateRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        System.Threading.Tasks.Task<AvidWS.Assets.DuplicateResponse> DuplicateAsync(AvidWS.Assets.DuplicateRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(
            typeof(AvidWS.Assets.AssetsFaultType), 
            Action="", 
            Name="AssetsFaultType", 
            Namespace="http://avid.com/interplay/ws/assets/types")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        AvidWS.Assets.FindLinksResponse FindLinks(AvidWS.Assets.FindLinksRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        System.Threading.Tasks.Task<AvidWS.Assets.FindLinksResponse> FindLinksAsync(AvidWS.Assets.FindLinksRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(
            typeof(AvidWS.Assets.AssetsFaultType), 
            Action="", 
            Name="AssetsFaultType", 
            Namespace="http://avid.com/interplay/ws/assets/types")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        AvidWS.Assets.FindRelativesResponse FindRelatives(AvidWS.Assets.FindRelativesRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        System.Threading.Tasks.Task<AvidWS.Assets.FindRelativesResponse> FindRelativesAsync(AvidWS.Assets.FindRelativesRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(
            typeof(AvidWS.Assets.AssetsFaultType), 
            Action="", 
            Name="AssetsFaultType", 
            Namespace="http://avid.com/interplay/ws/assets/types")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        AvidWS.Assets.GetAttributesResponse GetAttributes(AvidWS.Assets.GetAttributesRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        System.Threading.Tasks.Task<AvidWS.Assets.GetAttributesResponse> GetAttributesAsync(AvidWS.Assets.GetAttributesRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(
            typeof(AvidWS.Assets.AssetsFaultType), 
            Action="", 
            Name="AssetsFaultType", 
            Namespace="http://avid.com/interplay/ws/assets/types")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        AvidWS.Assets.GetAttributesInternalResponse GetAttributesInternal(AvidWS.Assets.GetAttributesInternalRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        System.Threading.Tasks.Task<AvidWS.Assets.GetAttributesInternalResponse> GetAttributesInternalAsync(AvidWS.Assets.GetAttributesInternalRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(
            typeof(AvidWS.Assets.AssetsFaultType), 
            Action="", 
            Name="AssetsFaultType", 
            Namespace="http://avid.com/interplay/ws/assets/types")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        AvidWS.Assets.GetSegmentsFromCompositionResponse GetSegmentsFromComposition(AvidWS.Assets.GetSegmentsFromCompositionRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        System.Threading.Tasks.Task<AvidWS.Assets.GetSegmentsFromCompositionResponse> GetSegmentsFromCompositionAsync(AvidWS.Assets.GetSegmentsFromCompositionRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(
            typeof(AvidWS.Assets.AssetsFaultType), 
            Action="", 
            Name="AssetsFaultType", 
            Namespace="http://avid.com/interplay/ws/assets/types")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        AvidWS.Assets.GetCategoriesResponse GetCategories(AvidWS.Assets.GetCategoriesRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        System.Threading.Tasks.Task<AvidWS.Assets.GetCategoriesResponse> GetCategoriesAsync(AvidWS.Assets.GetCategoriesRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(
            typeof(AvidWS.Assets.AssetsFaultType), 
            Action="", 
            Name="AssetsFaultType", 
            Namespace="http://avid.com/interplay/ws/assets/types")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        AvidWS.Assets.GetChildrenResponse GetChildren(AvidWS.Assets.GetChildrenRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        System.Threading.Tasks.Task<AvidWS.Assets.GetChildrenResponse> GetChildrenAsync(AvidWS.Assets.GetChildrenRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(
            typeof(AvidWS.Assets.AssetsFaultType), 
            Action="", 
            Name="AssetsFaultType", 
            Namespace="http://avid.com/interplay/ws/assets/types")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        AvidWS.Assets.GetCustomUserAttributesResponse GetCustomUserAttributes(AvidWS.Assets.GetCustomUserAttributesRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        System.Threading.Tasks.Task<AvidWS.Assets.GetCustomUserAttributesResponse> GetCustomUserAttributesAsync(AvidWS.Assets.GetCustomUserAttributesRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(
            typeof(AvidWS.Assets.AssetsFaultType), 
            Action="", 
            Name="AssetsFaultType", 
            Namespace="http://avid.com/interplay/ws/assets/types")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        AvidWS.Assets.GetFileDetailsResponse GetFileDetails(AvidWS.Assets.GetFileDetailsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        System.Threading.Tasks.Task<AvidWS.Assets.GetFileDetailsResponse> GetFileDetailsAsync(AvidWS.Assets.GetFileDetailsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(
            typeof(AvidWS.Assets.AssetsFaultType), 
            Action="", 
            Name="AssetsFaultType", 
            Namespace="http://avid.com/interplay/ws/assets/types")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        AvidWS.Assets.GetHeadframeResponse GetHeadframe(AvidWS.Assets.GetHeadframeRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        System.Threading.Tasks.Task<AvidWS.Assets.GetHeadframeResponse> GetHeadframeAsync(AvidWS.Assets.GetHeadframeRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(
            typeof(AvidWS.Assets.AssetsFaultType), 
            Action="", 
            Name="AssetsFaultType", 
            Namespace="http://avid.com/interplay/ws/assets/types")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        AvidWS.Assets.GetLatestResponse GetLatest(AvidWS.Assets.GetLatestRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        System.Threading.Tasks.Task<AvidWS.Assets.GetLatestResponse> GetLatestAsync(AvidWS.Assets.GetLatestRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(
            typeof(AvidWS.Assets.AssetsFaultType), 
            Action="", 
            Name="AssetsFaultType", 
            Namespace="http://avid.com/interplay/ws/assets/types")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        AvidWS.Assets.GetLocatorsResponse GetLocators(AvidWS.Assets.GetLocatorsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        System.Threading.Tasks.Task<AvidWS.Assets.GetLocatorsResponse> GetLocatorsAsync(AvidWS.Assets.GetLocatorsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(
            typeof(AvidWS.Assets.AssetsFaultType), 
            Action="", 
            Name="AssetsFaultType", 
            Namespace="http://avid.com/interplay/ws/assets/types")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        AvidWS.Assets.GetUMIDLocatorsResponse GetUMIDLocators(AvidWS.Assets.GetUMIDLocatorsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        System.Threading.Tasks.Task<AvidWS.Assets.GetUMIDLocatorsResponse> GetUMIDLocatorsAsync(AvidWS.Assets.GetUMIDLocatorsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(
            typeof(AvidWS.Assets.AssetsFaultType), 
            Action="", 
            Name="AssetsFaultType", 
            Namespace="http://avid.com/interplay/ws/assets/types")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        AvidWS.Assets.GetMetaSyncXMLResponse GetMetaSyncXML(AvidWS.Assets.GetMetaSyncXMLRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        System.Threading.Tasks.Task<AvidWS.Assets.GetMetaSyncXMLResponse> GetMetaSyncXMLAsync(AvidWS.Assets.GetMetaSyncXMLRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(
            typeof(AvidWS.Assets.AssetsFaultType), 
            Action="", 
            Name="AssetsFaultType", 
            Namespace="http://avid.com/interplay/ws/assets/types")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        AvidWS.Assets.GetReservationsResponse GetReservations(AvidWS.Assets.GetReservationsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        System.Threading.Tasks.Task<AvidWS.Assets.GetReservationsResponse> GetReservationsAsync(AvidWS.Assets.GetReservationsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(
            typeof(AvidWS.Assets.AssetsFaultType), 
            Action="", 
            Name="AssetsFaultType", 
            Namespace="http://avid.com/interplay/ws/assets/types")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        AvidWS.Assets.GetResolutionsResponse GetResolutions(AvidWS.Assets.GetResolutionsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        System.Threading.Tasks.Task<AvidWS.Assets.GetResolutionsResponse> GetResolutionsAsync(AvidWS.Assets.GetResolutionsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(
            typeof(AvidWS.Assets.AssetsFaultType), 
            Action="", 
            Name="AssetsFaultType", 
            Namespace="http://avid.com/interplay/ws/assets/types")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        AvidWS.Assets.GetRestrictionsResponse GetRestrictions(AvidWS.Assets.GetRestrictionsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        System.Threading.Tasks.Task<AvidWS.Assets.GetRestrictionsResponse> GetRestrictionsAsync(AvidWS.Assets.GetRestrictionsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(
            typeof(AvidWS.Assets.AssetsFaultType), 
            Action="", 
            Name="AssetsFaultType", 
            Namespace="http://avid.com/interplay/ws/assets/types")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        AvidWS.Assets.GetStreamingURLResponse GetStreamingURL(AvidWS.Assets.GetStreamingURLRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        System.Threading.Tasks.Task<AvidWS.Assets.GetStreamingURLResponse> GetStreamingURLAsync(AvidWS.Assets.GetStreamingURLRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(
            typeof(AvidWS.Assets.AssetsFaultType), 
            Action="", 
            Name="AssetsFaultType", 
            Namespace="http://avid.com/interplay/ws/assets/types")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        AvidWS.Assets.LinkToMOBResponse LinkToMOB(AvidWS.Assets.LinkToMOBRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        System.Threading.Tasks.Task<AvidWS.Assets.LinkToMOBResponse> LinkToMOBAsync(AvidWS.Assets.LinkToMOBRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(
            typeof(AvidWS.Assets.AssetsFaultType), 
            Action="", 
            Name="AssetsFaultType", 
            Namespace="http://avid.com/interplay/ws/assets/types")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        AvidWS.Assets.ModifyFolderACLsResponse ModifyFolderACLs(AvidWS.Assets.ModifyFolderACLsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        System.Threading.Tasks.Task<AvidWS.Assets.ModifyFolderACLsResponse> ModifyFolderACLsAsync(AvidWS.Assets.ModifyFolderACLsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(
            typeof(AvidWS.Assets.AssetsFaultType), 
            Action="", 
            Name="AssetsFaultType", 
            Namespace="http://avid.com/interplay/ws/assets/types")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        AvidWS.Assets.MoveResponse Move(AvidWS.Assets.MoveRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        System.Threading.Tasks.Task<AvidWS.Assets.MoveResponse> MoveAsync(AvidWS.Assets.MoveRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(
            typeof(AvidWS.Assets.AssetsFaultType), 
            Action="", 
            Name="AssetsFaultType", 
            Namespace="http://avid.com/interplay/ws/assets/types")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        AvidWS.Assets.RenameResponse Rename(AvidWS.Assets.RenameRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        System.Threading.Tasks.Task<AvidWS.Assets.RenameResponse> RenameAsync(AvidWS.Assets.RenameRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(
            typeof(AvidWS.Assets.AssetsFaultType), 
            Action="", 
            Name="AssetsFaultType", 
            Namespace="http://avid.com/interplay/ws/assets/types")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        AvidWS.Assets.RemoveLocatorsResponse RemoveLocators(AvidWS.Assets.RemoveLocatorsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        System.Threading.Tasks.Task<AvidWS.Assets.RemoveLocatorsResponse> RemoveLocatorsAsync(AvidWS.Assets.RemoveLocatorsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(
            typeof(AvidWS.Assets.AssetsFaultType), 
            Action="", 
            Name="AssetsFaultType", 
            Namespace="http://avid.com/interplay/ws/assets/types")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        AvidWS.Assets.RemoveUMIDLocatorsResponse RemoveUMIDLocators(AvidWS.Assets.RemoveUMIDLocatorsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        System.Threading.Tasks.Task<AvidWS.Assets.RemoveUMIDLocatorsResponse> RemoveUMIDLocatorsAsync(AvidWS.Assets.RemoveUMIDLocatorsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(
            typeof(AvidWS.Assets.AssetsFaultType), 
            Action="", 
            Name="AssetsFaultType", 
            Namespace="http://avid.com/interplay/ws/assets/types")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        AvidWS.Assets.RemoveReservationsResponse RemoveReservations(AvidWS.Assets.RemoveReservationsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        System.Threading.Tasks.Task<AvidWS.Assets.RemoveReservationsResponse> RemoveReservationsAsync(AvidWS.Assets.RemoveReservationsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(
            typeof(AvidWS.Assets.AssetsFaultType), 
            Action="", 
            Name="AssetsFaultType", 
            Namespace="http://avid.com/interplay/ws/assets/types")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        AvidWS.Assets.SaveLocatorsResponse SaveLocators(AvidWS.Assets.SaveLocatorsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        System.Threading.Tasks.Task<AvidWS.Assets.SaveLocatorsResponse> SaveLocatorsAsync(AvidWS.Assets.SaveLocatorsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(
            typeof(AvidWS.Assets.AssetsFaultType), 
            Action="", 
            Name="AssetsFaultType", 
            Namespace="http://avid.com/interplay/ws/assets/types")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        AvidWS.Assets.SaveUMIDLocatorsResponse SaveUMIDLocators(AvidWS.Assets.SaveUMIDLocatorsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        System.Threading.Tasks.Task<AvidWS.Assets.SaveUMIDLocatorsResponse> SaveUMIDLocatorsAsync(AvidWS.Assets.SaveUMIDLocatorsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(
            typeof(AvidWS.Assets.AssetsFaultType), 
            Action="", 
            Name="AssetsFaultType", 
            Namespace="http://avid.com/interplay/ws/assets/types")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        AvidWS.Assets.SearchResponse Search(AvidWS.Assets.SearchRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        System.Threading.Tasks.Task<AvidWS.Assets.SearchResponse> SearchAsync(AvidWS.Assets.SearchRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(
            typeof(AvidWS.Assets.AssetsFaultType), 
            Action="", 
            Name="AssetsFaultType", 
            Namespace="http://avid.com/interplay/ws/assets/types")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        AvidWS.Assets.SetAttributesResponse SetAttributes(AvidWS.Assets.SetAttributesRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        System.Threading.Tasks.Task<AvidWS.Assets.SetAttributesResponse> SetAttributesAsync(AvidWS.Assets.SetAttributesRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(
            typeof(AvidWS.Assets.AssetsFaultType), 
            Action="", 
            Name="AssetsFaultType", 
            Namespace="http://avid.com/interplay/ws/assets/types")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        AvidWS.Assets.SetCategoriesResponse SetCategories(AvidWS.Assets.SetCategoriesRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        System.Threading.Tasks.Task<AvidWS.Assets.SetCategoriesResponse> SetCategoriesAsync(AvidWS.Assets.SetCategoriesRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(
            typeof(AvidWS.Assets.AssetsFaultType), 
            Action="", 
            Name="AssetsFaultType", 
            Namespace="http://avid.com/interplay/ws/assets/types")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        AvidWS.Assets.SetHeadframeResponse SetHeadframe(AvidWS.Assets.SetHeadframeRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        System.Threading.Tasks.Task<AvidWS.Assets.SetHeadframeResponse> SetHeadframeAsync(AvidWS.Assets.SetHeadframeRequest request);
    }
}
