/*
 * Saves a set of locators to an Avid Interplay asset through the Interplay SOAP web services.
 * AvidLocators copies the server address, port and credentials when it is constructed, and every
 * SaveLocators call opens a new AssetClient with them. SaveLocators builds the asset URI from
 * workgroup and mob id, converts each Locator into a UMIDLocatorType and sends them all in one
 * SaveUMIDLocators request. A null response or a reported error is raised as an
 * ApplicationException. The nested client classes wrap generated WCF clients, adding endpoint
 * formatting and a Dispose that closes or aborts the channel.
 */
using System.Collections.Generic;
using System;

using Obratia.Soa.Media;
using Obratia.Soa.Resource.Bridge.Interplay;
using System.ServiceModel;
using AvidWS.Assets;

namespace Obratia.Stanza.Avid;

/// <summary>
/// Supports locator persistence via the Avid Interplay APIs.
/// </summary>
public class AvidLocators
{
    /// <summary>
    /// Read-only settings copied from AvidCredentials in the constructor; later changes to that
    /// object do not reach this instance.
    /// </summary>
    private readonly string _interplayAddress;
    private readonly int _interplayPort;
    private readonly string _userName;
    private readonly string _password;

    public AvidLocators(AvidCredentials avidCredentials)
    {
        _interplayAddress = avidCredentials.InterplayAddress;
        _interplayPort = avidCredentials.InterplayPort;
        _userName = avidCredentials.UserName;
        _password = avidCredentials.Password;
    }

    public static string GetInterplayAssetUri(string avidWorkgroup, string mobId)
    {
        return String.Format("interplay://{0}?mobid={1}", avidWorkgroup, mobId);
    }

    public void SaveLocators(string avidWorkgroup, string mobId, ICollection<Locator> locators)
    {
        // Disposal at the end of the using block closes the channel, or aborts it if it is faulted
        // or closing fails (see AssetClient.Dispose).
        using (var assetsClient = new AssetClient(AssetClient.FormatAddress(_interplayAddress, _interplayPort)))
        {
            var credentials = new UserCredentialsType
            {
                Username = _userName,
                Password = _password
            };
            var request = new SaveUMIDLocatorsType()
            {
                InterplayURI = GetInterplayAssetUri(avidWorkgroup, mobId)
            };
            // Locators map one-to-one in enumeration order, so an empty collection sends an empty
            // array.
            var converted = new List<UMIDLocatorType>();
            foreach (var locator in locators)
            {
                // The timecode is sent as text in TimeCode.ShortTimeCodeFormat, and the colour as
                // its LocatorColor member name; Enum.GetName yields null for an undefined value.
                var next = new UMIDLocatorType
                {
                    Comment = locator.Comment,
                    Timecode = locator.Time.ToString(TimeCode.ShortTimeCodeFormat),
                    Color = Enum.GetName(typeof(LocatorColor), locator.Color),
                    Username = locator.Username,
                    Track = locator.Track,
                };
                converted.Add(next);
            }
            request.Locators = converted.ToArray();
            var response = assetsClient.SaveUMIDLocators(credentials, request);
            // A null response counts as failure rather than success.
            if (response == null)
            {
                throw new ApplicationException("SaveLocators returned null response.");
            }
            // Only the first error's Message and Details reach the exception text; any further
            // errors are dropped.
            if (response.Errors != null && response.Errors.Length > 0)
            {
                throw new ApplicationException(response.Errors[0].Message + ": " + response.Errors[0].Details);
            }
        }
    }

    /// <summary>
    /// Pairs an Interplay frame-rate code (Value) with a readable description (Name); codes ending
    /// in "_df" are the drop-frame variants.
    /// </summary>
    public class InterplayFrameRate
    {
        public static readonly InterplayFrameRate nd_24p = new InterplayFrameRate("24p", "23.976 (non-drop-frame)");
        public static readonly InterplayFrameRate nd_25i = new InterplayFrameRate("25i", "25i PAL, 1080i/50 (non-drop-frame)");
        public static readonly InterplayFrameRate nd_25p = new InterplayFrameRate("25p", "25p PAL, 720p/25, 1080p/25 (non-drop-frame)");
        public static readonly InterplayFrameRate nd_30i = new InterplayFrameRate("30i", "30i NTSC, 1080i/59.94 (non-drop-frame)");
        public static readonly InterplayFrameRate nd_30p = new InterplayFrameRate("30p", "720p/29.97 (non-drop-frame)");
        public static readonly InterplayFrameRate nd_50p = new InterplayFrameRate("50p", "720p/50 (non-drop-frame)");
        public static readonly InterplayFrameRate nd_60p = new InterplayFrameRate("60p", "720p/59.94 (non-drop-frame)");
        public static readonly InterplayFrameRate df_30i = new InterplayFrameRate("30i_df", "30i NTSC, 1080i/59.94 (drop-frame)");
        public static readonly InterplayFrameRate df_30p = new InterplayFrameRate("30p_df", "720p/29.97 (drop-frame)");
        public static readonly InterplayFrameRate df_60p = new InterplayFrameRate("60p_df", "720p/59.94 (drop-frame)");

