/*
 * Connects a main node and its worker nodes through pairs of SignalR client connections, one to
 * each peer's manager hub and one to its export hub. On a worker, ConnectWithMainNode first polls
 * the main node for an access token, then opens both hubs to it with handlers that sync location
 * aliases and export locations, run or cancel operations sent from the main node, and, after a
 * version check, start the connection-id handshake in UpdateIdTask. On the main node,
 * ConnectWithWorker opens unauthenticated hubs to each worker, tracks the media each worker has
 * loaded, and passes the worker's progress, results and resource requests to the long-running
 * operations scheduler. StartConnection and StopConnection run retrying start or stop loops in the
 * background, then add or remove the node in the shared ILoadBalanceNodes registry. Closed
 * handlers restart non-local connections, and on the main node they skip workers recorded in
 * _disconnectedWorkers.
 */
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using Obratia.Stanza.LongRunningOperations.Operations;
using Obratia.Stanza.LongRunningOperations;
using Obratia.Stanza.Settings;
using Obratia.Stanza.SignalR;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Web;
using Obratia.Stanza.SignalR.Dto;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Obratia.Glimpse.Locations.Aliases;
using Microsoft.Extensions.DependencyInjection;
using Obratia.Glimpse.Core;
using Obratia.Stanza.AppSettings;
using Obratia.Stanza.AppSettings.ExportLocationsBroadcasting;


namespace Obratia.Stanza.ManagerModel
{
    public class LoadBalancingConnector: ILoadBalancingConnector
    {
        private readonly ILongRunningOperationsScheduler _longRunningOperationsScheduler;
        private readonly IStanzaSettingsWriter _stanzaSettingsWriter;
        private readonly IHubContext<ExportHub, IExportClient> _exportHubContext;
        private readonly LoadBalanceSettings _loadBalanceSettings;
        private readonly ILogger<LoadBalancingConnector> _logger;
        private readonly ILoadBalanceNodes _loadBalanceNodes;
        private readonly IServiceProvider _serviceProvider;
        /// <summary>
        /// Informational version of this assembly, possibly null; a peer with a different version
        /// string is rejected in both directions.
        /// </summary>
        private readonly string? _version;
        private readonly IExportLocationsBroadcaster _exportLocationsBroadcaster;
        private readonly ILocationAliasesBroadcaster _locationAliasesBroadcaster;
        /// <summary>Workers disconnected on request, whose closed connections are not restarted.</summary>
        private readonly ConcurrentDictionary<string, bool> _disconnectedWorkers = new();


        /// <summary>
        /// Builds the transport options for a hub connection; both the WebSocket and the HTTP
        /// handler paths accept a server certificate only when it has no SSL policy errors.
        /// </summary>
        private Action<HttpConnectionOptions> ConfigureHttpConnectionDelegate(string? token = null)
        {
            return options =>
            {
                options.WebSocketConfiguration = conf =>
                {
                    conf.RemoteCertificateValidationCallback = (_, _, _, errors) => errors == SslPolicyErrors.None;
                };
                options.HttpMessageHandlerFactory = a => new HttpClientHandler()
                {
                    ServerCertificateCustomValidationCallback = (_, _, _, errors) => errors == SslPolicyErrors.None
                };
                // A null token becomes an empty string, which is what worker-side connections
                // built by ConnectWithWorker always send.
                options.AccessTokenProvider = () => Task.FromResult(token ?? "");
            };
        }
        
        public LoadBalancingConnector(ILoadBalanceNodes loadBalanceNodes,
            ILongRunningOperationsScheduler longRunningOperationsScheduler,
            IStanzaSettingsWriter stanzaSettingsWriter,
            IHubContext<ExportHub, IExportClient> exportHubContext,
            LoadBalanceSettings loadBalanceSettings,
            ILogger<LoadBalancingConnector> logger,
            IExportLocationsBroadcaster exportLocationsBroadcaster,
            ILocationAliasesBroadcaster locationAliasesBroadcaster,
            IServiceProvider serviceProvider)
        {
            _loadBalanceNodes = loadBalanceNodes;
            _longRunningOperationsScheduler = longRunningOperationsScheduler;
            _stanzaSettingsWriter = stanzaSettingsWriter;
            _exportHubContext = exportHubContext;
            _logger = logger;
            _loadBalanceSettings = loadBalanceSettings;
            _serviceProvider = serviceProvider;
            _exportLocationsBroadcaster = exportLocationsBroadcaster;
            _locationAliasesBroadcaster = locationAliasesBroadcaster;
            // Read once here so every version comparison in the handlers below uses the same
            // value.
            _version = typeof(LoadBalancingConnector).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        }

