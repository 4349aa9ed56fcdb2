using System.Reflection;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using Obratia.Stanza.ManagerModel;
using Obratia.Stanza.Settings;

namespace Obratia.Stanza.SignalR
{
    /// <summary>
    /// The channel between the main node and its workers; each side connects as a client to the
    /// other's hub. A node that starts workers (the main node, or a remote worker node with its own
    /// child processes) greets a connecting worker with its version (RegisterWorkerConnection);
    /// the worker answers through its own hub with the id of that connection
    /// (LoadBalancingConnector.UpdateIdTask), which the main node then uses to send it operations.
    /// </summary>
    public class ExportHub : Hub<IExportClient>
    {
        private static readonly string Version = Assembly.GetEntryAssembly()?
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;

        private readonly LoadBalanceSettings _loadBalanceSettings;
        private readonly ILogger<ExportHub> _logger;
        private readonly IProcessIsolationManager _processIsolationManager;

        public ExportHub(LoadBalanceSettings loadBalanceSettings, ILogger<ExportHub> logger, IProcessIsolationManager processIsolationManager)
        {
            _loadBalanceSettings = loadBalanceSettings;
            _logger = logger;
            _processIsolationManager = processIsolationManager;
        }

        public override async Task OnConnectedAsync()
        {
            if (_loadBalanceSettings.Role == LoadBalanceSettings.RoleType.Main || !_processIsolationManager.IsChildProcess())
            {
                await Clients.Caller.RegisterWorkerConnection(Version);
            }

            await base.OnConnectedAsync();
        }

        /// <summary>
        /// Called by the main node on this worker's hub once it has added the worker to its active nodes.
        /// </summary>
        public Task ConnectWithWorker()
        {
            _logger.LogDebug("Main node connected to this worker's export hub: {connectionId}", Context.ConnectionId);
            return Task.CompletedTask;
        }
    }
}
