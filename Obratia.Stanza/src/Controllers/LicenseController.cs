using Obratia.Stanza.Licensing;
using Obratia.Stanza.SignalR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.IO;
using Obratia.Stanza.Authentication;

namespace Obratia.Stanza.Controllers;

[ApiExplorerSettings(IgnoreApi = true)]
[Route("license")]
public class LicenseController : Controller
{
    private readonly ILicenseProvider _licenseProvider;
    private readonly IUserAuthenticator _userAuthenticator;

    public LicenseController(ILicenseProvider licenseProvider, IUserAuthenticator userAuthenticator)
    {
        _licenseProvider = licenseProvider;
        _userAuthenticator = userAuthenticator;
    }

    [HttpGet("entitlement")]
    public ActionResult GetEntitlement()
    {
        ActionResult result = new JsonResult(_licenseProvider.LicenseInfo);
        return result;
    }

    [HttpPost("activate")]
    public ActionResult Activate(string key)
    {
        // At this point the user should already be logged in (with cookie), but the activation should be done
        // from localhost
        if (!_userAuthenticator.IsRequestFromLocalHost(HttpContext.Connection))
        {
            var result = new JsonResult(LicenseHub.NotLocalhostActivateResult);
            result.StatusCode = 403;
            return result;
        }

        var activationResult = _licenseProvider.Activate(key);
        return new JsonResult(new ActivationResultInfo(activationResult, LicenseProvider.ActivationResultToDescription(activationResult)));
    }

    [HttpGet("id")]
    [AllowAnonymous]
    public string GetInstallationID([FromQuery] string key)
    {
        // This is called prior to any user authentication
        var id = _licenseProvider.GetInstallationID(key);
        return id;
    }

    [HttpGet("activate-offline")]
    [AllowAnonymous]
    public ActionResult ActivateOffline([FromQuery]  string key, [FromQuery] string license)
    {
        // This is called prior to any user authentication, we need to restrict this to local access only
        if (!_userAuthenticator.IsRequestFromLocalHost(HttpContext.Connection))
        {
            return Forbid();
        }

        using (StreamReader r = System.IO.File.OpenText(license))
        {
            string licenseData = r.ReadToEnd();
            r.Close();
            
            var activationResult = _licenseProvider.ActivateWithOfflineLicense(key, licenseData);
            return new JsonResult(new ActivationResultInfo(activationResult, LicenseProvider.ActivationResultToDescription(activationResult)));
        }
    }

    [HttpPost("deactivate")]
    public ActionResult Deactivate()
    {
        // At this point the user should already be logged in (with cookie), but the deactivation should be done
        // from localhost
        if (!_userAuthenticator.IsRequestFromLocalHost(HttpContext.Connection))
        {
            var result = new JsonResult(LicenseHub.NotLocalhostDeactivateResult);
            result.StatusCode = 403;
            return result;
        }

        var activationResult = _licenseProvider.Deactivate();
        return new JsonResult(new ActivationResultInfo(activationResult, LicenseProvider.ActivationResultToDescription(activationResult)));
    }
}
