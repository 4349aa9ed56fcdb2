// The data-contract half of the generated Assets client: message contracts and XML types for AssetsPortType.
// Element and array item names are inferred from the callers (the service's WSDL is not in the tree).
using System.ServiceModel;
using System.Xml.Serialization;

namespace AvidWS.Assets {

    /// <summary>
    /// Every message header, body member and XML type in the file uses this one namespace, and
    /// elements are matched by name and namespace, so it must equal what the service sends and
    /// expects. Each request contract carries the UserCredentials header and one unwrapped body
    /// element. Response fields end in 1 because a member cannot share its class's name, and the
    /// Name argument gives the element its real name.
    /// </summary>
    internal static class Ns { public const string Types = "http://avid.com/interplay/ws/assets/types"; }

    // Message contracts: UserCredentials header and one body element per operation.
    [MessageContract(IsWrapped = false)] public partial class AddReservationRequest { [MessageHeader(Namespace = Ns.Types)] public UserCredentialsType UserCredentials; [MessageBodyMember(Namespace = Ns.Types, Order = 0)] public AddReservationType AddReservation; }
    [MessageContract(IsWrapped = false)] public partial class AddReservationResponse { [MessageBodyMember(Name = "AddReservationResponse", Namespace = Ns.Types, Order = 0)] public AddReservationResponseType AddReservationResponse1; }
    [MessageContract(IsWrapped = false)] public partial class AddRestrictionsRequest { [MessageHeader(Namespace = Ns.Types)] public UserCredentialsType UserCredentials; [MessageBodyMember(Namespace = Ns.Types, Order = 0)] public AddRestrictionsType AddRestrictions; }
    [MessageContract(IsWrapped = false)] public partial class AddRestrictionsResponse { [MessageBodyMember(Name = "AddRestrictionsResponse", Namespace = Ns.Types, Order = 0)] public AddRestrictionsResponseType AddRestrictionsResponse1; }
    [MessageContract(IsWrapped = false)] public partial class AddFileMobsRequest { [MessageHeader(Namespace = Ns.Types)] public UserCredentialsType UserCredentials; [MessageBodyMember(Namespace = Ns.Types, Order = 0)] public AddFileMobsType AddFileMobs; }
    [MessageContract(IsWrapped = false)] public partial class AddFileMobsResponse { [MessageBodyMember(Name = "AddFileMobsResponse", Namespace = Ns.Types, Order = 0)] public AddFileMobsResponseType AddFileMobsResponse1; }
    [MessageContract(IsWrapped = false)] public partial class CheckInAMAAAFRequest { [MessageHeader(Namespace = Ns.Types)] public UserCredentialsType UserCredentials; [MessageBodyMember(Namespace = Ns.Types, Order = 0)] public CheckInAAFType CheckInAMAAAF; }
    [MessageContract(IsWrapped = false)] public partial class CheckInAMAAAFResponse { [MessageBodyMember(Name = "CheckInAMAAAFResponse", Namespace = Ns.Types, Order = 0)] public CheckInAAFResponseType CheckInAMAAAFResponse1; }
    [MessageContract(IsWrapped = false)] public partial class CheckInRequest { [MessageHeader(Namespace = Ns.Types)] public UserCredentialsType UserCredentials; [MessageBodyMember(Namespace = Ns.Types, Order = 0)] public CheckInType CheckIn; }
    [MessageContract(IsWrapped = false)] public partial class CheckInResponse { [MessageBodyMember(Name = "CheckInResponse", Namespace = Ns.Types, Order = 0)] public CheckInResponseType CheckInResponse1; }
    [MessageContract(IsWrapped = false)] public partial class CheckInAAFRequest { [MessageHeader(Namespace = Ns.Types)] public UserCredentialsType UserCredentials; [MessageBodyMember(Namespace = Ns.Types, Order = 0)] public CheckInAAFType CheckInAAF; }
    [MessageContract(IsWrapped = false)] public partial class CheckInAAFResponse { [MessageBodyMember(Name = "CheckInAAFResponse", Namespace = Ns.Types, Order = 0)] public CheckInAAFResponseType CheckInAAFResponse1; }
    [MessageContract(IsWrapped = false)] public partial class CreateFolderRequest { [MessageHeader(Namespace = Ns.Types)] public UserCredentialsType UserCredentials; [MessageBodyMember(Namespace = Ns.Types, Order = 0)] public CreateFolderType CreateFolder; }
    [MessageContract(IsWrapped = false)] public partial class CreateFolderResponse { [MessageBodyMember(Name = "CreateFolderResponse", Namespace = Ns.Types, Order = 0)] public CreateFolderResponseType CreateFolderResponse1; }
    [MessageContract(IsWrapped = false)] public partial class CreateFoldersRequest { [MessageHeader(Namespace = Ns.Types)] public UserCredentialsType UserCredentials; [MessageBodyMember(Namespace = Ns.Types, Order = 0)] public CreateFoldersType CreateFolders; }
    [MessageContract(IsWrapped = false)] public partial class CreateFoldersResponse { [MessageBodyMember(Name = "CreateFoldersResponse", Namespace = Ns.Types, Order = 0)] public CreateFoldersResponseType CreateFoldersResponse1; }
    [MessageContract(IsWrapped = false)] public partial class CreateMasterClipRequest { [MessageHeader(Namespace = Ns.Types)] public UserCredentialsType UserCredentials; [MessageBodyMember(Namespace = Ns.Types, Order = 0)] public CreateMasterClipType CreateMasterClip; }
    [MessageContract(IsWrapped = false)] public partial class CreateMasterClipResponse { [MessageBodyMember(Name = "CreateMasterClipResponse", Namespace = Ns.Types, Order = 0)] public CreateMasterClipResponseType CreateMasterClipResponse1; }
    [MessageContract(IsWrapped = false)] public partial class CreateShotlistRequest { [MessageHeader(Namespace = Ns.Types)] public UserCredentialsType UserCredentials; [MessageBodyMember(Namespace = Ns.Types, Order = 0)] public CreateShotlistType CreateShotlist; }
    [MessageContract(IsWrapped = false)] public partial class CreateShotlistResponse { [MessageBodyMember(Name = "CreateShotlistResponse", Namespace = Ns.Types, Order = 0)] public CreateShotlistResponseType CreateShotlistResponse1; }
    [MessageContract(IsWrapped = false)] public partial class CreateSubclipRequest { [MessageHeader(Namespace = Ns.Types)] public UserCredentialsType UserCredentials; [MessageBodyMember(Namespace = Ns.Types, Order = 0)] public CreateSubclipType CreateSubclip; }
    [MessageContract(IsWrapped = false)] public partial class CreateSubclipResponse { [MessageBodyMember(Name = "CreateSubclipResponse", Namespace = Ns.Types, Order = 0)] public CreateSubclipResponseType CreateSubclipResponse1; }
    [MessageContract(IsWrapped = false)] public partial class DeleteAssetsRequest { [MessageHeader(Namespace = Ns.Types)] public UserCredentialsType UserCredentials; [MessageBodyMember(Namespace = Ns.Types, Order = 0)] public DeleteAssetsType DeleteAssets; }
    [MessageContract(IsWrapped = false)] public partial class DeleteAssetsResponse { [MessageBodyMember(Name = "DeleteAssetsResponse", Namespace = Ns.Types, Order = 0)] public DeleteAssetsResponseType DeleteAssetsResponse1; }
    [MessageContract(IsWrapped = false)] public partial class DuplicateRequest { [MessageHeader(Namespace = Ns.Types)] public UserCredentialsType UserCredentials; [MessageBodyMember(Namespace = Ns.Types, Order = 0)] public DuplicateType Duplicate; }
    [MessageContract(IsWrapped = false)] public partial class DuplicateResponse { [MessageBodyMember(Name = "DuplicateResponse", Namespace = Ns.Types, Order = 0)] public DuplicateResponseType DuplicateResponse1; }
    [MessageContract(IsWrapped = false)] public partial class FindLinksRequest { [MessageHeader(Namespace = Ns.Types)] public UserCredentialsType UserCredentials; [MessageBodyMember(Namespace = Ns.Types, Order = 0)] public FindLinksType FindLinks; }
    [MessageContract(IsWrapped = false)] public partial class FindLinksResponse { [MessageBodyMember(Name = "FindLinksResponse", Namespace = Ns.Types, Order = 0)] public FindLinksResponseType FindLinksResponse1; }
    [MessageContract(IsWrapped = false)] public partial class FindRelativesRequest { [MessageHeader(Namespace = Ns.Types)] public UserCredentialsType UserCredentials; [MessageBodyMember(Namespace = Ns.Types, Order = 0)] public FindRelativesType FindRelatives; }
    [MessageContract(IsWrapped = false)] public partial class FindRelativesResponse { [MessageBodyMember(Name = "FindRelativesResponse", Namespace = Ns.Types, Order = 0)] public FindRelativesResponseType FindRelativesResponse1; }
    [MessageContract(IsWrapped = false)] public partial class GetAttributesRequest { [MessageHeader(Namespace = Ns.Types)] public UserCredentialsType UserCredentials; [MessageBodyMember(Namespace = Ns.Types, Order = 0)] public GetAttributesType GetAttributes; }
    [MessageContract(IsWrapped = false)] public partial class GetAttributesResponse { [MessageBodyMember(Name = "GetAttributesResponse", Namespace = Ns.Types, Order = 0)] public GetAttributesResponseType GetAttributesResponse1; }
    [MessageContract(IsWrapped = false)] public partial class GetAttributesInternalRequest { [MessageHeader(Namespace = Ns.Types)] public UserCredentialsType UserCredentials; [MessageBodyMember(Namespace = Ns.Types, Order = 0)] public GetAttributesInternalType GetAttributesInternal; }
    [MessageContract(IsWrapped = false)] public partial class GetAttributesInternalResponse { [MessageBodyMember(Name = "GetAttributesInternalResponse", Namespace = Ns.Types, Order = 0)] public GetAttributesInternalResponseType GetAttributesInternalResponse1; }
    [MessageContract(IsWrapped = false)] public partial class GetSegmentsFromCompositionRequest { [MessageHeader(Namespace = Ns.Types)] public UserCredentialsType UserCredentials; [MessageBodyMember(Namespace = Ns.Types, Order = 0)] public GetSegmentsFromCompositionType GetSegmentsFromComposition; }
    [MessageContract(IsWrapped = false)] public partial class GetSegmentsFromCompositionResponse { [MessageBodyMember(Name = "GetSegmentsFromCompositionResponse", Namespace = Ns.Types, Order = 0)] public GetSegmentsFromCompositionResponseType GetSegmentsFromCompositionResponse1; }
    [MessageContract(IsWrapped = false)] public partial class GetCategoriesRequest { [MessageHeader(Namespace = Ns.Types)] public UserCredentialsType UserCredentials; [MessageBodyMember(Namespace = Ns.Types, Order = 0)] public GetCategoriesType GetCategories; }
    [MessageContract(IsWrapped = false)] public partial class GetCategoriesResponse { [MessageBodyMember(Name = "GetCategoriesResponse", Namespace = Ns.Types, Order = 0)] public GetCategoriesResponseType GetCategoriesResponse1; }
    [MessageContract(IsWrapped = false)] public partial class GetChildrenRequest { [MessageHeader(Namespace = Ns.Types)] public UserCredentialsType UserCredentials; [MessageBodyMember(Namespace = Ns.Types, Order = 0)] public GetChildrenType GetChildren; }
    [MessageContract(IsWrapped = false)] public partial class GetChildrenResponse { [MessageBodyMember(Name = "GetChildrenResponse", Namespace = Ns.Types, Order = 0)] public GetChildrenResponseType GetChildrenResponse1; }
    [MessageContract(IsWrapped = false)] public partial class GetCustomUserAttributesRequest { [MessageHeader(Namespace = Ns.Types)] public UserCredentialsType UserCredentials; [MessageBodyMember(Namespace = Ns.Types, Order = 0)] public GetCustomUserAttributesType GetCustomUserAttributes; }
    [MessageContract(IsWrapped = false)] public partial class GetCustomUserAttributesResponse { [MessageBodyMember(Name = "GetCustomUserAttributesResponse", Namespace = Ns.Types, Order = 0)] public GetCustomUserAttributesResponseType GetCustomUserAttributesResponse1; }
    [MessageContract(IsWrapped = false)] public partial class GetFileDetailsRequest { [MessageHeader(Namespace = Ns.Types)] public UserCredentialsType UserCredentials; [MessageBodyMember(Namespace = Ns.Types, Order = 0)] public GetFileDetailsType GetFileDetails; }
    [MessageContract(IsWrapped = false)] public partial class GetFileDetailsResponse { [MessageBodyMember(Name = "GetFileDetailsResponse", Namespace = Ns.Types, Order = 0)] public GetFileDetailsResponseType GetFileDetailsResponse1; }
    [MessageContract(IsWrapped = false)] public partial class GetHeadframeRequest { [MessageHeader(Namespace = Ns.Types)] public UserCredentialsType UserCredentials; [MessageBodyMember(Namespace = Ns.Types, Order = 0)] public GetHeadframeType GetHeadframe; }
    [MessageContract(IsWrapped = false)] public partial class GetHeadframeResponse { [MessageBodyMember(Name = "GetHeadframeResponse", Namespace = Ns.Types, Order = 0)] public GetHeadframeResponseType GetHeadframeResponse1; }
    [MessageContract(IsWrapped = false)] public partial class GetLatestRequest { [MessageHeader(Namespace = Ns.Types)] public UserCredentialsType UserCredentials; [MessageBodyMember(Namespace = Ns.Types, Order = 0)] public GetLatestType GetLatest; }
    [MessageContract(IsWrapped = false)] public partial class GetLatestResponse { [MessageBodyMember(Name = "GetLatestResponse", Namespace = Ns.Types, Order = 0)] public GetLatestResponseType GetLatestResponse1; }
    [MessageContract(IsWrapped = false)] public partial class GetLocatorsRequest { [MessageHeader(Namespace = Ns.Types)] public UserCredentialsType UserCredentials; [MessageBodyMember(Namespace = Ns.Types, Order = 0)] public GetLocatorsType GetLocators; }
    [MessageContract(IsWrapped = false)] public partial class GetLocatorsResponse { [MessageBodyMember(Name = "GetLocatorsResponse", Namespace = Ns.Types, Order = 0)] public GetLocatorsResponseType GetLocatorsResponse1; }
    [MessageContract(IsWrapped = false)] public partial class GetUMIDLocatorsRequest { [MessageHeader(Namespace = Ns.Types)] public UserCredentialsType UserCredentials; [MessageBodyMember(Namespace = Ns.Types, Order = 0)] public GetLocatorsType GetUMIDLocators; }
    [MessageContract(IsWrapped = false)] public partial class GetUMIDLocatorsResponse { [MessageBodyMember(Name = "GetUMIDLocatorsResponse", Namespace = Ns.Types, Order = 0)] public GetUMIDLocatorsResponseType GetUMIDLocatorsResponse1; }
    [MessageContract(IsWrapped = false)] public partial class GetMetaSyncXMLRequest { [MessageHeader(Namespace = Ns.Types)] public UserCredentialsType UserCredentials; [MessageBodyMember(Namespace = Ns.Types, Order = 0)] public GetMetaSyncXMLType GetMetaSyncXML; }
    [MessageContract(IsWrapped = false)] public partial class GetMetaSyncXMLResponse { [MessageBodyMember(Name = "GetMetaSyncXMLResponse", Namespace = Ns.Types, Order = 0)] public GetMetaSyncXMLResponseType GetMetaSyncXMLResponse1; }
    [MessageContract(IsWrapped = false)] public partial class GetReservationsRequest { [MessageHeader(Namespace = Ns.Types)] public UserCredentialsType UserCredentials; [MessageBodyMember(Namespace = Ns.Types, Order = 0)] public GetReservationsType GetReservations; }
    [MessageContract(IsWrapped = false)] public partial class GetReservationsResponse { [MessageBodyMember(Name = "GetReservationsResponse", Namespace = Ns.Types, Order = 0)] public GetReservationsResponseType GetReservationsResponse1; }
    [MessageContract(IsWrapped = false)] public partial class GetResolutionsRequest { [MessageHeader(Namespace = Ns.Types)] public UserCredentialsType UserCredentials; [MessageBodyMember(Namespace = Ns.Types, Order = 0)] public GetResolutionsType GetResolutions; }
    [MessageContract(IsWrapped = false)] public partial class GetResolutionsResponse { [MessageBodyMember(Name = "GetResolutionsResponse", Namespace = Ns.Types, Order = 0)] public GetResolutionsResponseType GetResolutionsResponse1; }
    [MessageContract(IsWrapped = false)] public partial class GetRestrictionsRequest { [MessageHeader(Namespace = Ns.Types)] public UserCredentialsType UserCredentials; [MessageBodyMember(Namespace = Ns.Types, Order = 0)] public GetRestrictionsType GetRestrictions; }
    [MessageContract(IsWrapped = false)] public partial class GetRestrictionsResponse { [MessageBodyMember(Name = "GetRestrictionsResponse", Namespace = Ns.Types, Order = 0)] public GetRestrictionsResponseType GetRestrictionsResponse1; }
    [MessageContract(IsWrapped = false)] public partial class GetStreamingURLRequest { [MessageHeader(Namespace = Ns.Types)] public UserCredentialsType UserCredentials; [MessageBodyMember(Namespace = Ns.Types, Order = 0)] public GetStreamingURLType GetStreamingURL; }
    [MessageContract(IsWrapped = false)] public partial class GetStreamingURLResponse { [MessageBodyMember(Name = "GetStreamingURLResponse", Namespace = Ns.Types, Order = 0)] public GetStreamingURLResponseType GetStreamingURLResponse1; }
    [MessageContract(IsWrapped = false)] public partial class LinkToMOBRequest { [MessageHeader(Namespace = Ns.Types)] public UserCredentialsType UserCredentials; [MessageBodyMember(Namespace = Ns.Types, Order = 0)] public LinkToMOBType LinkToMOB; }
    [MessageContract(IsWrapped = false)] public partial class LinkToMOBResponse { [MessageBodyMember(Name = "LinkToMOBResponse", Namespace = Ns.Types, Order = 0)] public LinkToMOBResponseType LinkToMOBResponse1; }
    [MessageContract(IsWrapped = false)] public partial class ModifyFolderACLsRequest { [MessageHeader(Namespace = Ns.Types)] public UserCredentialsType UserCredentials; [MessageBodyMember(Namespace = Ns.Types, Order = 0)] public ModifyFolderACLsType ModifyFolderACLs; }
    [MessageContract(IsWrapped = false)] public partial class ModifyFolderACLsResponse { [MessageBodyMember(Name = "ModifyFolderACLsResponse", Namespace = Ns.Types, Order = 0)] public ModifyFolderACLsResponseType ModifyFolderACLsResponse1; }
    [MessageContract(IsWrapped = false)] public partial class MoveRequest { [MessageHeader(Namespace = Ns.Types)] public UserCredentialsType UserCredentials; [MessageBodyMember(Namespace = Ns.Types, Order = 0)] public MoveType Move; }
    [MessageContract(IsWrapped = false)] public partial class MoveResponse { [MessageBodyMember(Name = "MoveResponse", Namespace = Ns.Types, Order = 0)] public MoveResponseType MoveResponse1; }
    [MessageContract(IsWrapped = false)] public partial class RenameRequest { [MessageHeader(Namespace = Ns.Types)] public UserCredentialsType UserCredentials; [MessageBodyMember(Namespace = Ns.Types, Order = 0)] public RenameType Rename; }
    [MessageContract(IsWrapped = false)] public partial class RenameResponse { [MessageBodyMember(Name = "RenameResponse", Namespace = Ns.Types, Order = 0)] public RenameResponseType RenameResponse1; }
    [MessageContract(IsWrapped = false)] public partial class RemoveLocatorsRequest { [MessageHeader(Namespace = Ns.Types)] public UserCredentialsType UserCredentials; [MessageBodyMember(Namespace = Ns.Types, Order = 0)] public RemoveLocatorsType RemoveLocators; }
    [MessageContract(IsWrapped = false)] public partial class RemoveLocatorsResponse { [MessageBodyMember(Name = "RemoveLocatorsResponse", Namespace = Ns.Types, Order = 0)] public RemoveLocatorsResponseType RemoveLocatorsResponse1; }
    [MessageContract(IsWrapped = false)] public partial class RemoveUMIDLocatorsRequest { [MessageHeader(Namespace = Ns.Types)] public UserCredentialsType UserCredentials; [MessageBodyMember(Namespace = Ns.Types, Order = 0)] public RemoveUMIDLocatorsType RemoveUMIDLocators; }
    [MessageContract(IsWrapped = false)] public partial class RemoveUMIDLocatorsResponse { [MessageBodyMember(Name = "RemoveUMIDLocatorsResponse", Namespace = Ns.Types, Order = 0)] public RemoveLocatorsResponseType RemoveUMIDLocatorsResponse1; }
    [MessageContract(IsWrapped = false)] public partial class RemoveReservationsRequest { [MessageHeader(Namespace = Ns.Types)] public UserCredentialsType UserCredentials; [MessageBodyMember(Namespace = Ns.Types, Order = 0)] public RemoveReservationsType RemoveReservations; }
    [MessageContract(IsWrapped = false)] public partial class RemoveReservationsResponse { [MessageBodyMember(Name = "RemoveReservationsResponse", Namespace = Ns.Types, Order = 0)] public RemoveReservationsResponseType RemoveReservationsResponse1; }
    [MessageContract(IsWrapped = false)] public partial class SaveLocatorsRequest { [MessageHeader(Namespace = Ns.Types)] public UserCredentialsType UserCredentials; [MessageBodyMember(Namespace = Ns.Types, Order = 0)] public SaveLocatorsType SaveLocators; }
    [MessageContract(IsWrapped = false)] public partial class SaveLocatorsResponse { [MessageBodyMember(Name = "SaveLocatorsResponse", Namespace = Ns.Types, Order = 0)] public SaveLocatorsResponseType SaveLocatorsResponse1; }
    [MessageContract(IsWrapped = false)] public partial class SaveUMIDLocatorsRequest { [MessageHeader(Namespace = Ns.Types)] public UserCredentialsType UserCredentials; [MessageBodyMember(Namespace = Ns.Types, Order = 0)] public SaveUMIDLocatorsType SaveUMIDLocators; }
    [MessageContract(IsWrapped = false)] public partial class SaveUMIDLocatorsResponse { [MessageBodyMember(Name = "SaveUMIDLocatorsResponse", Namespace = Ns.Types, Order = 0)] public SaveUMIDLocatorsResponseType SaveUMIDLocatorsResponse1; }
    [MessageContract(IsWrapped = false)] public partial class SearchRequest { [MessageHeader(Namespace = Ns.Types)] public UserCredentialsType UserCredentials; [MessageBodyMember(Namespace = Ns.Types, Order = 0)] public SearchType Search; }
    [MessageContract(IsWrapped = false)] public partial class SearchResponse { [MessageBodyMember(Name = "SearchResponse", Namespace = Ns.Types, Order = 0)] public SearchResponseType SearchResponse1; }
    [MessageContract(IsWrapped = false)] public partial class SetAttributesRequest { [MessageHeader(Namespace = Ns.Types)] public UserCredentialsType UserCredentials; [MessageBodyMember(Namespace = Ns.Types, Order = 0)] public SetAttributesType SetAttributes; }
    [MessageContract(IsWrapped = false)] public partial class SetAttributesResponse { [MessageBodyMember(Name = "SetAttributesResponse", Namespace = Ns.Types, Order = 0)] public SetAttributesResponseType SetAttributesResponse1; }
    [MessageContract(IsWrapped = false)] public partial class SetCategoriesRequest { [MessageHeader(Namespace = Ns.Types)] public UserCredentialsType UserCredentials; [MessageBodyMember(Namespace = Ns.Types, Order = 0)] public SetCategoriesType SetCategories; }
    [MessageContract(IsWrapped = false)] public partial class SetCategoriesResponse { [MessageBodyMember(Name = "SetCategoriesResponse", Namespace = Ns.Types, Order = 0)] public SetCategoriesResponseType SetCategoriesResponse1; }
    [MessageContract(IsWrapped = false)] public partial class SetHeadframeRequest { [MessageHeader(Namespace = Ns.Types)] public UserCredentialsType UserCredentials; [MessageBodyMember(Namespace = Ns.Types, Order = 0)] public SetHeadframeType SetHeadframe; }
    [MessageContract(IsWrapped = false)] public partial class SetHeadframeResponse { [MessageBodyMember(Name = "SetHeadframeResponse", Namespace = Ns.Types, Order = 0)] public SetHeadframeResponseType SetHeadframeResponse1; }