        /// <summary>
        /// Yields the ten predefined rates in this fixed order, non-drop-frame first. Instances
        /// built with the public constructor elsewhere are not included.
        /// </summary>
        public static IEnumerable<InterplayFrameRate> Values
        {
            get
            {
                yield return nd_24p;
                yield return nd_25i;
                yield return nd_25p;
                yield return nd_30i;
                yield return nd_30p;
                yield return nd_50p;
                yield return nd_60p;
                yield return df_30i;
                yield return df_30p;
                yield return df_60p;
            }
        }

        public InterplayFrameRate(string value, string name)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }

        public string Value { get; private set; }
    }

    public class InfrastructureClient : AvidWS.Infrastructure.InfrastructurePortTypeClient, IDisposable
    {
        /// <summary>
        /// Identity string for the endpoint: the string-address constructor wraps it as a UPN
        /// identity, the Uri constructor as an SPN identity.
        /// </summary>
        private const string UpnIdentity = "Vantage\\IAvidInterplayInfrastructure";

        /// <summary>
        /// A faulted channel is aborted because Close on it would throw. If Close fails with a
        /// communication or timeout error, the channel is aborted instead, so those exceptions do
        /// not escape disposal.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (State != CommunicationState.Faulted) Close(); else Abort();
            }
            catch (CommunicationException) { Abort(); }
            catch (TimeoutException) { Abort(); }
        }

        public static Uri FormatAddress(string address, int port) =>
            new Uri($"http://{address}:{port}/services/Infrastructure");

        public InfrastructureClient()
        {
        }

        /// <summary>
        /// Both address constructors use the binding from
        /// InterplayHttpBinding.NewInterplayHttpBinding; they differ only in the identity type.
        /// </summary>
        public InfrastructureClient(string address)
            : base(InterplayHttpBinding.NewInterplayHttpBinding(),
                   new EndpointAddress(new Uri(address), new UpnEndpointIdentity(UpnIdentity)))
        {
        }

        public InfrastructureClient(Uri address)
            : base(InterplayHttpBinding.NewInterplayHttpBinding(),
                   new EndpointAddress(address, new SpnEndpointIdentity(UpnIdentity)))
        {
        }

        /// <summary>
        /// Uses the caller's binding and address as given, with no identity added.
        /// </summary>
        public InfrastructureClient(System.ServiceModel.Channels.Binding binding, EndpointAddress address)
            : base(binding, address)
        {
        }
    }
    /// <summary>
    /// Same pattern as InfrastructureClient, but targets the Assets service; SaveLocators creates
    /// it through the Uri constructor.
    /// </summary>
    public class AssetClient : AssetsPortTypeClient, IDisposable
    {
        private const string UpnIdentity = "Vantage\\IAvidInterplayAssets";

        /// <summary>
        /// Same close-or-abort rule as InfrastructureClient.Dispose.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (State != CommunicationState.Faulted) Close(); else Abort();
            }
            catch (CommunicationException) { Abort(); }
            catch (TimeoutException) { Abort(); }
        }

        public static Uri FormatAddress(string address, int port) =>
            new Uri($"http://{address}:{port}/services/Assets");

        public AssetClient()
        {
        }

        public AssetClient(string address)
            : base(InterplayHttpBinding.NewInterplayHttpBinding(), new EndpointAddress(new Uri(address), new UpnEndpointIdentity(UpnIdentity)))
        {
        }

        /// <summary>
        /// SaveLocators uses this overload, so its calls carry an SPN endpoint identity.
        /// </summary>
        public AssetClient(Uri address)
            : base(InterplayHttpBinding.NewInterplayHttpBinding(), new EndpointAddress(address, new SpnEndpointIdentity(UpnIdentity)))
        {
        }

        public AssetClient(System.ServiceModel.Channels.Binding binding, EndpointAddress address)
            : base(binding, address)
        {
        }
    }
}