        /// <summary>
        /// Polls the main node's token endpoint once per second until it answers with a success
        /// status, whose body is returned as the token. A 401 ends the loop at once and returns
        /// null, as does running out of time. Failed requests and other statuses are retried. The
        /// caller blocks on the result, so ConnectWithMainNode does not return until a token
        /// arrives, a 401 is received, or the timeout passes.
        /// </summary>
        private string GetMainNodeToken(string mainNodeRedirectUri, string myUri, TimeSpan timeout)
        {
            // The worker's own URI is URL-encoded into the query string so that characters such as
            // ':' and '/' survive as a single parameter value.
            string request = mainNodeRedirectUri + "/worker/token?name=" + HttpUtility.UrlEncode(myUri);

            var task = Task.Run(async () =>
            {
                var sw = new Stopwatch();
                sw.Start();

                // With TimeSpan.MaxValue the stopwatch never reaches the limit, so only a success
                // or a 401 ends the loop.
                while (sw.Elapsed < timeout)
                {
                    try
                    {
                        var response = await HttpAnyCertificate.Client.GetAsync(request);

                        if (response.IsSuccessStatusCode)
                        {
                            return await response.Content.ReadAsStringAsync();
                        }
                        else if (response.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            break;
                        }
                    }
                    catch (Exception)
                    {
                    }

                    await Task.Delay(1000);
                }

                return null;
            });

            var token = task.Result;
            return token;
        }
        