    // XML types with the members the callers read and set.
    [XmlType(Namespace = Ns.Types)]
    public partial class UserCredentialsType {
        /// <summary>
        /// This type is the header of every request contract, so each call carries the user name
        /// and password in its own header.
        /// </summary>
        public string Username;
        /// <summary>
        /// Sent as element text beside Username; when a field is null, its element is left out of
        /// the XML.
        /// </summary>
        public string Password;
    }
    [XmlType(Namespace = Ns.Types)]
    public partial class ErrorType {
        /// <summary>
        /// Response types report problems in an Errors array of this type, next to any result
        /// fields, and the types allow a reply to fill both.
        /// </summary>
        public string Message;
        /// <summary>
        /// The second text of an error; either part is null when its element is absent from the
        /// reply.
        /// </summary>
        public string Details;
    }
    [XmlType(Namespace = Ns.Types)]
    public partial class UMIDLocatorType {
        /// <summary>
        /// One locator on a clip; every member is a string, so timecode, color and track go over
        /// the wire as text with no format check on this side.
        /// </summary>
        public string Comment;
        /// <summary>
        /// The timecode is kept as text; parsing or formatting it is left to whoever fills or reads
        /// the field.
        /// </summary>
        public string Timecode;
        /// <summary>
        /// The color is a plain string here, not an enum, so any value passes through unchanged in
        /// both directions.
        /// </summary>
        public string Color;
        /// <summary>
        /// This user name belongs to the locator and is separate from UserCredentialsType.Username
        /// in the request header.
        /// </summary>
        public string Username;
        /// <summary>
        /// The track is a string rather than a number, so a track label passes through as it is.
        /// </summary>
        public string Track;
    }
    [XmlType(Namespace = Ns.Types)]
    public partial class AttributeType {
        /// <summary>
        /// Attributes are name and value pairs that both travel as strings, so a typed value has to
        /// be converted by the caller.
        /// </summary>
        public string Name;
        public string Value;
        /// <summary>
        /// Group is a third string beside name and value; a null Group is left out of the XML.
        /// </summary>
        public string Group;
    }
    [XmlType(Namespace = Ns.Types)]
    public partial class AssetDescriptionType {
        /// <summary>
        /// Identifies the asset this description belongs to; GetAttributes and GetChildren
        /// responses both return arrays of this type.
        /// </summary>
        public string InterplayURI;
        /// <summary>
        /// XmlArrayItem makes the XML an Attributes element with one Attribute element per entry; a
        /// null array leaves out the wrapper, and an empty array sends the wrapper with no
        /// children.
        /// </summary>
        [XmlArrayItem("Attribute")] public AttributeType[] Attributes;
    }
    [XmlType(Namespace = Ns.Types)]
    public partial class CreateMasterClipResultType {
        /// <summary>
        /// The result of CreateMasterClip: the new clip's URI and its source id, both as strings.
        /// </summary>
        public string InterplayURI;
        /// <summary>
        /// Null after reading when the reply has no SourceID element.
        /// </summary>
        public string SourceID;
    }
    [XmlType(Namespace = Ns.Types)]
    public partial class AssetCategoriesType {
        /// <summary>
        /// Pairs one asset URI with its category names; GetCategories replies hold one of these per
        /// asset.
        /// </summary>
        public string InterplayURI;
        /// <summary>
        /// Each category name becomes its own Category element inside the Categories wrapper.
        /// </summary>
        [XmlArrayItem("Category")] public string[] Categories;
    }
    [XmlType(Namespace = Ns.Types)]
    public partial class CreateFolderType {
        /// <summary>
        /// The whole new folder is given by one URI; the request has no separate parent or name
        /// field.
        /// </summary>
        public string InterplayURI;
    }
    [XmlType(Namespace = Ns.Types)]
    public partial class CreateFolderResponseType {
        /// <summary>
        /// This response has no result field, so a null or empty Errors array is the only sign of
        /// success.
        /// </summary>
        [XmlArrayItem("Error")] public ErrorType[] Errors;
    }
    [XmlType(Namespace = Ns.Types)]
    public partial class CreateMasterClipType {
        /// <summary>
        /// The clip name and destination folder say where the new master clip goes; the remaining
        /// fields describe its media.
        /// </summary>
        public string ClipName;
        public string DestinationFolderURI;
        /// <summary>
        /// The timebase is sent as a string, so its form has to match what the service accepts;
        /// nothing here checks it.
        /// </summary>
        public string Timebase;
        public string TapeName;
        /// <summary>
        /// Start and end timecodes are strings with no format or order check on this side, so an
        /// end before the start is sent as it is.
        /// </summary>
        public string StartTimecode;
        public string EndTimecode;
        /// <summary>
        /// A bool field is always written, so leaving it unset sends false rather than leaving out
        /// the element.
        /// </summary>
        public bool Video;
        /// <summary>
        /// Also always written: 0 is sent when the field is unset, and no range is enforced here.
        /// </summary>
        public int AudioTracks;
    }
    [XmlType(Namespace = Ns.Types)]
    public partial class CreateMasterClipResponseType {
        /// <summary>
        /// Errors and Result can both be present in one reply.
        /// </summary>
        [XmlArrayItem("Error")] public ErrorType[] Errors;
        /// <summary>
        /// Null after reading when the reply has no Result element, so callers check it before
        /// reading InterplayURI or SourceID.
        /// </summary>
        public CreateMasterClipResultType Result;
    }
    [XmlType(Namespace = Ns.Types)]
    public partial class DeleteAssetsType {
        /// <summary>
        /// Several assets go in one request; each URI becomes its own InterplayURI element inside
        /// the InterplayURIs wrapper.
        /// </summary>
        [XmlArrayItem("InterplayURI")] public string[] InterplayURIs;
        /// <summary>
        /// Always written, so the default false is still sent when the field is not set.
        /// </summary>
        public bool DeleteMedia;
    }
    [XmlType(Namespace = Ns.Types)]
    public partial class DeleteAssetsResponseType {
        /// <summary>
        /// Errors for a delete of several assets come back as one array, and nothing in ErrorType
        /// ties an error to a particular URI.
        /// </summary>
        [XmlArrayItem("Error")] public ErrorType[] Errors;
    }
    [XmlType(Namespace = Ns.Types)]
    public partial class DuplicateType {
        /// <summary>
        /// The URI of the asset to copy and the URI of the folder the copy goes into.
        /// </summary>
        public string InterplayAssetURI;
        public string InterplayFolderURI;
    }
    [XmlType(Namespace = Ns.Types)]
    public partial class DuplicateResponseType {
        /// <summary>
        /// Errors sits beside the copy's URI rather than replacing it.
        /// </summary>
        [XmlArrayItem("Error")] public ErrorType[] Errors;
        /// <summary>
        /// The new copy's URI; null after reading when the element is missing from the reply.
        /// </summary>
        public string InterplayURI;
    }
    [XmlType(Namespace = Ns.Types)]
    public partial class GetAttributesType {
        /// <summary>
        /// The URIs of all assets whose attributes are wanted, batched into one request.
        /// </summary>
        [XmlArrayItem("InterplayURI")] public string[] InterplayURIs;
    }
    [XmlType(Namespace = Ns.Types)]
    public partial class GetAttributesResponseType {
        /// <summary>
        /// Errors for the whole batch, in one array next to Results.
        /// </summary>
        [XmlArrayItem("Error")] public ErrorType[] Errors;
        /// <summary>
        /// Results holds one AssetDescription per returned asset; the XML names Results and
        /// AssetDescription come from the field name and this attribute, not from the field type.
        /// </summary>
        [XmlArrayItem("AssetDescription")] public AssetDescriptionType[] Results;
    }
    [XmlType(Namespace = Ns.Types)]
    public partial class GetCategoriesType {
        /// <summary>
        /// All assets whose categories are wanted go in one request, one InterplayURI element each.
        /// </summary>
        [XmlArrayItem("InterplayURI")] public string[] InterplayURIs;
    }
    [XmlType(Namespace = Ns.Types)]
    public partial class GetCategoriesResponseType {
        /// <summary>
        /// Errors and AssetCategories can arrive together, so a partial answer can still carry
        /// categories.
        /// </summary>
        [XmlArrayItem("Error")] public ErrorType[] Errors;
        /// <summary>
        /// One AssetCategories element per asset, each with that asset's URI and names.
        /// </summary>
        [XmlArrayItem("AssetCategories")] public AssetCategoriesType[] AssetCategories;
    }
    [XmlType(Namespace = Ns.Types)]
    public partial class GetChildrenType {
        /// <summary>
        /// The parent URI; the three flags below pick which kinds of children come back.
        /// </summary>
        public string InterplayURI;
        /// <summary>
        /// Each flag is a bool and is always written, so a flag left unset is sent as false.
        /// </summary>
        public bool IncludeFolders;
        public bool IncludeFiles;
        /// <summary>
        /// Like the two flags above it, IncludeMOBs is sent as false unless set to true.
        /// </summary>
        public bool IncludeMOBs;
    }
    [XmlType(Namespace = Ns.Types)]
    public partial class GetChildrenResponseType {
        /// <summary>
        /// Errors for the listing, next to whatever results came back.
        /// </summary>
        [XmlArrayItem("Error")] public ErrorType[] Errors;
        /// <summary>
        /// Children come back as the same AssetDescription shape that GetAttributes returns, with a
        /// URI and an attribute list each.
        /// </summary>
        [XmlArrayItem("AssetDescription")] public AssetDescriptionType[] Results;
    }
    [XmlType(Namespace = Ns.Types)]
    public partial class GetLocatorsType {
        /// <summary>
        /// The GetUMIDLocators request body also uses this type, so changing it changes both
        /// requests.
        /// </summary>
        public string InterplayURI;
    }
    [XmlType(Namespace = Ns.Types)]
    public partial class GetUMIDLocatorsResponseType {
        /// <summary>
        /// Errors for the locator read, in the same shape as every other response here.
        /// </summary>
        [XmlArrayItem("Error")] public ErrorType[] Errors;
        /// <summary>
        /// Locators come back as Locator items of UMIDLocatorType, the same item shape that
        /// SaveUMIDLocatorsType sends.
        /// </summary>
        [XmlArrayItem("Locator")] public UMIDLocatorType[] Results;
    }
    [XmlType(Namespace = Ns.Types)]
    public partial class MoveType {
        /// <summary>
        /// The same shape as DuplicateType: the asset URI and the target folder URI.
        /// </summary>
        public string InterplayAssetURI;
        public string InterplayFolderURI;
    }
    [XmlType(Namespace = Ns.Types)]
    public partial class MoveResponseType {
        /// <summary>
        /// Errors is the only field, so a move shows success only by having no errors.
        /// </summary>
        [XmlArrayItem("Error")] public ErrorType[] Errors;
    }
    [XmlType(Namespace = Ns.Types)]
    public partial class SaveUMIDLocatorsType {
        /// <summary>
        /// The locators are saved against the asset named by InterplayURI.
        /// </summary>
        public string InterplayURI;
        /// <summary>
        /// Each locator goes out as a Locator element inside the Locators wrapper; a null array
        /// leaves the wrapper out.
        /// </summary>
        [XmlArrayItem("Locator")] public UMIDLocatorType[] Locators;
    }
    [XmlType(Namespace = Ns.Types)]
    public partial class SaveUMIDLocatorsResponseType {
        /// <summary>
        /// The only field, so a save with no errors is the success case.
        /// </summary>
        [XmlArrayItem("Error")] public ErrorType[] Errors;
    }
    [XmlType(Namespace = Ns.Types)]
    public partial class SetAttributesType {
        /// <summary>
        /// A list of URIs goes with a list of attributes in one request; nothing in the type links
        /// a given attribute to a given URI.
        /// </summary>
        [XmlArrayItem("InterplayURI")] public string[] InterplayURIs;
        /// <summary>
        /// Each entry goes out as an Attribute element with its name, value and group.
        /// </summary>
        [XmlArrayItem("Attribute")] public AttributeType[] Attributes;
    }
    [XmlType(Namespace = Ns.Types)]
    public partial class SetAttributesResponseType {
        /// <summary>
        /// As with the other write responses, no errors is the only success signal.
        /// </summary>
        [XmlArrayItem("Error")] public ErrorType[] Errors;
    }
    [XmlType(Namespace = Ns.Types)]
    public partial class SetHeadframeType {
        /// <summary>
        /// The asset whose head frame is set.
        /// </summary>
        public string InterplayURI;
        /// <summary>
        /// The image bytes go as base64 text inside the Headframe element; a null array leaves the
        /// element out.
        /// </summary>
        [XmlElement(DataType = "base64Binary")] public byte[] Headframe;
    }
    [XmlType(Namespace = Ns.Types)]
    public partial class SetHeadframeResponseType {
        /// <summary>
        /// Errors is the only field, so the reply gives no result for the new head frame beyond the
        /// absence of errors.
        /// </summary>
        [XmlArrayItem("Error")] public ErrorType[] Errors;
    }

