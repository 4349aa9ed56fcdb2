/*
 * Serves as the process-isolation manager inside a worker process. It reports itself as a child,
 * returns no local nodes and empty stats, and identifies itself by the configured "workerUri". The
 * constructor starts a background watchdog that waits for the first active node's manager hub
 * connection to become Connected, then keeps the process alive only while that connection stays
 * up. The process exits with code 0 when the connection closes or the hub sends "Disconnect" for
 * this URI. It exits with code 1 on an unexpected disconnection, a watchdog exception, or 30
 * seconds without a connected hub.
 */
using Microsoft.AspNetCore.SignalR.Client;

namespace Obratia.Stanza.ManagerModel;

public class WorkerProcessManager : IProcessIsolationManager
{
    private readonly ILogger<WorkerProcessManager> _logger;
    private readonly ILoadBalanceNodes _loadBalanceNodes;
    /// <summary>
    /// Longest stretch allowed without a connected hub before the worker exits.
    /// </summary>
    private readonly TimeSpan MaxConnectionTimeout = TimeSpan.FromSeconds(30);
    private TimeSpan CheckInterval = TimeSpan.FromSeconds(5);
    private readonly Task _watchdog;
    private readonly string _uri;

    public WorkerProcessManager(ILogger<WorkerProcessManager> logger, ILoadBalanceNodes loadBalanceNodes, IConfiguration configuration)
    {
        _logger = logger;
        _loadBalanceNodes = loadBalanceNodes;
        _uri = configuration.GetValue<string>("workerUri")!;
        // The watchdog is started here and never awaited, so it runs for the object's whole
        // lifetime.
        _watchdog = WatchdogTask();
    }

    public Uri? GetSelfUri()
    {
        return new Uri(_uri);
    }

    public KeyValuePair<string, ActiveNode> GetNextActiveNode()
    {
        // Yields a default pair with a null key when no active node has this worker's URI.
        return _loadBalanceNodes.GetActiveNodes().FirstOrDefault(node => node.Key == _uri);
    }

    public bool IsChildProcess()
    {
        return true;
    }

    /// <summary>
    /// A worker process starts no local workers of its own, so there is nothing to wait for.
    /// </summary>
    public Task WaitForReady(int timeout = 30000)
    {
        return Task.CompletedTask;
    }

    private async Task WatchdogTask()
    {
        try
        {
            await Watchdog();
        }
        catch (Exception ex)
        {
            _logger.LogCritical(ex, "Terminating worker process {pid}", Environment.ProcessId);
            // Any exception escaping the watchdog ends the process rather than leaving the worker
            // unsupervised.
            Environment.Exit(1);
        }
    }

    private async Task Watchdog()
    {
        var sw = new System.Diagnostics.Stopwatch();
        sw.Start();

        HubConnection? connection = null;
        while (sw.Elapsed < MaxConnectionTimeout)
        {
            if (connection == null)
            {
                // Only the first active node is checked, polled once a second until its hub
                // reports Connected.
                var activeNode = _loadBalanceNodes.GetActiveNodes()?.FirstOrDefault();
                if (activeNode?.Value?.ManagerHubConnection?.State == HubConnectionState.Connected)
                {
                    connection = activeNode.GetValueOrDefault().Value?.ManagerHubConnection!;
                    connection!.Closed += _ =>
                    {
                        _logger.LogDebug("Worker {pid} normal exit after connection closed", Environment.ProcessId);
                        Environment.Exit(0);
                        // Environment.Exit does not return, so this value is never used.
                        return null!;
                    };
                    // Disconnect messages naming another worker are ignored.
                    connection.On<string>("Disconnect", host =>
                    {
                        if (host == _uri)
                        {
                            _logger.LogDebug("Worker {pid} normal exit after hub disconnect", Environment.ProcessId);
                            Environment.Exit(0);
                        }
                    });
                }
                else
                {
                    await Task.Delay(1000);
                }
            }
            else if (connection.State == HubConnectionState.Connected)
            {
                await Task.Delay(CheckInterval);
                // Restarting keeps the timeout measuring only time spent not connected.
                sw.Restart();
            }
            else
            {
                // Transitional states such as Reconnecting are tolerated until the 30-second
                // timeout, while Disconnected is treated as final.
                if (connection.State == HubConnectionState.Disconnected)
                {
                    _logger.LogWarning("Worker {pid} unexpected disconnection", Environment.ProcessId);
                    Environment.Exit(1);
                }
                _logger.LogDebug("Worker {pid} connection state {state}", Environment.ProcessId, connection.State);
                await Task.Delay(1000);
            }
        }

        _logger.LogWarning("Stopping worker {pid} due to connection timeout", Environment.ProcessId);

        Environment.Exit(1);
    }

    public IEnumerable<KeyValuePair<string, ActiveNode>> GetConnectedLocalNodes()
    {
        return Enumerable.Empty<KeyValuePair<string, ActiveNode>>();
    }

    public IEnumerable<KeyValuePair<string, ActiveNode>> GetActiveLocalNodes()
    {
        return Enumerable.Empty<KeyValuePair<string, ActiveNode>>();
    }

    public Stats GetStats()
    {
        return new Stats();
    }

    public bool IsActiveNode(string uri)
    {
        return uri == _uri;
    }
}
