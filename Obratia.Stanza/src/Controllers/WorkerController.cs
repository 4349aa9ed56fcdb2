/*
 * Endpoints for worker processes. The stats endpoint returns the process isolation manager's
 * statistics as JSON. The token endpoint issues a signed JWT to a worker named by URI, but only
 * when the caller is a loopback client naming a loopback URI, or the URI matches a configured
 * worker node's redirect URI. When authentication type is None, the token endpoint returns an
 * empty string instead. Issued tokens are HS256-signed with the configured key, carry the worker
 * name as the name claim, and use the issuer as audience too.
 */
using System.ComponentModel.DataAnnotations;
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Security.Claims;
using System.Text;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using Obratia.Stanza.ManagerModel;
using Obratia.Stanza.Settings;

namespace Obratia.Stanza.Controllers;

[Route("worker")]
public class WorkerController : Controller
{
    private readonly JwtSettings _jwtSettings;
    private readonly AuthenticationSettings _authenticationSettings;
    private readonly LoadBalanceSettings _loadBalanceSettings;
    private readonly ILogger<WorkerController> _logger;
    private readonly IProcessIsolationManager _workerProcessManager;

    public WorkerController(IOptions<JwtSettings> jwtOptions,
        AuthenticationSettings authenticationSettings,
        LoadBalanceSettings loadBalanceSettings,
        ILogger<WorkerController> logger,
        IProcessIsolationManager workerProcessManager)
    {
        // The JWT settings are read once from IOptions, when the controller is constructed.
        _jwtSettings = jwtOptions.Value;
        _authenticationSettings = authenticationSettings;
        _loadBalanceSettings = loadBalanceSettings;
        _logger = logger;
        _workerProcessManager = workerProcessManager;
    }

    [HttpGet("stats")]
    [ApiExplorerSettings(IgnoreApi = true)]
    public JsonResult GetStats()
    {
        var response = _workerProcessManager.GetStats();
        return new JsonResult(response);
    }

    [HttpGet("token")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [AllowAnonymous]
    public ActionResult<string> GetToken([FromQuery] string name)
    {
        if (_authenticationSettings.Type == Authentication.AuthenticationType.None)
        {
            return Ok("");
        }
        var authorized = false;
        var remoteAddress = HttpContext.Connection.RemoteIpAddress;
        if (remoteAddress != null && remoteAddress.IsIPv4MappedToIPv6)
        {
            remoteAddress = remoteAddress.MapToIPv4();
        }
        // name must be an absolute URI; the Uri constructor throws for a relative or malformed
        // value.
        var workerUri = new Uri(name);
        // Both sides must be local: the caller's address must be loopback, and the named worker
        // URI must also be loopback.
        if (remoteAddress != null && IPAddress.IsLoopback(remoteAddress) && workerUri.IsLoopback)
        {
            _logger.LogDebug("Authorize localhost worker {node}", name);
            authorized = true;
        }
        else
        {
            var nodes = _loadBalanceSettings.WorkersNodes;
            if (nodes.Any(node => node.RedirectUri?.TrimEnd('/') == workerUri.ToString().TrimEnd('/')))
            {
                _logger.LogDebug("Authorize known remote node {node}", name);
                authorized = true;
            }
        }

        if (!authorized)
        {
            _logger.LogError("Reject authorization for {node}", name);
            return Unauthorized();
        }

        var token = GenerateJsonWebToken(name);
        return Ok(token);
    }

    private string GenerateJsonWebToken(string workerName)
    {
        var securityKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_jwtSettings.Key));
        // "HS256" is the HMAC-SHA256 algorithm name, so the key from settings is used as the
        // shared secret.
        var credentials = new SigningCredentials(securityKey, "HS256");
        var claims = new List<Claim>()
        {
            new Claim(ClaimTypes.Name, workerName),
        };

        // The issuer is passed twice, as both issuer and audience. The token expires 365 days
        // after DateTime.Now, in local time.
        var token = new JwtSecurityToken(_jwtSettings.Issuer,
            _jwtSettings.Issuer,
            claims,
            expires: DateTime.Now.Add(TimeSpan.FromDays(365)),
            signingCredentials: credentials);

        var jwtToken = new JwtSecurityTokenHandler().WriteToken(token);
        return jwtToken;
    }
}
