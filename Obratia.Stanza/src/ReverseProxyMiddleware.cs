/*
 * The "path" query value picks a worker through the load-balancing provider. The first segment of
 * the incoming path is dropped and the rest is appended to the worker's path. Method, body and
 * end-to-end headers are forwarded, and the worker's status, headers and body are copied into the
 * response as they arrive.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.Logging;
using Obratia.Stanza.ManagerModel;

namespace Obratia.Stanza;

/// <summary>
/// Serves playback through this node instead of redirecting the player: a request under /play
/// (main node) or /link{token} (worker node) is sent on to the worker that holds the media named
/// by its "path" query value, and the worker's answer is copied back.
/// </summary>
public class ReverseProxyMiddleware
{
    /// <summary>
    /// These headers concern a single connection and are copied in neither direction. Dropping Host
    /// lets the outgoing request carry the worker's host.
    /// </summary>
    private static readonly HashSet<string> HopByHopHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Connection", "Keep-Alive", "Proxy-Connection", "TE", "Trailer", "Transfer-Encoding", "Upgrade", "Host"
    };

    private readonly IManagerModelProviderWithLoadBalancing _managerModelProvider;
    private readonly ILogger<ReverseProxyMiddleware> _logger;

    public ReverseProxyMiddleware(RequestDelegate next, IManagerModelProviderWithLoadBalancing managerModelProvider,
        ILogger<ReverseProxyMiddleware> logger)
    {
        _managerModelProvider = managerModelProvider;
        _logger = logger;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        var request = context.Request;
        var path = request.Query["path"].ToString();
        if (string.IsNullOrEmpty(path))
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        // The signed-in name, or else the client address, goes to the provider with the path; with
        // neither available it is null.
        var user = context.User.Identity?.Name ?? context.Connection.RemoteIpAddress?.ToString();
        var worker = await _managerModelProvider.GetUriForFileAsync(path, user);
        if (worker == null)
        {
            _logger.LogDebug("No worker to proxy {path} to", path);
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        // "/play/segment3.ts" or "/link1A2B3C/segment3.ts" -> "segment3.ts" below the worker's link path
        var incomingPath = request.Path.Value ?? "/";
        var slash = incomingPath.IndexOf('/', 1);
        var rest = slash < 0 ? "" : incomingPath[(slash + 1)..];
        var target = new UriBuilder(worker) { Path = worker.AbsolutePath.TrimEnd('/') + "/" + rest, Query = request.QueryString.Value }.Uri;

        using var forward = new HttpRequestMessage(new HttpMethod(request.Method), target);
        // A body is attached only when the request announces one, by length or chunked encoding;
        // the Transfer-Encoding header itself is not forwarded.
        if (request.ContentLength > 0 || request.Headers.ContainsKey("Transfer-Encoding"))
        {
            forward.Content = new StreamContent(request.Body);
        }
        foreach (var header in request.Headers.Where(h => !HopByHopHeaders.Contains(h.Key)))
        {
            // Content headers such as Content-Type are rejected by the request collection and go
            // to the content instead; without a body they are dropped.
            if (!forward.Headers.TryAddWithoutValidation(header.Key, header.Value.ToArray()))
            {
                forward.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value.ToArray());
            }
        }

        _logger.LogTrace("Proxy {source} to {target}", request.GetDisplayUrl(), target);
        // ResponseHeadersRead returns once headers arrive, so the body streams instead of being
        // buffered. A client disconnect cancels the forward.
        using var response = await HttpAnyCertificate.Client.SendAsync(forward, HttpCompletionOption.ResponseHeadersRead, context.RequestAborted);

        context.Response.StatusCode = (int)response.StatusCode;
        foreach (var header in response.Headers.Concat(response.Content.Headers).Where(h => !HopByHopHeaders.Contains(h.Key)))
        {
            context.Response.Headers[header.Key] = header.Value.ToArray();
        }

        await response.Content.CopyToAsync(context.Response.Body, context.RequestAborted);
    }
}