        public void ConnectWithMainNode(bool isLocalWorker, string myUri)
        {
            // Fails before any network call when no main node is configured.
            if (_loadBalanceSettings.MainNode == null) throw new ArgumentNullException();

            var mainNode = _loadBalanceSettings.MainNode;

            // The trailing slash is trimmed so that appending "/hubs/manager" does not produce a
            // double slash.
            var url = _loadBalanceSettings.MainNode.RedirectUri.TrimEnd('/');
            _logger.LogTrace("main node uri: {uri}", url);

            // A remote worker waits for a token without a time limit, while a local worker gives
            // up after 30 seconds and continues with a null token.
            var hubToken = GetMainNodeToken(url, myUri, !isLocalWorker ? TimeSpan.MaxValue : TimeSpan.FromSeconds(30));
            _logger.LogTrace("hub token received: {received}", hubToken != null);
            
            var managerHubConnection = new HubConnectionBuilder()
                .WithUrl(url + "/hubs/manager", ConfigureHttpConnectionDelegate(hubToken))
                .Build();
            managerHubConnection.HandshakeTimeout = TimeSpan.FromSeconds(5);

            // Only this export hub uses the Newtonsoft protocol with the operation converter and
            // string enums, which the operation DTOs received below rely on; the manager hub keeps
            // the default protocol.
            var exportHubConnection = new HubConnectionBuilder()
                .AddNewtonsoftJsonProtocol(options =>
                {
                    options.PayloadSerializerSettings.Converters.Add(new OperationConverter());
                    options.PayloadSerializerSettings.Converters.Add(new StringEnumConverter());
                })
                .WithUrl(url + "/hubs/export", ConfigureHttpConnectionDelegate(hubToken))
                .Build();
            exportHubConnection.HandshakeTimeout = TimeSpan.FromSeconds(5);
            
            // A new DI scope is created for each unload request. If no
            // IManagerModelProviderWithLoadBalancing is registered, GetService returns null and
            // the request is ignored.
            managerHubConnection.On<string>("UnloadFileFromWorker", filePath =>
            {
                using (var scope = _serviceProvider.CreateScope())
                {
                    scope.ServiceProvider.GetService<IManagerModelProviderWithLoadBalancing>()?.TryUnloadFile(new FileIdentifier(filePath));
                }
            });
            
            managerHubConnection.On<DateTime, List<AliasWrapper>>("UpdateLocationAliases", async Task (updateTimestamp, aliases) =>
            {
                _logger.LogInformation("Received location aliases update with timestamp: {Timestamp}", updateTimestamp);
                // Only a strictly newer timestamp replaces the stored aliases and is rebroadcast
                // to this node's own clients; an equal timestamp is silently ignored and an older
                // one is only logged.
                if (updateTimestamp > _stanzaSettingsWriter.GetLocationAliasesTimestamp())
                {
                    _logger.LogDebug("Updating location aliases");
                    _stanzaSettingsWriter.SynchronizeAliases(aliases, updateTimestamp);
                    await _locationAliasesBroadcaster.BroadcastUpdatedLocationAliases(updateTimestamp, aliases);
                }
                else if (updateTimestamp < _stanzaSettingsWriter.GetLocationAliasesTimestamp())
                {
                    _logger.LogDebug("Received location aliases have timestamp older than locally stored");
                }
            });
            
            managerHubConnection.On<DateTime, List<ExportLocation>>("UpdateExportLocations", async Task (updateTimestamp, exportLocations) =>
            {
                _logger.LogInformation("Received export locations update with timestamp: {Timestamp}", updateTimestamp);
                // Same timestamp rule as the aliases: for example, a stored 10:00 and a received
                // 10:05 updates, while a received 10:00 does nothing.
                if (updateTimestamp > _stanzaSettingsWriter.GetExportLocationsTimestamp())
                {
                    _logger.LogDebug("Updating export locations");
                    _stanzaSettingsWriter.SynchronizeExportLocations(exportLocations, updateTimestamp);
                    await _exportLocationsBroadcaster.BroadcastUpdatedExportLocations(updateTimestamp, exportLocations);
                }
                else if (updateTimestamp < _stanzaSettingsWriter.GetExportLocationsTimestamp())
                {
                    _logger.LogDebug("Received export locations have timestamp older than locally stored");
                }
            });
            // A remote worker reconnects whenever the main node connection drops. A local worker
            // stays disconnected.
            managerHubConnection.Closed += _ =>
            {
                if (!isLocalWorker)
                {
                    StartConnection(managerHubConnection, exportHubConnection, mainNode, isLocalWorker);
                }
                return Task.CompletedTask;
            };

            // The main node sends its version on this method when the export connection is
            // registered, and this triggers the connection-id handshake.
            exportHubConnection.On<string>("RegisterWorkerConnection", version =>
            {
                _logger.LogDebug("Connected to Main node's Export Hub. Main Node's version: {version}.", version);
                if (_version != version)
                {
                    _logger.LogCritical("Main Node version {mainNodeVersion} doesn't match current version {workerVersion}", version, _version);
                    // Throwing here returns before UpdateIdTask is started, so a worker with a
                    // mismatched version never completes registration.
                    throw new Exception("Versions do not match.");
                }
                // The handshake runs in the background so this handler returns without waiting for
                // the up-to-30-second loop.
                _ = UpdateIdTask(managerHubConnection, exportHubConnection, mainNode, isLocalWorker);
            });

            exportHubConnection.On<SpecificOperationDto>("EnqueueOperationRemotely", async payload =>
            {
                try
                {
                    // Failures are logged with the payload and do not propagate, so one bad
                    // operation does not affect the connection.
                    await _longRunningOperationsScheduler.RecreateOperation(payload);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to enqueue remote operation: {@payload} {message} {trace}", payload, ex.Message,
                        ex.StackTrace);
                }
            });
            exportHubConnection.On<Guid>("CancelRemoteOperation", async id =>
            {
                try
                {
                    var result = await _longRunningOperationsScheduler.CancelOperation(id);
                    // Only a Success result is reported back, by calling FinishRemoteCancel on
                    // every client of this node's export hub, which includes the main node's
                    // connection.
                    if (result is Success)
                    {
                        await _exportHubContext.Clients.All.FinishRemoteCancel(id);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to cancel remote operation");
                }
            });
            exportHubConnection.On<Guid>("NotifyResourcesGranted", id =>
            {
                _longRunningOperationsScheduler.ResourceGranted(id);
            });
            exportHubConnection.On<OperationDto>("DeleteOperationResult", 
                async operationDto =>
                    await _longRunningOperationsScheduler.DeleteOperationResult(operationDto.Id, operationDto.ProjectId)
                );
            exportHubConnection.Closed += _ =>
            {
                if (!isLocalWorker)
                {
                    StartConnection(managerHubConnection, exportHubConnection, mainNode, isLocalWorker);
                }
                return Task.CompletedTask;
            };
            
            StartConnection(managerHubConnection, exportHubConnection, mainNode, isLocalWorker);
        }