    // XML types of operations nothing in the service calls.
    [XmlType(Namespace = Ns.Types)] public partial class AssetsFaultType { }
    [XmlType(Namespace = Ns.Types)] public partial class AddReservationType { }
    [XmlType(Namespace = Ns.Types)] public partial class AddReservationResponseType { }
    [XmlType(Namespace = Ns.Types)] public partial class AddRestrictionsType { }
    [XmlType(Namespace = Ns.Types)] public partial class AddRestrictionsResponseType { }
    [XmlType(Namespace = Ns.Types)] public partial class AddFileMobsType { }
    [XmlType(Namespace = Ns.Types)] public partial class AddFileMobsResponseType { }
    [XmlType(Namespace = Ns.Types)] public partial class CheckInAAFType { }
    [XmlType(Namespace = Ns.Types)] public partial class CheckInAAFResponseType { }
    [XmlType(Namespace = Ns.Types)] public partial class CheckInType { }
    [XmlType(Namespace = Ns.Types)] public partial class CheckInResponseType { }
    [XmlType(Namespace = Ns.Types)] public partial class CreateFoldersType { }
    [XmlType(Namespace = Ns.Types)] public partial class CreateFoldersResponseType { }
    [XmlType(Namespace = Ns.Types)] public partial class CreateShotlistType { }
    [XmlType(Namespace = Ns.Types)] public partial class CreateShotlistResponseType { }
    [XmlType(Namespace = Ns.Types)] public partial class CreateSubclipType { }
    [XmlType(Namespace = Ns.Types)] public partial class CreateSubclipResponseType { }
    [XmlType(Namespace = Ns.Types)] public partial class FindLinksType { }
    [XmlType(Namespace = Ns.Types)] public partial class FindLinksResponseType { }
    [XmlType(Namespace = Ns.Types)] public partial class FindRelativesType { }
    [XmlType(Namespace = Ns.Types)] public partial class FindRelativesResponseType { }
    [XmlType(Namespace = Ns.Types)] public partial class GetAttributesInternalType { }
    [XmlType(Namespace = Ns.Types)] public partial class GetAttributesInternalResponseType { }
    [XmlType(Namespace = Ns.Types)] public partial class GetSegmentsFromCompositionType { }
    [XmlType(Namespace = Ns.Types)] public partial class GetSegmentsFromCompositionResponseType { }
    [XmlType(Namespace = Ns.Types)] public partial class GetCustomUserAttributesType { }
    [XmlType(Namespace = Ns.Types)] public partial class GetCustomUserAttributesResponseType { }
    [XmlType(Namespace = Ns.Types)] public partial class GetFileDetailsType { }
    [XmlType(Namespace = Ns.Types)] public partial class GetFileDetailsResponseType { }
    [XmlType(Namespace = Ns.Types)] public partial class GetHeadframeType { }
    [XmlType(Namespace = Ns.Types)] public partial class GetHeadframeResponseType { }
    [XmlType(Namespace = Ns.Types)] public partial class GetLatestType { }
    [XmlType(Namespace = Ns.Types)] public partial class GetLatestResponseType { }
    [XmlType(Namespace = Ns.Types)] public partial class GetLocatorsResponseType { }
    [XmlType(Namespace = Ns.Types)] public partial class GetMetaSyncXMLType { }
    [XmlType(Namespace = Ns.Types)] public partial class GetMetaSyncXMLResponseType { }
    [XmlType(Namespace = Ns.Types)] public partial class GetReservationsType { }
    [XmlType(Namespace = Ns.Types)] public partial class GetReservationsResponseType { }
    [XmlType(Namespace = Ns.Types)] public partial class GetResolutionsType { }
    [XmlType(Namespace = Ns.Types)] public partial class GetResolutionsResponseType { }
    [XmlType(Namespace = Ns.Types)] public partial class GetRestrictionsType { }
    [XmlType(Namespace = Ns.Types)] public partial class GetRestrictionsResponseType { }
    [XmlType(Namespace = Ns.Types)] public partial class GetStreamingURLType { }
    [XmlType(Namespace = Ns.Types)] public partial class GetStreamingURLResponseType { }
    [XmlType(Namespace = Ns.Types)] public partial class LinkToMOBType { }
    [XmlType(Namespace = Ns.Types)] public partial class LinkToMOBResponseType { }
    [XmlType(Namespace = Ns.Types)] public partial class ModifyFolderACLsType { }
    [XmlType(Namespace = Ns.Types)] public partial class ModifyFolderACLsResponseType { }
    [XmlType(Namespace = Ns.Types)] public partial class RenameType { }
    [XmlType(Namespace = Ns.Types)] public partial class RenameResponseType { }
    [XmlType(Namespace = Ns.Types)] public partial class RemoveLocatorsType { }
    [XmlType(Namespace = Ns.Types)] public partial class RemoveLocatorsResponseType { }
    [XmlType(Namespace = Ns.Types)] public partial class RemoveUMIDLocatorsType { }
    [XmlType(Namespace = Ns.Types)] public partial class RemoveReservationsType { }
    [XmlType(Namespace = Ns.Types)] public partial class RemoveReservationsResponseType { }
    [XmlType(Namespace = Ns.Types)] public partial class SaveLocatorsType { }
    [XmlType(Namespace = Ns.Types)] public partial class SaveLocatorsResponseType { }
    [XmlType(Namespace = Ns.Types)] public partial class SearchType { }
    [XmlType(Namespace = Ns.Types)] public partial class SearchResponseType { }
    [XmlType(Namespace = Ns.Types)] public partial class SetCategoriesType { }
    [XmlType(Namespace = Ns.Types)] public partial class SetCategoriesResponseType { }
}
