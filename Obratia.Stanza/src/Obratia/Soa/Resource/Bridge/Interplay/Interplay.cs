using System;
using System.Collections.Generic;
using AvidWS.Assets;
using Obratia.Soa.Media;
using System.ServiceModel.Channels;
using System.ServiceModel;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace Obratia.Soa.Resource.Bridge.Interplay
{
    public class Interplay
    {
        /// <summary>
        /// The user name and password are copied into the header of every request that sends
        /// credentials. Methods that call CheckConfiguration need both, and the address, to be
        /// non-null.
        /// </summary>
        private string userName;
        private string password;
        private string interplayFolder;                    // The interplay folder to get assets from.
        
        /// <summary>
        /// A host name or IP. The one-argument constructor trims it, but the InterplayAddress
        /// setter stores it as given.
        /// </summary>
        private string interplayAddress;

        /// <summary>
        /// The port is placed in both service URLs. It stays 8081 unless the four-argument
        /// constructor or InterplayPort changes it.
        /// </summary>
        private int interplayPort = 8081;

        public Interplay()
        {
        }

        /// <summary>
        /// Trim is an instance call, so a null address throws NullReferenceException here rather
        /// than reaching CheckConfiguration.
        /// </summary>
        public Interplay(string address)
        {
            this.interplayAddress = address.Trim();
        }

        /// <summary>
        /// This chains to the address constructor, so the address is trimmed before the port and
        /// credentials are stored.
        /// </summary>
        public Interplay(string address, int port, string user, string password) : this(address)
        {
            this.interplayPort = port;
            this.userName = user;
            this.password = password;
        }

        /// <summary>
        /// Checks user name, password and address in that order and throws on the first null one.
        /// Empty strings pass. The folder is not checked here; GetAssets checks it separately.
        /// </summary>
        private void CheckConfiguration()
        {
            if (this.userName == null)
            {
                throw new ApplicationException("Username is not defined.");
            }
            if (password == null)
            {
                throw new ApplicationException("Password is not defined.");
            }
            if (this.interplayAddress == null)
            {
                throw new ApplicationException("Interplay address is not defined.");
            }
        }

        /// <summary>
        /// Gets or sets the interplay address. Address is stock NdsServer name or IP.
        /// </summary>
        public string InterplayAddress
        {
            get { return interplayAddress; }
            set { interplayAddress = value; }
        }

        public int InterplayPort
        {
            get { return interplayPort; }
            set { interplayPort = value; }
        }

        /// <summary>
        /// Get or sets the interplay folder.
        /// </summary>
        public string InterplayFolder
        {
            get { return interplayFolder; }
            set { interplayFolder = value; }
        }

        /// <summary>
        /// Gets the interplay URI for a MOB content create the specified workgroup 
        /// and mob Id.
        /// </summary>
        /// <param name="avidWorkgroup">Avid Workgroup name</param>
        /// <param name="mobId">Avid assets MOBID.</param>
        /// <returns></returns>
        public static string GetInterplayAssetUri(string avidWorkgroup, string mobId)
        {
            // There is a relatively up to date example of avid's url format spec
            // here:
            // http://interplaysdkwiki.avid.com/index.php?title=Specifications_for_URI_Schemes#.22interplay.22_URI
            return string.Format("interplay://{0}?mobid={1}", avidWorkgroup,
                mobId);
        }

        /// <summary>
        /// Gets the Avid-standard interplay URI in resource locator form: e.g. 
        /// "interplay://Editing/Users/avid"
        /// </summary>
        /// <param name="avidWorkgroup">avid workgroup.</param>
        /// <param name="path">Absolute path e.g. /Users/avid</param>
        /// <returns></returns>
        public static string GetInterplayFolderUri(string avidWorkgroup, string path)
        {
            return string.Format("interplay://{0}{1}", avidWorkgroup, path);
        }

        /// <summary>
        /// Gets the interplay path URI for a mob.
        /// </summary>
        /// <param name="workgroup">avid workgroup name.</param>
        /// <param name="mobId">mob id to look up.</param>
        /// <returns></returns>
        private string GetInterplayPathUriFromMob(string workgroup, string mobId)
        {
            // This costs a GetAttributes round trip, and it reads the asset's "Path" attribute
            // through the dictionary indexer. A result with no "Path" entry therefore throws
            // KeyNotFoundException.
            var attrs = GetAttributes(workgroup, mobId);
            return string.Format("interplay://{0}{1}", workgroup, attrs["Path"]);
        }

        private string GetInterplayPathUriFromMobAndDirectory(string workgroup, 
            string sourceDir, string mobId)
        {
            // convert backslashes in the source dir to forward slashes.
            sourceDir = sourceDir.Replace('\\', '/');

            // make sure the source dir ends in a forward slash.
            if (!sourceDir.EndsWith("/"))
            {
                sourceDir += "/";
            }
            // make sure the source dir begins with a forward slash.
            if (!sourceDir.StartsWith("/"))
            {
                sourceDir = "/" + sourceDir;
            }

            // return the interplay uri.
            return "interplay://" + workgroup + sourceDir + mobId;
        }

        /// <summary>
        /// Gets the Interplay version information.
        /// </summary>
        /// <param name="avidWorkgroup">the interplay avid workgroup.</param>
        /// <param name="errors">out string array represent errors encoutered.</param>
        /// <returns></returns>
        public string GetVersionInformation(string avidWorkgroup, out string[] errors)
        {
            // check the configuration
            this.CheckConfiguration();

            // The version stays null unless the response carries a web services version. Failures
            // after the configuration check are reported through errors rather than thrown.
            string version = null;
            using (InfrastructureClient client = new InfrastructureClient(
                InfrastructureClient.FormatAddress(this.interplayAddress, this.interplayPort)))
            {
                // Set up the credentials in the header for the get
                // version information request.
                AvidWS.Infrastructure.UserCredentialsType credentials = new AvidWS.Infrastructure.UserCredentialsType();
                credentials.Username = this.userName;
                credentials.Password = this.password;

                // Set up a get version information request.
                AvidWS.Infrastructure.GetVersionInformationType getVersionInformation = new AvidWS.Infrastructure.GetVersionInformationType();
                // The request always asks for the generic workgroup URI. The avidWorkgroup
                // argument is only compared afterwards against the workgroups the response lists.
                getVersionInformation.WorkgroupURI = "interplay://";
                List<string> errorList = new List<string>();

                try
                {
                    AvidWS.Infrastructure.GetVersionInformationResponseType gviResponse = client.GetVersionInformation(credentials, getVersionInformation);

                    if (gviResponse.Errors != null && gviResponse.Errors.Length > 0)
                    {
                        // Extract any Avid Interplay server-specific version information errors.
                        foreach (AvidWS.Infrastructure.ErrorType error in gviResponse.Errors)
                        {
                            // Only errors whose Details mention "Interplay Engine" are kept as
                            // "Message: Details". Any other response errors are dropped.
                            if (error.Details.Contains("Interplay Engine"))
                            {
                                errorList.Add(string.Format("{0}: {1}", error.Message, error.Details));
                            }
                        }
                    }

                    // Validate workgroup if set.
                    if (!string.IsNullOrEmpty(avidWorkgroup))
                    {
                        // The match uses string.Equals, so it is exact and case-sensitive.
                        if (!gviResponse.Workgroups.Any(wg => wg.WorkgroupName.Equals(avidWorkgroup)))
                        {   // Error, not valid.
                            // Each valid name goes on its own line. For example, workgroups A and
                            // B give "\nValid workgroups:\nA\nB". With no workgroups at all, the
                            // hint is empty.
                            string validWorkgroupInformation =
                                (gviResponse.Workgroups.Any()) ?
                                "\nValid workgroups:"
                                + string.Join(string.Empty, gviResponse.Workgroups.Select(wg => "\n" + wg.WorkgroupName))
                                : string.Empty;
                            // This is thrown inside the try, so the catch below turns it into an
                            // entry in errors, and the method returns null rather than propagating
                            // it.
                            throw new Exception(
                                string.Format("The workgroup: '{0}' was not found.{1}",
                                avidWorkgroup, validWorkgroupInformation));
                        }
                    }

                    if (gviResponse.InterplayWebServicesVersion != null)
                    {
                        version = gviResponse.InterplayWebServicesVersion;
                    }
                }
                catch (Exception exc)
                {
                    // Invocation Error
                    errorList.Add(exc.Message);
                    // Walks the InnerException chain and adds each message, outermost first. One
                    // failure can therefore add several entries.
                    while (exc.InnerException != null)
                    {
                        exc = exc.InnerException;
                        errorList.Add(exc.Message);
                    }
                }

                // errors is always assigned, as an empty array when nothing went wrong.
                errors = errorList.ToArray();
                return version;
            }
        }


        /// <summary>
        /// Creates the destination folder, then a master clip in it, and returns the clip's mob id
        /// and source id parsed from the URIs in the response. Any failure surfaces as one wrapped
        /// ApplicationException.
        /// </summary>
        public void CreateMasterClip(string avidWorkgroup, string clipName,
            string destinationFolder, string timeBase, string tapeName,
            TimeCode start, TimeCode end, bool includesVideo, int numAudioTracks,
            out string mobId, out string sourceId)
        {
            this.CheckConfiguration();

            using (AssetClient client = new AssetClient(
                AssetClient.FormatAddress(this.InterplayAddress, this.InterplayPort)))
            {
                // Set up the credentials in the header for the request.
                UserCredentialsType credentials = new UserCredentialsType();
                credentials.Username = this.userName;
                credentials.Password = this.password;

                CreateMasterClipType createMasterClip = new CreateMasterClipType();
                createMasterClip.ClipName = clipName;
                destinationFolder = destinationFolder.Replace("\\", "/");
                if (destinationFolder.StartsWith("/") == false)
                    destinationFolder = "/" + destinationFolder;
                string destinationFolderUri = GetInterplayFolderUri(avidWorkgroup, destinationFolder);
                createMasterClip.DestinationFolderURI = destinationFolderUri;
                createMasterClip.Timebase = timeBase;
                createMasterClip.TapeName = tapeName;
                // Both timecodes use TimeCode.ShortTimeCodeFormat, the same format SaveLocators
                // uses.
                createMasterClip.StartTimecode = start.ToString(TimeCode.ShortTimeCodeFormat);
                createMasterClip.EndTimecode = end.ToString(TimeCode.ShortTimeCodeFormat);
                createMasterClip.Video = includesVideo;
                createMasterClip.AudioTracks = numAudioTracks;

                try
                {
                    // The folder request must come first. If it reports an error, it throws, and
                    // the master clip is never requested.
                    CreateFolder(client, credentials, destinationFolderUri);

                    // Do a second call to create the masterclip. New! must create folder first
                    CreateMasterClipResponseType cmcResponse =
                                 client.CreateMasterClip(credentials, createMasterClip);

                    // Make sure we got something back.
                    if (cmcResponse == null)
                    {
                        throw new ApplicationException("Null response returned creating master clip: " + clipName);
                    }

                    // Make sure we got no errors back.
                    if (cmcResponse.Errors != null && cmcResponse.Errors.Length > 0)
                    {
                        throw new ApplicationException(
                            cmcResponse.Errors[0].Message + ": " + cmcResponse.Errors[0].Details);
                    }

                    string interplayURI  = cmcResponse.Result.InterplayURI;
                    mobId = interplayURI.Substring(interplayURI.IndexOf("mobid=") + 6);
                    string idUri = cmcResponse.Result.SourceID;
                    // Takes everything after the nine characters "sourceid=", the same way the mob
                    // id is taken.
                    sourceId = idUri.Substring(idUri.IndexOf("sourceid=") + 9);
                }
                catch (Exception exc)
                {
                    // Every failure in the try is rewrapped here, including the
                    // ApplicationExceptions thrown above and folder errors. The original exception
                    // is kept as InnerException.
                    throw new ApplicationException(
                        string.Format("An unexpected error occurred: '{0}'. Check the Interplay server logs for more information, or contact Avid support.",
                        exc.Message), exc);
                }
            }
        }

        /// <summary>
        /// Reuses the caller's open client and credentials, so it adds no connection of its own. It
        /// throws a plain Exception built from the first error in the response.
        /// </summary>
        private void CreateFolder(AssetClient client, UserCredentialsType credentials, string folderUri)
        {
            // create the folder.
            CreateFolderType createFolderRequest = new CreateFolderType();
            createFolderRequest.InterplayURI = folderUri;

            CreateFolderResponseType createFolderResponse = client.CreateFolder(credentials, createFolderRequest);

            // check for errors creating the folder.
            if (createFolderResponse.Errors != null && createFolderResponse.Errors.Length > 0)
            {
                throw new Exception(createFolderResponse.Errors[0].Message + ": " + createFolderResponse.Errors[0].Details);
            }
        }

        /// <summary>
        /// Lists workgroup names in the order the server returns them. GetConfigurationInformation
        /// takes only the request, so no credentials header is sent, although CheckConfiguration
        /// still requires all three settings.
        /// </summary>
        public List<string> GetWorkgroups()
        {
            var result = new List<string>();
            this.CheckConfiguration();
            using (InfrastructureClient client = new InfrastructureClient(
                InfrastructureClient.FormatAddress(this.InterplayAddress, this.InterplayPort)))
            {
                AvidWS.Infrastructure.GetConfigurationInformationType req =
                    new AvidWS.Infrastructure.GetConfigurationInformationType();
                AvidWS.Infrastructure.GetConfigurationInformationResponseType response =
                    client.GetConfigurationInformation(req);
                foreach (var workgroup in response.Results.Workgroup)
                {
                    result.Add(workgroup.WorkgroupName);
                }
                return result;
            }
        }

        /// <summary>
        /// Returns the URIs of the immediate children of InterplayFolder. The folder is sent as the
        /// request's InterplayURI unchanged, so it has to be stored in URI form, such as the output
        /// of GetInterplayFolderUri.
        /// </summary>
        public List<string> GetAssets()
        {
            var result = new List<string>();
            this.CheckConfiguration();
            if (this.InterplayFolder == null)
            {
                throw new ApplicationException("Interplay folder is not defined.");
            }
            using (AssetClient client = new AssetClient(
                AssetClient.FormatAddress(this.InterplayAddress, this.InterplayPort)))
            {
                // Set up the credentials in the header for this request.
                UserCredentialsType credentials = new UserCredentialsType();
                credentials.Username = this.userName;
                credentials.Password = this.password;

                // Set up an asset request type
                GetChildrenType getChildren = new GetChildrenType();
                getChildren.InterplayURI = this.InterplayFolder;
                // Files, folders and mobs are all requested, so the result mixes every child kind.
                // Only each child's URI is kept.
                getChildren.IncludeFiles = true;
                getChildren.IncludeFolders = true;
                getChildren.IncludeMOBs = true;

                // Issue the request
                GetChildrenResponseType getChildrenResponse =
                    client.GetChildren(credentials, getChildren);

                // Did we have an error?
                if (getChildrenResponse.Errors != null && getChildrenResponse.Errors.Length > 0)
                {
                    throw new ApplicationException(
                        getChildrenResponse.Errors[0].Message + ": " + getChildrenResponse.Errors[0].Details);
                }

                foreach (AssetDescriptionType asset in getChildrenResponse.Results)
                {
                    result.Add(asset.InterplayURI);
                }
                return result;
            }
        }

        /// <summary>
        /// Reads one asset's attributes into a name-to-value map. Only the first result is read,
        /// since one URI is sent. When the response has no results, the map comes back empty rather
        /// than null.
        /// </summary>
        public Dictionary<string, string> GetAttributes(string avidWorkgroup, string mobId)
        {
            this.CheckConfiguration();

            using (AssetClient client = new AssetClient(
                AssetClient.FormatAddress(this.InterplayAddress, this.InterplayPort)))
            {
                string avidATTWMobIdUri = GetInterplayAssetUri(avidWorkgroup, mobId);

                // Set up the credentials in the header for the get metadata
                // request.
                UserCredentialsType credentials = new UserCredentialsType();
                credentials.Username = this.userName;
                credentials.Password = this.password;

                // Set up a get metadata request.
                GetAttributesType getMetadata = new GetAttributesType();
                getMetadata.InterplayURIs = new string[] { avidATTWMobIdUri };

                // Do a synchronous call for now.
                GetAttributesResponseType getMetadataResponse =
                    client.GetAttributes(credentials, getMetadata);

                Dictionary<string, string> result = new Dictionary<string, string>();

                // Check for errors.
                if (getMetadataResponse.Errors != null && getMetadataResponse.Errors.Length > 0)
                {
                    throw new ApplicationException(
                        getMetadataResponse.Errors[0].Message + ": " + getMetadataResponse.Errors[0].Details);
                }

                if (getMetadataResponse.Results != null && getMetadataResponse.Results.Length > 0)
                {
                    foreach (AttributeType attrib in getMetadataResponse.Results[0].Attributes)
                    {
                        // Assigning through the indexer means a repeated name keeps its last value
                        // instead of throwing, as Add would.
                        result[attrib.Name] = attrib.Value;
                    }

                }
                return result;
            }
        }

        /// <summary>
        /// Makes three calls on one client, for attributes, UMID locators and categories, and
        /// combines them into a single Metadata element. Any error in a response throws and
        /// discards the sections already gathered.
        /// </summary>
        public XElement GetMetadataDump(string avidWorkgroup, string mobId)
        {
            this.CheckConfiguration();
            using (AssetClient client = new AssetClient(AssetClient.FormatAddress(this.InterplayAddress, this.InterplayPort)))
            {
                string avidATTWMobIdUri = GetInterplayAssetUri(avidWorkgroup, mobId);
                string[] ids = new string[1] { avidATTWMobIdUri };

                // Set up the credentials in the header for the get metadata
                // request.
                UserCredentialsType credentials = new UserCredentialsType { Username = this.userName, Password = this.password };

                // Each section defaults to an empty sequence, so a missing part of a response
                // gives no child elements rather than failing the XElement build.
                IEnumerable<XElement> attributes = new XElement[0];
                IEnumerable<XElement> locators = new XElement[0];
                IEnumerable<XElement> categories = new XElement[0];

                // Set up a get metadata request.
                GetAttributesType getMetadata = new GetAttributesType { InterplayURIs = ids };

                // Do a synchronous call for now.
                GetAttributesResponseType getMetadataResponse = client.GetAttributes(credentials, getMetadata);

                // Check for errors.
                if (getMetadataResponse.Errors != null && getMetadataResponse.Errors.Length > 0)
                {
                    throw new ApplicationException(getMetadataResponse.Errors[0].Message + ": " + getMetadataResponse.Errors[0].Details);
                }

                if (getMetadataResponse != null && getMetadataResponse.Results != null && getMetadataResponse.Results.Any() && getMetadataResponse.Results[0].Attributes != null)
                {
                    // Each attribute becomes, for example, <Entry
                    // Group="USER"><Tag>name</Tag><Value>v</Value></Entry>. The group is kept as
                    // an XML attribute, and the name and value as child elements.
                    attributes = getMetadataResponse.Results[0].Attributes.Select(a => new XElement("Entry"
                                                                                                   , new XAttribute("Group", a.Group)
                                                                                                   , new XElement("Tag", a.Name)
                                                                                                   , new XElement("Value", a.Value)));
                }

                GetLocatorsType getUmidLocators = new GetLocatorsType { InterplayURI = avidATTWMobIdUri };

                // Do a synchronous call for now.
                GetUMIDLocatorsResponseType getUMIDLocatorsResponse = client.GetUMIDLocators(credentials, getUmidLocators);

                // Check for errors.
                if (getUMIDLocatorsResponse.Errors != null && getUMIDLocatorsResponse.Errors.Length > 0)
                {
                    throw new ApplicationException(getUMIDLocatorsResponse.Errors[0].Message + ": " + getUMIDLocatorsResponse.Errors[0].Details);
                }

                if (getUMIDLocatorsResponse != null && getUMIDLocatorsResponse.Results != null)
                {
                    // Each locator becomes one Locator element. The locator's Comment is stored
                    // under Label, and color, timecode, user name and track are kept as strings.
                    locators = getUMIDLocatorsResponse.Results
                        .Select(r => new XElement("Locator",
                          new XElement("Label", r.Comment),
                          new XElement("Color", r.Color),
                          new XElement("Timecode", r.Timecode),
                          new XElement("Username", r.Username),
                          new XElement("Track", r.Track)
                          ));

                }

                GetCategoriesType getCategories = new GetCategoriesType { InterplayURIs = ids };

                // Do a synchronous call for now.
                GetCategoriesResponseType getCategoriesResponse = client.GetCategories(credentials, getCategories);

                // Check for errors.
                if (getCategoriesResponse.Errors != null && getCategoriesResponse.Errors.Length > 0)
                {
                    throw new ApplicationException(getCategoriesResponse.Errors[0].Message + ": " + getCategoriesResponse.Errors[0].Details);
                }

                if (getCategoriesResponse != null && getCategoriesResponse.AssetCategories != null && getCategoriesResponse.AssetCategories.Any() && getCategoriesResponse.AssetCategories[0].Categories != null)
                {
                    // Only the first asset's categories are read. Each category string becomes its
                    // own Category element.
                    categories = getCategoriesResponse.AssetCategories[0].Categories.Select(c => new XElement("Category", c));
                }

                // Children appear in a fixed order: all Entry elements, then Locator elements,
                // then Category elements.
                return new XElement("Metadata", attributes, locators, categories);
            }
        }

        /// <summary>
        /// Writes every pair from the dictionary to one asset in a single request. An empty
        /// dictionary sends an empty attribute array.
        /// </summary>
        public void SetAttributes(string avidWorkgroup, string mobId, IDictionary<string, string> attributes)
        {
            using (AssetClient client = new AssetClient(
                AssetClient.FormatAddress(this.InterplayAddress, this.InterplayPort)))
            {
                string avidATTWMobIdUri = GetInterplayAssetUri(avidWorkgroup, mobId);

                // Set up the credentials in the header for the set metadata
                // request.
                UserCredentialsType credentials = new UserCredentialsType();
                credentials.Username = this.userName;
                credentials.Password = this.password;

                // Set up a set metadata request.
                SetAttributesType setMetadata = new SetAttributesType();
                setMetadata.InterplayURIs = new string[] { avidATTWMobIdUri };
                List<AttributeType> attribs = new List<AttributeType>();

                // Transform the Dictionary into a list of AttributeType
                // Objects
                foreach (KeyValuePair<string, string> keyValue in attributes)
                {
                    AttributeType attrib = new AttributeType();
                    attrib.Name = keyValue.Key;
                    attrib.Value = keyValue.Value;
                    // Every attribute is written under the "USER" group, whatever group the same
                    // name may have on the server.
                    attrib.Group = "USER";
                    attribs.Add(attrib);
                }
                // Attach the attributes to the update.
                setMetadata.Attributes = attribs.ToArray();
                // Do a synchronous call for now.
                SetAttributesResponseType setMetadataResponse =
                    client.SetAttributes(credentials, setMetadata);
                if (setMetadataResponse == null)
                {
                    throw new ApplicationException("SetAttributes returned null response.");
                }
                // Check for errors.
                if (setMetadataResponse.Errors != null && setMetadataResponse.Errors.Length > 0)
                {
                    throw new ApplicationException(
                        setMetadataResponse.Errors[0].Message + ": " + setMetadataResponse.Errors[0].Details);
                }

            }
        }

        /// <summary>
        /// Converts each Locator to the service's locator type and saves them all on the asset in
        /// one request. A null response or any reported error throws.
        /// </summary>
        public void SaveLocators(string avidWorkgroup, string mobId, ICollection<Locator> locators)
        {
            using (AssetClient client = new AssetClient(
                AssetClient.FormatAddress(this.InterplayAddress, this.InterplayPort)))
            {
                // Set up the credentials in the header for the set metadata
                // request.
                UserCredentialsType credentials = new UserCredentialsType();
                credentials.Username = this.userName;
                credentials.Password = this.password;

                // Set up the locator request
                SaveUMIDLocatorsType request = new SaveUMIDLocatorsType();
                request.InterplayURI = GetInterplayAssetUri(avidWorkgroup, mobId);

                // Translate our locators to Avid locators
                List<UMIDLocatorType> avidLocators = new List<UMIDLocatorType>();
                foreach (Locator locator in locators)
                {
                    UMIDLocatorType loc = new UMIDLocatorType();
                    loc.Comment = locator.Comment;
                    loc.Timecode = locator.Time.ToString(TimeCode.ShortTimeCodeFormat);
                    // The color is sent as the LocatorColor member name, so a value named Red is
                    // sent as "Red". Enum.GetName returns null for a value that matches no member.
                    loc.Color = Enum.GetName(typeof(LocatorColor), locator.Color);
                    loc.Username = locator.Username;
                    loc.Track = locator.Track;
                    avidLocators.Add(loc);
                }
                request.Locators = avidLocators.ToArray();

                // Do a synchronous call for now.
                SaveUMIDLocatorsResponseType response = client.SaveUMIDLocators(credentials, request);
                if (response == null)
                {
                    throw new ApplicationException("SaveLocators returned null response.");
                }
                // Check for errors.
                if (response.Errors != null && response.Errors.Length > 0)
                {
                    throw new ApplicationException(
                        response.Errors[0].Message + ": " + response.Errors[0].Details);
                }

            }
        }

        /// <summary>
        /// Sends the given bytes as the asset's headframe, unchanged, in one request. A null
        /// response or a reported error throws.
        /// </summary>
        public void SetHeadframe(string workgroup, string mobId, byte[] bytes)
        {
            using (AssetClient client = new AssetClient(
                AssetClient.FormatAddress(this.InterplayAddress, this.InterplayPort)))
            {
                UserCredentialsType credentials = new UserCredentialsType();
                credentials.Username = this.userName;
                credentials.Password = this.password;

                SetHeadframeType request = new SetHeadframeType();
                request.InterplayURI = GetInterplayAssetUri(workgroup, mobId);
                request.Headframe = bytes;

                SetHeadframeResponseType response = client.SetHeadframe(credentials, request);
                if (response == null)
                {
                    throw new ApplicationException("SetHeadframe returned null response.");
                }
                // Check for errors.
                if (response.Errors != null && response.Errors.Length > 0)
                {
                    throw new ApplicationException(
                        response.Errors[0].Message + ": " + response.Errors[0].Details);
                }
            }
        }

        // copy a clip from it's current location to destinationFolder
        // return the new mobId of the new clip
        public string CopyClip(string workgroup, string originMobId, string destinationFolder)
        {
            using (AssetClient client = new AssetClient(
                AssetClient.FormatAddress(this.InterplayAddress, this.InterplayPort)))
            {
                UserCredentialsType credentials = new UserCredentialsType();
                credentials.Username = this.userName;
                credentials.Password = this.password;

                DuplicateType request = new DuplicateType();
                // The source clip is found by its mob-id URI, while the destination is a folder
                // path URI normalised the same way as in CreateMasterClip.
                request.InterplayAssetURI = GetInterplayAssetUri(workgroup, originMobId);

                destinationFolder = destinationFolder.Replace("\\", "/");
                if (destinationFolder.StartsWith("/") == false)
                    destinationFolder = "/" + destinationFolder;
                request.InterplayFolderURI = Interplay.GetInterplayFolderUri(workgroup, destinationFolder);

                // The server assigns the copy a new mob id, which is parsed from
                // response.InterplayURI after "mobid=".
                DuplicateResponseType response = client.Duplicate(credentials, request);
                if (response == null)
                {
                    throw new ApplicationException("Null response returned trying to copy clip to destination: " + destinationFolder);
                }
                // Check for errors.
                if (response.Errors != null && response.Errors.Length > 0)
                {
                    throw new ApplicationException(
                        response.Errors[0].Message + ": " + response.Errors[0].Details);
                }

                // get the new mobId from the interplay uri.
                return response.InterplayURI.Substring(
                    response.InterplayURI.IndexOf("mobid=") + 6);
            }
        }

        // move a clip from it's current location to destinationFolder.
        // mobId of the clip stays the same.
        // if sourceDir is not null, use it as the root directory of the
        // clip instead of the avid workgroup root.
        public void MoveClip(string workgroup, string sourceDir, string originMobId, string destinationFolder)
        {
            using (AssetClient client = new AssetClient(
                AssetClient.FormatAddress(this.InterplayAddress, this.InterplayPort)))
            {
                UserCredentialsType credentials = new UserCredentialsType();
                credentials.Username = this.userName;
                credentials.Password = this.password;

                MoveType request = new MoveType();
                // With no sourceDir, an extra GetAttributes call looks up the clip's Path. With a
                // sourceDir, the URI is built locally as directory plus mob id, with no server
                // lookup.
                if (string.IsNullOrEmpty(sourceDir))
                {
                    request.InterplayAssetURI = GetInterplayPathUriFromMob(workgroup, originMobId);
                }
                else
                {
                    request.InterplayAssetURI = GetInterplayPathUriFromMobAndDirectory(workgroup, sourceDir, originMobId);
                }

                destinationFolder = destinationFolder.Replace("\\", "/");
                if (destinationFolder.StartsWith("/") == false)
                    destinationFolder = "/" + destinationFolder;
                request.InterplayFolderURI = Interplay.GetInterplayFolderUri(workgroup, destinationFolder);

                MoveResponseType response = client.Move(credentials, request);

                // Check for errors.
                if (response.Errors != null && response.Errors.Length > 0)
                {
                    throw new ApplicationException(
                        response.Errors[0].Message + ": " + response.Errors[0].Details);
                }
            }
        }

        /// <summary>
        /// Deletes one clip by its path URI, chosen the same way as in MoveClip. deleteMedia is
        /// passed to the server unchanged.
        /// </summary>
        public void DeleteClip(string workgroup, string sourceDir, string mobId, bool deleteMedia)
        {
            using (AssetClient client = new AssetClient(
                AssetClient.FormatAddress(this.InterplayAddress, this.InterplayPort)))
            {
                UserCredentialsType credentials = new UserCredentialsType();
                credentials.Username = this.userName;
                credentials.Password = this.password;

                DeleteAssetsType request = new DeleteAssetsType();
                if (string.IsNullOrEmpty(sourceDir))
                {
                    request.InterplayURIs = new string[] { GetInterplayPathUriFromMob(workgroup, mobId) };
                }
                else
                {
                    request.InterplayURIs = new string[] { GetInterplayPathUriFromMobAndDirectory(workgroup, sourceDir, mobId) };
                }

                request.DeleteMedia = deleteMedia;

                DeleteAssetsResponseType response = client.DeleteAssets(credentials, request);

                // Check for errors.
                if (response.Errors != null && response.Errors.Length > 0)
                {
                    throw new ApplicationException(
                        response.Errors[0].Message + ": " + response.Errors[0].Details);
                }
            }
        }
    }

    /// <summary>
    /// A BasicHttpBinding with larger size limits, shared by both clients. The private constructor
    /// means instances come only from NewInterplayHttpBinding.
    /// </summary>
    public class InterplayHttpBinding : BasicHttpBinding
    {
        public static InterplayHttpBinding NewInterplayHttpBinding()
        {
            InterplayHttpBinding binding = new InterplayHttpBinding();
            // MaxBufferSize is set equal to MaxReceivedMessageSize, because a buffered
            // BasicHttpBinding requires the two to match.
            binding.MaxReceivedMessageSize = 25600000;
            binding.MaxBufferSize = 25600000;
            binding.Security.Mode = BasicHttpSecurityMode.None;
            binding.ReaderQuotas.MaxArrayLength = 1024000;
            binding.ReaderQuotas.MaxBytesPerRead = 256000;
            binding.ReaderQuotas.MaxStringContentLength = 25600000;
            
            return binding;
        }
        private InterplayHttpBinding()
        {
        }
    }
    /// <summary>
    /// IDisposable is listed again so that interface re-implementation maps Dispose to the new
    /// method below. The using blocks in Interplay then close or abort the channel through it.
    /// </summary>
    public class AssetClient : AvidWS.Assets.AssetsPortTypeClient, IDisposable
    {
        private const string UpnIdentity = "Vantage\\IAvidInterplayAssets";

        public new void Dispose()
        {
            try
            {
                // Close is attempted only on a healthy channel. A faulted channel is aborted, and
                // a Close that fails with a communication or timeout error falls back to Abort, so
                // Dispose does not throw those exceptions.
                if (State != CommunicationState.Faulted) Close(); else Abort();
            }
            catch (CommunicationException) { Abort(); }
            catch (TimeoutException) { Abort(); }
        }

        public static Uri FormatAddress(string address, int port)
        {
            string addressString =
                "http://" + address + ":" + port + "/services/Assets";
            return new Uri(addressString);
        }

        /// <summary>
        /// Uses the base class's parameterless constructor, with no binding or address given here.
        /// </summary>
        public AssetClient()
        {
        }
        /// <summary>
        /// Uses the custom binding, with the identity string as a UPN endpoint identity.
        /// </summary>
        public AssetClient(string address)
            : base(InterplayHttpBinding.NewInterplayHttpBinding(),
            new EndpointAddress(
            new Uri(address), new UpnEndpointIdentity(UpnIdentity)))
        {
        }
        /// <summary>
        /// This is the constructor every Interplay method uses. It pairs the same identity string
        /// with an SPN endpoint identity.
        /// </summary>
        public AssetClient(Uri address)
            : base(InterplayHttpBinding.NewInterplayHttpBinding(),
            new EndpointAddress(address, new SpnEndpointIdentity(UpnIdentity)))
        {
        }
        public AssetClient(Binding binding, EndpointAddress address)
            : base(binding, address)
        {
        }
    }

    /// <summary>
    /// Talks to the infrastructure service, which has the same construction and disposal pattern as
    /// AssetClient.
    /// </summary>
    public class InfrastructureClient : AvidWS.Infrastructure.InfrastructurePortTypeClient, IDisposable
    {
        private const string UpnIdentity = "Vantage\\IAvidInterplayInfrastructure";

        /// <summary>
        /// Close is attempted only on a healthy channel. A faulted channel is aborted, and
        /// communication or timeout errors from Close fall back to Abort.
        /// </summary>
        public new void Dispose()
        {
            try
            {
                if (State != CommunicationState.Faulted) Close(); else Abort();
            }
            catch (CommunicationException) { Abort(); }
            catch (TimeoutException) { Abort(); }
        }

        public static Uri FormatAddress(string address, int port)
        {
            string addressString =
                "http://" + address + ":" + port + "/services/Infrastructure";
            return new Uri(addressString);
        }

        public InfrastructureClient()
        {
        }

        public InfrastructureClient(string address)
            : base(InterplayHttpBinding.NewInterplayHttpBinding(),
            new EndpointAddress(
            new Uri(address), new UpnEndpointIdentity(UpnIdentity)))
        {
        }
        /// <summary>
        /// This is the constructor used by GetVersionInformation and GetWorkgroups. Unlike
        /// AssetClient's Uri constructor, it uses a UPN identity.
        /// </summary>
        public InfrastructureClient(Uri address)
            : base(InterplayHttpBinding.NewInterplayHttpBinding(),
            new EndpointAddress(address, new UpnEndpointIdentity(UpnIdentity)))
        {
        }
        /// <summary>
        /// Takes both the binding and the endpoint from the caller, so InterplayHttpBinding is not
        /// applied.
        /// </summary>
        public InfrastructureClient(Binding binding, EndpointAddress address)
            : base(binding, address)
        {
        }
    }
}