        /// <summary>
        /// Sends this worker's export connection id through its own export hub once per second, for
        /// up to 30 seconds, until the main node answers on ReceivedExportConnectionId. If no
        /// answer arrives, both connections are stopped and, for a remote worker, started again,
        /// which repeats the registration.
        /// </summary>
        private async Task UpdateIdTask(HubConnection managerHubConnection, HubConnection exportHubConnection, LoadBalanceSettings.Node mainNode, bool isLocalWorker)
        {
            bool received = false;
            // The subscription is disposed when the method returns, so a late acknowledgement
            // cannot set a flag that is no longer read.
            using var handler = exportHubConnection.On<bool>("ReceivedExportConnectionId", () => received = true);

            var sw = new Stopwatch();
            sw.Start();
            while (!received && sw.Elapsed < TimeSpan.FromSeconds(30))
            {
                // ConnectionId is the id of this worker's client connection to the main node's
                // export hub; the main node stores it and uses it to address this worker.
                await _exportHubContext.Clients.All.UpdateNodeExportConnectionId(exportHubConnection.ConnectionId, _version);

                if (!received)
                {
                    await Task.Delay(1000);
                }
            }

            if (!received)
            {
                //workers should logout and retry
                _logger.LogCritical("ConnectionId not received");

                // StopConnection runs in the background, so the restart below is requested without
                // waiting for the stop to finish.
                StopConnection(managerHubConnection, exportHubConnection, mainNode.RedirectUri, TimeSpan.FromSeconds(30));

                if(!isLocalWorker)
                {
                    StartConnection(managerHubConnection, exportHubConnection, mainNode, isLocalWorker);
                }
            }
        }

