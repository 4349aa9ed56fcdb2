/*
 * Keeps the registry of worker nodes, keyed by redirect URI, and tells ManagerHub clients when
 * nodes, their connection ids or their loaded media change. Each access to the shared dictionary
 * happens under a lock on it, and readers get new dictionaries that still share the ActiveNode
 * objects. A node is added with no export hub connection id and counts as active only once
 * UpdateNodeConnectionId gives it a non-blank one. Changes to the set of active hosts are pushed
 * into a Subject, whose pipeline, built in the constructor, broadcasts worker stats for each
 * pushed list; Dispose ends that pipeline.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Obratia.Stanza.Settings;
using Obratia.Stanza.SignalR;


namespace Obratia.Stanza.ManagerModel
{
    /// <summary>
    /// State for one registered node: its two hub connections, the media reported as loaded on it,
    /// and the export hub connection id whose presence marks it active.
    /// </summary>
    public class ActiveNode
    {
        public List<LoadedMedia> LoadedMedia { get; set; }
        public readonly HubConnection ManagerHubConnection;
        public readonly HubConnection ExportHubConnection;
        public string ExportHubWorkerConnectionId;
        public int MaxConcurrentJobs { get; set; } = 1;
        public ActiveNode(HubConnection managerHubConnection, HubConnection exportHubConnection)
        {
            LoadedMedia = new List<LoadedMedia>();
            ManagerHubConnection = managerHubConnection;
            ExportHubConnection = exportHubConnection;
        }
    }

    public class Stats
    {
        public int RetiredWorkers { get; init; }
        public int FailedWorkers { get; init; }
        public int FinishedOperations { get; init; }
        public int RunningOperations { get; init; }
        public int WaitingOperations { get; init; }
        public int FailedOperations { get; init; }
        public int CancelledOperations { get; init; }

        public IEnumerable<WorkerStats> Workers { get; init; }

        public IEnumerable<KeyValuePair<string, ActiveNode>> RemoteNodes { get; init; }

        public IEnumerable<SignalR.Dto.OperationDto> Operations { get; init; }
    }

    public class WorkerStats
    {
        public string Uri { get; init; }
        public DateTime StartTime { get; init; }
        public ProcessState State { get; init; }
        public int Port { get; init; }
        public int ProcessId { get; init; }
        public IEnumerable<LoadedMedia> LoadedMedia { get; init; }
        public IEnumerable<SignalR.Dto.OperationDto> Operations { get; init; }
    }



    public class LoadBalanceNodes : ILoadBalanceNodes
    {
        /// <summary>
        /// Nodes by redirect URI; this object is also the lock each method takes before touching
        /// it.
        /// </summary>
        private readonly Dictionary<string, ActiveNode> _activeNodes = new Dictionary<string, ActiveNode>();
        /// <summary>
        /// Carries the list of hosts that have a connection id each time that set may have changed.
        /// </summary>
        private readonly Subject<IEnumerable<string>> _activeNodesHostsList = new Subject<IEnumerable<string>>();
 

        public event System.EventHandler OnNodeAdded;
        public event System.EventHandler OnNodeRemoved;
        private readonly IHubContext<ManagerHub, IManagerClient> _hubContext;
        private readonly LoadBalanceSettings _loadBalanceSettings;
        private readonly ILogger<LoadBalanceNodes> _logger;
        private readonly IDisposable _activeNodesChanges;

        public LoadBalanceNodes(IHubContext<ManagerHub, IManagerClient> hubContext, LoadBalanceSettings loadBalanceSettings, ILogger<LoadBalanceNodes> logger)
        {
            _hubContext = hubContext;
            _loadBalanceSettings = loadBalanceSettings;
            _logger = logger;

            // Scan ignores its previous state and copies each pushed sequence into a new list, so
            // hosts are captured at push time; each list then starts a stats broadcast.
            _activeNodesChanges = _activeNodesHostsList
                .Scan(new List<string>(), (_, newList) => new List<string>(newList))
                .DistinctUntilChanged()
                .Select(activeNodes =>
                {
                    // Started without awaiting, so the pipeline moves on before the send
                    // completes.
                    _ = UpdateWorkersStats(activeNodes.ToArray());
                    return activeNodes;
                })
                .Subscribe();
        }

        public Dictionary<string, ActiveNode> GetActiveNodes()
        {
            lock (_activeNodes)
            {
                // Callers can enumerate the copy without the lock, but the ActiveNode values are
                // the same objects.
                return new Dictionary<string, ActiveNode>(_activeNodes);
            }
        }

        public Dictionary<string, string> GetNodesConnectionIds()
        {
            return GetNodesWithConnectionId().ToDictionary(x => x.Key, y => y.Value.ExportHubWorkerConnectionId);
        }

        public async Task RemoveNode(string redirectUri)
        {
            bool nodeRemoved;
            lock (_activeNodes)
            {
                nodeRemoved = _activeNodes.Remove(redirectUri);
            }

            // For an unknown URI nothing is removed, and no update, broadcast or event follows.
            if (nodeRemoved)
            {
                _logger.LogDebug("Node {host} has been removed.", redirectUri);

                // Publishes the reduced host list, which triggers a stats broadcast, before
                // clients are told which host disconnected.
                UpdateActiveNodesDictionary();
                await _hubContext.Clients.All.Disconnect(redirectUri);
                
                OnNodeRemoved?.Invoke(this, EventArgs.Empty);
            }
        }

        public async Task AddOrOverrideNode(string redirectUri, HubConnection managerHubConnection, HubConnection exportHubConnection, bool isLocalWorker) 
        {
            lock (_activeNodes)
            {
                // Replaces any existing entry with a fresh node, dropping its media and connection
                // id; the host list is not republished here, so the node stays inactive until
                // UpdateNodeConnectionId runs.
                _activeNodes[redirectUri] = new ActiveNode(managerHubConnection, exportHubConnection);
            }

            // The worker is asked to connect only when the export hub connection is already up.
            if (exportHubConnection.State == HubConnectionState.Connected)
                await exportHubConnection.SendAsync("ConnectWithWorker");

            _logger.LogDebug("Node {host} has been added.", redirectUri);
            if (!isLocalWorker)
                await _hubContext.Clients.All.Connect(redirectUri);
            OnNodeAdded?.Invoke(this, EventArgs.Empty);
        }

        public void UpdateNodeConnectionId(string redirectUri, string connectionId)
        {
            string oldConnectionId;
            lock (_activeNodes)
            {
                // The indexer throws KeyNotFoundException when the URI was never added or has been
                // removed.
                oldConnectionId = _activeNodes[redirectUri].ExportHubWorkerConnectionId;
                _activeNodes[redirectUri].ExportHubWorkerConnectionId = connectionId;
            }

            // Only a changed id republishes the host list: setting "abc" twice publishes once, and
            // setting a blank id drops the node from the active set.
            if(connectionId != oldConnectionId)
            {
                _logger.LogDebug("Updated node {host} with connectionId: {id}.", redirectUri, connectionId);
                UpdateActiveNodesDictionary();
            }
        }

        public void AddNodeLoadedMedia(string redirectUri, LoadedMedia loadedMedia, bool isLocalWorker)
        {
            lock (_activeNodes)
            {
                _activeNodes[redirectUri].LoadedMedia.Add(loadedMedia);
            }

            // The send is not awaited, so this returns before clients get the media; local media
            // goes out without a host, remote media with its redirect URI.
            if (isLocalWorker)
                _hubContext.Clients.All.AddMedia(loadedMedia);
            else
                _hubContext.Clients.All.AddRemoteMedia(redirectUri, loadedMedia);
        }

        public void RemoveNodeLoadedMedia(string redirectUri, string path, string host, bool isLocalWorker)
        {
            lock (_activeNodes)
            {
                // Removes every entry with this path; if none matches, the list stays as is.
                _activeNodes[redirectUri].LoadedMedia.RemoveAll(l => l.Path == path);
            }

            if (isLocalWorker)
                _hubContext.Clients.All.RemoveMedia(path);
            else
                _hubContext.Clients.All.RemoveRemoteMedia(redirectUri, path);
        }

        public LoadBalanceStats GetWorkersStats()
        {
            var allWorkers = _loadBalanceSettings.WorkersNodes.Select(x => x.RedirectUri).ToArray();
            // Active means declared in settings and holding a connection id: with a, b and c
            // declared and a and d connected, the active list is a.
            var activeWorkers = GetNodesWithConnectionId().Keys.Intersect(allWorkers).ToArray();
            return new LoadBalanceStats(activeWorkers, allWorkers);
        }

        private void UpdateActiveNodesDictionary()
        {
            _activeNodesHostsList.OnNext(GetNodesWithConnectionId().Select(x => x.Key));
        }

        private Dictionary<string, ActiveNode> GetNodesWithConnectionId()
        {
            lock (_activeNodes)
            {
                return _activeNodes
                    .Where(x => !string.IsNullOrWhiteSpace(x.Value.ExportHubWorkerConnectionId))
                    .ToDictionary(x => x.Key, y => y.Value);
            }
        }

        /// <summary>
        /// Does the same declared-versus-active computation as GetWorkersStats, on the host list
        /// pushed through the pipeline, and sends it to every client.
        /// </summary>
        private async Task UpdateWorkersStats(string[] activeNodes)
        {
            var allWorkers = _loadBalanceSettings.WorkersNodes.Select(x => x.RedirectUri).ToArray();
            var workingWorkers = activeNodes.Intersect(allWorkers).ToArray();
            var workerStats = new LoadBalanceStats(workingWorkers, allWorkers);
            await _hubContext.Clients.All.UpdateActiveWorkerNodes(workerStats);
        }

        public void Dispose()
        {
            _activeNodesChanges.Dispose();
        }
    }

    /// <summary>
    /// Pairs the currently active worker URIs with all URIs declared in settings.
    /// </summary>
    public class LoadBalanceStats
    {
        public string[] ActiveWorkers { get; set; }
        public string[] DeclaredWorkers { get; set; }
        public LoadBalanceStats(string[] activeWorkers, string[] declaredWorkers)
        {
            ActiveWorkers = activeWorkers;
            DeclaredWorkers = declaredWorkers;
        }
    }

    
}
