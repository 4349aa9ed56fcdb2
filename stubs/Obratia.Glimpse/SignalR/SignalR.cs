// Stand-in for Obratia.Glimpse.SignalR: FileBrowserHub (alias connection test) and NotificationsErrors.
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using Obratia.Glimpse.Core;
using Obratia.Glimpse.Locations.Aliases;

namespace Obratia.Glimpse.SignalR;

/// <summary>The file browser hub (mapped at /hubs/file-browser) and its alias connection test.</summary>
public class FileBrowserHub : Hub
{
    private static readonly HttpClient Http = new();

    /// <summary>
    /// Checks that the alias's location answers within the timeout: folders must exist, a WebDAV
    /// root must answer with a success status. Cloud kinds can't be checked by the stand-in.
    /// </summary>
    public static async Task<CommandResult> TestAliasConnection(Alias alias, int timeoutSeconds)
    {
        var timeout = TimeSpan.FromSeconds(timeoutSeconds);
        try
        {
            bool reachable;
            switch (alias)
            {
                case PhysicalAlias or NetworkAlias:
                    reachable = await Task.Run(() => Directory.Exists(alias.Path)).WaitAsync(timeout);
                    break;
                case WebDAVAlias:
                    using (var cts = new CancellationTokenSource(timeout))
                    using (var response = await Http.SendAsync(new HttpRequestMessage(HttpMethod.Options, alias.Path), cts.Token))
                    {
                        reachable = response.IsSuccessStatusCode;
                    }
                    break;
                default:
                    return new CommandResult(ResultKind.NotSupported, $"{alias.Type} locations can't be tested");
            }
            return reachable
                ? new CommandResult(ResultKind.Success)
                : new CommandResult(ResultKind.Failure, $"'{alias.Path}' is not reachable");
        }
        catch (Exception e) when (e is TimeoutException or OperationCanceledException)
        {
            return new CommandResult(ResultKind.Timeout, e.Message);
        }
        catch (Exception e) when (e is HttpRequestException or InvalidOperationException or UriFormatException)
        {
            return new CommandResult(ResultKind.Failure, e.Message);
        }
    }
}

public static class NotificationsErrors
{
    /// <summary>Logs a SignalR send that failed, with the method and the payload it carried.</summary>
    public static void LogSendException(this ILogger logger, Exception ex, string method, object payload)
    {
        logger.LogWarning(ex, "Sending {Method} failed; payload: {@Payload}", method, payload);
    }
}
