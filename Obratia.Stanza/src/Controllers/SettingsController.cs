/*
 * Reports this node's load-balancing role, read from the injected settings manager and wrapped in
 * a SuccessWithPayload result. The endpoint accepts anonymous callers, so a worker can ask before
 * it has signed in.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Obratia.Stanza.Settings.Managers;


namespace Obratia.Stanza.Controllers;

[Route("api/settings")]
public class SettingsController : Controller
{
    private readonly ILoadBalanceSettingsManager _loadBalanceSettingsManager;

    public SettingsController(ILoadBalanceSettingsManager loadBalanceSettingsManager)
    {
        _loadBalanceSettingsManager = loadBalanceSettingsManager;
    }
    
    [HttpGet("role")]
    [AllowAnonymous] // This is needed so the GLIM worker (HQ or Remote) will be able to access it
    [ProducesResponseType(typeof(SuccessWithPayload<Stanza.Settings.LoadBalanceSettings.RoleType>), StatusCodes.Status200OK)]
    public Result GetLoadBalanceRole()
    {
        return new SuccessWithPayload<Stanza.Settings.LoadBalanceSettings.RoleType>(_loadBalanceSettingsManager.GetLoadBalanceRole());
    }
}