        public void ConnectWithWorkers()
        {
            // Each configured worker is connected as remote, so each reconnects after a close
            // until DisconnectWorker marks it.
            foreach (var workersNode in _loadBalanceSettings.WorkersNodes)
            {
                ConnectWithWorker(workersNode, false);
            }
        }
        /// <summary>
        /// Runs on the main node. Removing the untrimmed RedirectUri from _disconnectedWorkers
        /// first lets a worker that was disconnected on request be restarted after later closes.
        /// Every registry call below is keyed by that same untrimmed value.
        /// </summary>
        public void ConnectWithWorker(LoadBalanceSettings.Node node, bool isLocalWorker)
        {
            var url = node.RedirectUri.TrimEnd('/');
            _disconnectedWorkers.TryRemove(node.RedirectUri, out _);

            var managerHubConnection = new HubConnectionBuilder()
                .WithUrl(url + "/hubs/manager", ConfigureHttpConnectionDelegate())
                .Build();
            managerHubConnection.HandshakeTimeout = TimeSpan.FromSeconds(5);

            var exportHubConnection = new HubConnectionBuilder()
                .WithUrl(url + "/hubs/export", ConfigureHttpConnectionDelegate())
                .Build();
            exportHubConnection.HandshakeTimeout = TimeSpan.FromSeconds(5);

            // Loaded media is recorded against this worker's key so the registry knows which files
            // each node holds.
            managerHubConnection.On<LoadedMedia>("AddMedia",
                loadedMedia => { _loadBalanceNodes.AddNodeLoadedMedia(node.RedirectUri, loadedMedia, isLocalWorker); });
            managerHubConnection.On<string>("RemoveMedia", path => { _loadBalanceNodes.RemoveNodeLoadedMedia(node.RedirectUri, path, node.Host, isLocalWorker); });

            exportHubConnection.On<string, string>("UpdateNodeExportConnectionId", async (connectionId, version) =>
            {
                _logger.LogTrace(
                    "Received Worker's connection request. Connection Id: {connectionId}, Worker's version: {version}",
                    connectionId, version);
                // On a mismatch, nothing is stored and no acknowledgement is sent, so the worker's
                // UpdateIdTask times out after 30 seconds and restarts its connection.
                if (_version != version)
                {
                    _logger.LogError(
                        "Cannot connect {node} - Worker version {workerVersion} doesn't match current version {mainNodeVersion}.",
                        node.Host, version, _version);
                }
                else
                {
                    _loadBalanceNodes.UpdateNodeConnectionId(node.RedirectUri, connectionId);
                    // The reply goes through this node's own export hub to the id the worker
                    // reported, which is the worker's client connection to this hub.
                    await _exportHubContext.Clients.Client(connectionId).ReceivedExportConnectionId();
                }
            });
            exportHubConnection.On<Guid, float>("ReportOperationProgress",
                _longRunningOperationsScheduler.ReportOperationProgress);
            exportHubConnection.On<string, float, Guid, string>("ReportOperationProgressWithName",
                _longRunningOperationsScheduler.ReportOperationProgress);
            // A node in the Main role passes the program to its scheduler; any other role relays
            // it to all clients of its own export hub.
            exportHubConnection.On<ProgramDto>("UpdateProgram", async program =>
            {
                if (_loadBalanceSettings.Role == LoadBalanceSettings.RoleType.Main)
                {
                    await _longRunningOperationsScheduler.NotifyProgramUpdated(program);
                }
                else
                {
                    await _exportHubContext.Clients.All.UpdateProgram(program);
                }
            });
            exportHubConnection.On<string, string, Guid>("SetProjectException",
                async (error, clientsGroup, operationId) =>
                    await _longRunningOperationsScheduler.SetOperationError(operationId, error, clientsGroup));
            exportHubConnection.On<OperationDto>("NotifyOperationStarted",
                _longRunningOperationsScheduler.OperationStarted);
            exportHubConnection.On<Guid>("NotifyOperationCompleted",
                _longRunningOperationsScheduler.OperationCompleted);
            exportHubConnection.On<string, string>("NotifyOtherOperationIsRunning",
                _longRunningOperationsScheduler.OtherOperationIsRunning);
            exportHubConnection.On<Guid, ExportOperationResult>("SendExportOperationResult", async (operationId, operationResult) =>
                await _longRunningOperationsScheduler.UpdateOperationResult(operationId, operationResult, true));
            exportHubConnection.On<Guid, NonExportOperationResult>("SendNonExportOperationResult", async (operationId, operationResult) =>
                await _longRunningOperationsScheduler.UpdateOperationResult(operationId, operationResult, true));
            exportHubConnection.On<Guid>("FinishRemoteCancel", _longRunningOperationsScheduler.FinishRemoteCancel);
            exportHubConnection.On<OperationDto>("NotifyRequestHostResources", async operation =>
                await _longRunningOperationsScheduler.RequestHostResources(operation));
            exportHubConnection.On<OperationDto>("NotifyReleaseHostResources", async operation =>
                await _longRunningOperationsScheduler.ReleaseHostResources(operation));
            exportHubConnection.On<Guid, string, bool, bool>("AppendProgram",
                _longRunningOperationsScheduler.AppendProgram);
            
            // Closing either hub drops the node from the registry, and a remote worker is
            // restarted unless it was disconnected on request.
            managerHubConnection.Closed += _ =>
            {
                // The task returned by RemoveNode is not awaited here, unlike in the export hub
                // handler.
                _loadBalanceNodes.RemoveNode(node.RedirectUri);
                if(!isLocalWorker && !_disconnectedWorkers.ContainsKey(node.RedirectUri))
                {
                    StartConnection(managerHubConnection, exportHubConnection, node, isLocalWorker);
                }
                return Task.CompletedTask;
            };
            exportHubConnection.Closed += async _ =>
            {
                // Resources held for the worker are released before the node is removed, so the
                // scheduler can still match them to this worker.
                await _longRunningOperationsScheduler.ReleaseWorkerResources(node.RedirectUri);
                await _loadBalanceNodes.RemoveNode(node.RedirectUri);
                if(!isLocalWorker && !_disconnectedWorkers.ContainsKey(node.RedirectUri))
                {
                    StartConnection(managerHubConnection, exportHubConnection, node, isLocalWorker);
                }
            };

            StartConnection(managerHubConnection, exportHubConnection, node, isLocalWorker);
        }

