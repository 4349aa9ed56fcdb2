/*
 * Exposes the PlayController endpoints under a Link{token} route, open to anonymous callers and
 * governed by the worker CORS policy instead of the host's.
 */
using Obratia.Stanza.ManagerModel;
using Obratia.Glimpse;
using Obratia.Glimpse.Controllers;
using Obratia.Glimpse.Core;
using Obratia.Glimpse.Core.DataAccess;
using Obratia.Glimpse.Core.Settings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ManagerModel = Obratia.Glimpse.Core.Models.ManagerModel;

namespace Obratia.Stanza.Controllers;

[Route("Link{token}")]
[EnableCors("WorkerCorsPolicy")] // Overrides host-specific CORS policy (rather than setting at app level)
[AllowAnonymous]
[ApiExplorerSettings(IgnoreApi = true)]
public class LinkController : PlayController
{
    /// <summary>
    /// All dependencies go straight to PlayController; the token route value this route supplies
    /// makes its GetMaster serve the playlist itself instead of redirecting to a worker.
    /// </summary>
    public LinkController(IManagerModelProviderWithLoadBalancing managerModelProvider, IPhysicalPathResolver physicalPathResolver, IOptionsSnapshot<ContainerSettings> containerSettings, ILogger<Obratia.Glimpse.Core.Models.ManagerModel> logger, IHttpContextAccessor contextAccessor, IDataAccessFacade dataAccessFacade) : base(managerModelProvider, physicalPathResolver, containerSettings, logger, dataAccessFacade, contextAccessor)
    {
    }
}
