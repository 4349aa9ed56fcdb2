using System.Reflection;
using Microsoft.AspNetCore.SignalR;
using Obratia.Stanza.ManagerModel;
using Obratia.Stanza.Settings;

namespace Obratia.Stanza.SignalR
{
    /// <summary>
    /// The channel between the main node and its workers; each side connects as a client to the
    /// other's hub and, once connected (LoadBalanceNodes.AddOrOverrideNode), calls ConnectWithWorker
    /// there. The main node answers a worker with its version (RegisterWorkerConnection), upon which
    /// the worker announces its connection id through its own hub (LoadBalancingConnector.UpdateIdTask).
    /// A worker answers the main node with that id directly. The main node sends the worker its
    /// operations on that connection.
    /// </summary>
    public class ExportHub : Hub<IExportClient>
    {
        private static readonly string Version = typeof(ExportHub).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;

        private readonly LoadBalanceSettings _loadBalanceSettings;
        private readonly ILoadBalanceNodes _loadBalanceNodes;

        public ExportHub(LoadBalanceSettings loadBalanceSettings, ILoadBalanceNodes loadBalanceNodes)
        {
            _loadBalanceSettings = loadBalanceSettings;
            _loadBalanceNodes = loadBalanceNodes;
        }

        public async Task ConnectWithWorker()
        {
            if (_loadBalanceSettings.Role == LoadBalanceSettings.RoleType.Main)
            {
                await Clients.Caller.RegisterWorkerConnection(Version);
                return;
            }

            // On a worker the only active node is the main node; its export connection is the one
            // the main node must send to.
            var connectionToMain = _loadBalanceNodes.GetActiveNodes().Values.FirstOrDefault()?.ExportHubConnection.ConnectionId;
            if (connectionToMain != null)
            {
                await Clients.Caller.UpdateNodeExportConnectionId(connectionToMain, Version);
            }
        }
    }
}