        /// <summary>
        /// Runs only for a worker present in the active node registry. The worker is marked before
        /// its hubs are stopped, so the Closed handlers raised by the stop see the mark and do not
        /// restart the worker.
        /// </summary>
        public void DisconnectWorker(string redirectUri)
        {
            var nodeConnection = _loadBalanceNodes.GetActiveNodes().FirstOrDefault(n => n.Key == redirectUri);

            if(nodeConnection.Value == null)
                return;
            _disconnectedWorkers[redirectUri] = true;
            StopConnection(nodeConnection.Value.ManagerHubConnection, nodeConnection.Value.ExportHubConnection, redirectUri, TimeSpan.FromSeconds(30));
        }
        private void StartConnection(HubConnection managerHubConnection, HubConnection exportHubConnection,
            LoadBalanceSettings.Node node, bool isLocalWorker)
        {
            // Remote nodes retry without a time limit, local workers for 30 seconds.
            StartConnection(managerHubConnection, exportHubConnection, node, !isLocalWorker ? TimeSpan.MaxValue : TimeSpan.FromSeconds(30), isLocalWorker);
        }

        /// <summary>
        /// Calls StartAsync until the hub reports Connected, waiting one second after each failed
        /// attempt. It throws if time runs out first; with TimeSpan.MaxValue it never does.
        /// </summary>
        private async Task StartHubUntilConnected(HubConnection hub, TimeSpan timeout)
        {

            var sw = new Stopwatch();
            sw.Start();

            while (sw.Elapsed < timeout && hub.State != HubConnectionState.Connected)
            {
                try
                {
                    await hub.StartAsync();
                }
                catch (Exception)
                {
                    await Task.Delay(1000);
                }
            }

            if (hub.State != HubConnectionState.Connected)
                throw new Exception("failed to connect hub");
        }

        /// <summary>
        /// Calls StopAsync while the hub is still Connected, retrying every 100 ms after an
        /// exception. A null hub is a no-op, and it throws if the hub is still connected at the
        /// timeout.
        /// </summary>
        private async Task StopHubUntilDisconnected(HubConnection hub, TimeSpan timeout)
        {
            if (hub == null)
                return;

            var sw = new Stopwatch();
            sw.Start();
            
            while (sw.Elapsed < timeout && hub.State == HubConnectionState.Connected)
            {
                try
                {
                    await hub.StopAsync();
                }
                catch (Exception)
                {
                    await Task.Delay(100);
                }
            }

            if (hub.State == HubConnectionState.Connected)
                throw new Exception("failed to disconnect hub");
        }

        /// <summary>
        /// Starts both hubs in parallel on a background task and registers the node, with both
        /// connections, only after both have connected. If either start throws, Task.WaitAll throws
        /// an AggregateException, AddOrOverrideNode is skipped, and because the task is discarded
        /// no caller sees the error.
        /// </summary>
        private void StartConnection(HubConnection managerHubConnection, HubConnection exportHubConnection,
            LoadBalanceSettings.Node node, TimeSpan timeout, bool isLocalWorker)
        {
            _ = Task.Run(async () =>
            {
                // Task.WaitAll blocks a thread-pool thread until both loops finish; the
                // registration below depends on both hubs being up.
                Task.WaitAll(StartHubUntilConnected(managerHubConnection, timeout),
                    StartHubUntilConnected(exportHubConnection, timeout));
                
                if (node != null)
                {
                    await _loadBalanceNodes.AddOrOverrideNode(node.RedirectUri, managerHubConnection, exportHubConnection, isLocalWorker);
                }
            });
        }
        
        /// <summary>
        /// Stops both hubs in parallel in the background and removes the node from the registry
        /// only if both stops finish without throwing.
        /// </summary>
        private void StopConnection(HubConnection managerHubConnection, HubConnection exportHubConnection,
            string redirectUri, TimeSpan timeout)
        {
            _ = Task.Run(async () =>
            {
                Task.WaitAll(StopHubUntilDisconnected(managerHubConnection, timeout),
                    StopHubUntilDisconnected(exportHubConnection, timeout));
                
                await _loadBalanceNodes.RemoveNode(redirectUri);
            });
        }
    }
}
