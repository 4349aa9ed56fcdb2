/*
 * Tracks active nodes keyed by string, along with their SignalR connections, connection ids and
 * loaded media; every changing member names the node by redirectUri.
 */
namespace Obratia.Stanza.ManagerModel;

public interface ILoadBalanceNodes
{
    Dictionary<string, ActiveNode> GetActiveNodes();

    Task RemoveNode(string redirectUri);

    /// <summary>
    /// Takes two client HubConnection objects for each node, one for the manager and one for
    /// export.
    /// </summary>
    Task AddOrOverrideNode(string redirectUri, Microsoft.AspNetCore.SignalR.Client.HubConnection managerHubConnection, Microsoft.AspNetCore.SignalR.Client.HubConnection exportHubConnection, bool isLocalWorker);

    void UpdateNodeConnectionId(string redirectUri, string connectionId);

    void AddNodeLoadedMedia(string redirectUri, LoadedMedia loadedMedia, bool isLocalWorker);

    void RemoveNodeLoadedMedia(string redirectUri, string path, string host, bool isLocalWorker);

    LoadBalanceStats GetWorkersStats();

    Dictionary<string, string> GetNodesConnectionIds();

    /// <summary>
    /// Both events use plain EventHandler, with no node-specific argument type.
    /// </summary>
    event EventHandler OnNodeAdded;

    event EventHandler OnNodeRemoved;
}
