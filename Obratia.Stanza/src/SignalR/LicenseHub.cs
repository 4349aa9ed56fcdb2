/*
 * Serves license state and license activation over SignalR. On connect it pushes whether a valid
 * license exists and triggers a reminder keyed by the caller's remote address; IgnoreReminders
 * adds or removes an entry under that same key. Activation, offline activation and deactivation
 * run only for requests the authenticator accepts as local host. Every outcome, refusals included,
 * comes back as an ActivationResultInfo holding a result code and a readable description.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Obratia.Licensing;
using Obratia.Stanza.Authentication;
using Obratia.Stanza.Licensing;

namespace Obratia.Stanza.SignalR;

public class LicenseHub : Hub<ILicenseClient>
{
    private readonly ILicenseProvider _licenseProvider;
    private readonly IUserAuthenticator _userAuthenticator;
    /// <summary>
    /// Remote IP address of the current HTTP request, read once in the constructor. It is null when
    /// there is no HTTP context or no address.
    /// </summary>
    private readonly string _accessorIdentifier;

    /// <summary>
    /// Refusals reuse the EntitlementJWSVerificationFailed code and differ only by message, so
    /// callers must read the description to tell them apart.
    /// </summary>
    public static ActivationResultInfo NotLocalhostActivateResult { get; } =
        new ActivationResultInfo(ActivationResult.EntitlementJWSVerificationFailed, "Only localhost can activate license.");

    public static ActivationResultInfo NotLocalhostDeactivateResult { get; } =
        new ActivationResultInfo(ActivationResult.EntitlementJWSVerificationFailed, "Only localhost can deactivate license.");

    public static ActivationResultInfo InvalidKeyResult { get; } =
        new ActivationResultInfo(ActivationResult.EntitlementJWSVerificationFailed, "License key is not properly formatted.");
    
    public LicenseHub(ILicenseProvider licenseProvider, IUserAuthenticator userAuthenticator, IHttpContextAccessor contextAccessor)
    {
        _licenseProvider = licenseProvider;
        _userAuthenticator = userAuthenticator;
        _accessorIdentifier = contextAccessor.HttpContext?.Connection.RemoteIpAddress?.ToString();
    }
    
    public override async Task OnConnectedAsync()
    {
        await Clients.Caller.LoadBalanceLicense(_licenseProvider.HasValidLicense);
        _licenseProvider.LicenseReminder(_accessorIdentifier);
    }

    public LicenseInfo GetEntitlement()
    {
        return _licenseProvider.LicenseInfo;
    }

    public ActivationResultInfo Activate(string key)
    {
        // The local-host check runs before key validation, so a non-local caller gets the same
        // refusal whatever the key looks like.
        if (!_userAuthenticator.IsRequestFromLocalHost(Context.GetHttpContext()?.Connection))
        {
            return NotLocalhostActivateResult;
        }

        // Format problems are reported with a specific message and return here, before the
        // provider's Activate is called.
        var validation = _licenseProvider.ValidateKey(key);
        if (validation != ValidateEntityResult.Valid)
        {
            return new ActivationResultInfo(ActivationResult.EntitlementJWSVerificationFailed, ValidationErrorToDescription(validation));
        }
        var result = _licenseProvider.Activate(key);
        return new ActivationResultInfo(result, LicenseProvider.ActivationResultToDescription(result));
    }

    public ActivationResultInfo Deactivate()
    {
        if (!_userAuthenticator.IsRequestFromLocalHost(Context.GetHttpContext()?.Connection))
        {
            return NotLocalhostDeactivateResult;
        }
        var result = _licenseProvider.Deactivate();
        return new ActivationResultInfo(result, LicenseProvider.ActivationResultToDescription(result));
    }

    public string GetInstallationID(string key)
    {
        return _licenseProvider.GetInstallationID(key);
    }

    public ActivationResultInfo ActivateOffline(string key, string license)
    {
        if (!_userAuthenticator.IsRequestFromLocalHost(Context.GetHttpContext()?.Connection))
        {
            return NotLocalhostActivateResult;
        }
        var result = _licenseProvider.ActivateWithOfflineLicense(key, license);
        return new ActivationResultInfo(result, LicenseProvider.ActivationResultToDescription(result));
    }

    private static string ValidationErrorToDescription(ValidateEntityResult validation)
    {
        // Too-long, too-short and unsupported-character results each have their own message. Any
        // other value gets the generic formatting message.
        return validation switch
        {
            ValidateEntityResult.TooLongString => "License key is too long.",
            ValidateEntityResult.TooShortString => "License key is too short.",
            ValidateEntityResult.NotSupportedSymbolInString => "License key contains an unexpected character.",
            _ => "License key is improperly formatted.",
        };
    }

    public void UpdateDemoOverlay(string width, string height)
    {
        _licenseProvider.UpdateDemoOverlay(width, height);
    }

    public void IgnoreReminders(bool ignoreReminders)
    {
        // True records or updates the last-reminder entry for this caller's address; false tries
        // to remove it.
        if (ignoreReminders)
        {
            _licenseProvider.AddOrUpdateAccessorLastReminder(_accessorIdentifier);
        }
        else
        {
            _licenseProvider.TryToRemoveAccessorLastReminder(_accessorIdentifier);
        }
    }
}
