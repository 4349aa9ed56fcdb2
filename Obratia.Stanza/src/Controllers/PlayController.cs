/*
 * Serves HLS playback, meaning master playlists and transport stream segments, on top of
 * BasePlayController, adding worker redirection and user tracking. A master playlist request on
 * the plain play route is redirected to the worker URI the manager model provider returns for the
 * file. Requests carrying a token route value, as LinkController's do, are handled locally by the
 * base class. The user name for a request comes from the signed-in identity, or from a userName
 * query value on segment requests.
 */
using System;
using Obratia.Glimpse;
using Obratia.Glimpse.Controllers;
using Obratia.Glimpse.Core;
using Obratia.Glimpse.Core.DataAccess;
using Obratia.Glimpse.Core.Hls;
using Obratia.Glimpse.Core.Settings;
using Obratia.Dib.CodeBookProperty;
using Obratia.Stanza.ManagerModel;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Threading;
using System.Threading.Tasks;
using ManagerModel = Obratia.Glimpse.Core.Models.ManagerModel;

namespace Obratia.Stanza.Controllers
{
    // Overrides host-specific route that uses header
    [Route("play")]
    public class PlayController : BasePlayController
    {
        private readonly IManagerModelProviderWithLoadBalancing _managerModelProvider;
        private readonly ILogger<Obratia.Glimpse.Core.Models.ManagerModel> _logger;

        public PlayController(IManagerModelProviderWithLoadBalancing managerModelProvider,
            IPhysicalPathResolver physicalPathResolver, IOptionsSnapshot<ContainerSettings> containerSettings,
            ILogger<Obratia.Glimpse.Core.Models.ManagerModel> logger, IDataAccessFacade dataAccessFacade, IHttpContextAccessor contextAccessor) : base(managerModelProvider, physicalPathResolver, containerSettings, logger, dataAccessFacade)
        {
            _managerModelProvider = managerModelProvider;
            // A request without an identity name is recorded as "None".
            UserName = contextAccessor.HttpContext.User.Identity?.Name ?? "None";
            _logger = logger;
        }

        [HttpGet("master.m3u8")]
        public override ActionResult GetMaster([FromQuery] string path, [FromQuery] int startFrame,
            [FromQuery] int frameCount, [FromQuery] string res,
            [FromQuery] VideoScope videoScope = (VideoScope)(-1),
            [FromQuery] string[] sidecarAudioPaths = null, [FromQuery] bool open = false)
        {
            // Requests through the play route carry no token value and take the redirect branch.
            if (!RouteData.Values.TryGetValue("token", out object token))
            {
                // Without a link token the request is redirected to the worker that holds the file
                var user = Request.HttpContext.User?.Identity?.Name ?? Request.HttpContext.Connection.RemoteIpAddress.ToString();
                // The override is synchronous, so the async worker lookup runs on the thread pool
                // and is waited for; the user passed is the identity name or, failing that, the
                // remote IP address.
                var result = Task.Run(
                    async () => { return await _managerModelProvider.GetUriForFileAsync(path, user); }).Result;
                // A null URI is logged at debug level and answered with 404.
                if (result == null)
                {
                    _logger.LogDebug("Unable to redirect to worker for path: {path}", path);
                    return NotFound();
                }

                var sourceUri = new Uri(Microsoft.AspNetCore.Http.Extensions.UriHelper.GetEncodedUrl(Request));
                var destinationUriBuilder = new UriBuilder(
                    result.Scheme,
                    result.Host,
                    result.Port,
                    sourceUri.AbsolutePath.Replace("/play/", result.AbsolutePath),
                    sourceUri.Query
                );

                return Redirect(destinationUriBuilder.ToString());
            }

            return base.GetMaster(path, startFrame, frameCount, res, videoScope, sidecarAudioPaths, open);
        }

        [HttpGet("segment{segmentId}.ts")]
        public override async Task GetVideoTransportStream(CancellationToken cancellationToken, int segmentId,
            [FromQuery] string path, [FromQuery] int startFrame, [FromQuery] int frameCount, [FromQuery] int width, [FromQuery] long bitrate,
            [FromQuery] DeinterlaceConverter.DeinterlaceModes? deinterlace,
            [FromQuery] bool loop, [FromQuery] bool drawAlphaChannel, [FromQuery] VideoScope videoScope = (VideoScope)(-1),
            [FromQuery] bool open = false)
        {
            // A userName query value overrides the name set in the constructor before the base
            // handler streams the segment.
            if (Request.Query.TryGetValue("userName", out var userName))
            { 
                UserName = userName.ToString();
            }
            await base.GetVideoTransportStream(cancellationToken, segmentId, path, startFrame, frameCount, width, bitrate, deinterlace, loop, drawAlphaChannel, videoScope, open);
        }
    }
}
