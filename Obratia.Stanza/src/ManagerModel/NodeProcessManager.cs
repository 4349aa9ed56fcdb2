/*
 * Starts, watches and retires local worker processes that run the StanzaService executable beside
 * this assembly, each on its own loopback port. The constructor starts a background monitor loop.
 * Every five seconds, or sooner when a node joins or leaves the load balancer, the loop drops dead
 * or disconnected workers, retires extra idle ones and starts another when all are busy. The
 * shared state is the _processes list, locked when it is added to or removed from. It is joined by
 * URI with the load balancer's active nodes to decide which nodes are local. Workers move from
 * Starting to Active, then Retiring, then Retired, and GetNextActiveNode hands callers the best
 * local worker.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Obratia.Stanza.LongRunningOperations;
using Obratia.Stanza.LongRunningOperations.Operations;
using Obratia.Stanza.Settings;
using Obratia.Stanza.SignalR.Dto;
using Obratia.Stanza.Telemetry;

namespace Obratia.Stanza.ManagerModel;

public class NodeProcessManager : IProcessIsolationManager, IDisposable {
    private readonly ILoadBalanceNodes _loadBalanceNodes;
    private readonly IServer _server;
    private readonly IHostApplicationLifetime _hostApplicationLifetime;
    private readonly ILoadBalancingConnector _loadBalancingConnector;
    private readonly ILongRunningOperationsScheduler _operationScheduler;
    private readonly ILogger<NodeProcessManager> _logger;
    private readonly List<ChildProcess> _processes;
    private readonly Task _monitorTask;
    private readonly WorkersSettings _workersSettings;
    private int _minimumLocalWorkerCount;
    private int _maximumLocalWorkerCount;
    private TimeSpan _maximumWorkerUptime;
    /// <summary>
    /// Pause between monitor passes; SemaphoreSet can end a pause early.
    /// </summary>
    private TimeSpan CheckInterval = TimeSpan.FromSeconds(5);
    private Uri _mainNodeUri;
    private CancellationTokenSource _cancellationSource = new();
    /// <summary>
    /// Wake-up signal with a maximum count of 1: node events and Dispose release it, and the first
    /// waiter to get it consumes it.
    /// </summary>
    private readonly SemaphoreSlim _waiter = new(0, 1);
    private readonly NvidiaGpuTelemetryProvider _nvidiaGpuTelemetryProvider;
    private readonly string _protocol;

    /// <summary>
    /// Cached as strings because OperationDto.Status is compared as a string.
    /// </summary>
    private static string OperationStatusRunning = OperationStatus.Running.ToString();
    private static string OperationStatusWaiting = OperationStatus.Waiting.ToString();
    
    // Statistics
    private int _retiredWorkers;
    private int _failedWorkers;
    
    public bool IsChildProcess() {
        return false;
    }

    public NodeProcessManager(
        ILoadBalanceNodes loadBalanceNodes, 
        IServer server, 
        IHostApplicationLifetime hostApplicationLifetime, 
        ILoadBalancingConnector loadBalancingConnector, 
        ILogger<NodeProcessManager> logger, 
        ILongRunningOperationsScheduler longRunningOperationsScheduler,
        WorkersSettings workersSettings,
        NvidiaGpuTelemetryProvider nvidiaGpuTelemetryProvider,
        IConfiguration configuration
    ) {
        _loadBalanceNodes = loadBalanceNodes;
        _logger = logger;
        _loadBalancingConnector = loadBalancingConnector;
        _operationScheduler = longRunningOperationsScheduler;
        _processes = new List<ChildProcess>();
        _server = server;
        _nvidiaGpuTelemetryProvider = nvidiaGpuTelemetryProvider;
        _hostApplicationLifetime = hostApplicationLifetime;
        // Cancelling ends the monitor loop, which then calls Dispose and kills the workers.
        hostApplicationLifetime.ApplicationStopping.Register(() => {
            _cancellationSource.Cancel();
        });
        // Node changes wake the monitor, WaitForReady and StartLocalWorker so they check again at
        // once instead of at the next timeout.
        _loadBalanceNodes.OnNodeAdded += (_, _) => {
            SemaphoreSet();
        };
        _loadBalanceNodes.OnNodeRemoved += (_, _) => {
            SemaphoreSet();
        };
        _workersSettings = workersSettings;
        // Both limits are raised to at least 1, so MinCount 0 keeps one worker. The monitor starts
        // workers up to the minimum even if that is above the maximum.
        _minimumLocalWorkerCount = Math.Max(_workersSettings.MinCount, 1);
        _maximumLocalWorkerCount = Math.Max(_workersSettings.MaxCount, 1);
        // MaxLifetime is read as seconds.
        _maximumWorkerUptime = TimeSpan.FromSeconds(_workersSettings.MaxLifetime);
        // The protocol only decides which of the server's addresses becomes the main URI; workers
        // themselves are addressed over http.
        _protocol = configuration.GetValue<bool>("RequireHttps") ? "https" : "http";
        _monitorTask = LocalProcessMonitor();
    }
    
    ~NodeProcessManager() {
        Dispose();
        _waiter.Dispose();
    }
    
    /// <summary>
    /// Takes a snapshot under the lock so workers can be removed inside the loop. Each worker is
    /// disconnected, killed if still running and removed, and errors are ignored. A second call
    /// finds the list empty.
    /// </summary>
    public void Dispose() {
        _cancellationSource.Cancel();
        SemaphoreSet();
        List<ChildProcess> workers;
        lock (_processes) {
            workers = _processes.ToList();
        }
        foreach (var worker in workers) {
            try {
                DisconnectWorker(worker);
                if (!worker.Handle.HasExited) {
                    worker.Handle.Kill();
                }
            } catch (Exception) {
                // ignored
            } finally {
                lock (_processes) {
                    _processes.Remove(worker);
                }
                worker.Dispose();
            }
        }
    }
    
    /// <summary>
    /// The lock makes check-and-release one step, so Release never goes past the maximum count of
    /// 1, which would throw SemaphoreFullException.
    /// </summary>
    private void SemaphoreSet() {
        lock (_waiter) {
            if (_waiter.CurrentCount == 0) {
                _waiter.Release();
            }
        }
    }
    
    /// <summary>
    /// A timeout is not reported, so callers just check their condition again. A cancelled token
    /// makes WaitAsync throw OperationCanceledException.
    /// </summary>
    private async Task SemaphoreWaitAsync(int timeout, CancellationToken? cancellationToken = null) {
        if (cancellationToken != null) {
            await _waiter.WaitAsync(timeout, (CancellationToken)cancellationToken);
            return;
        }
        await _waiter.WaitAsync(timeout);
    }
    
    /// <summary>
    /// Register runs the callback at once if the host has already started.
    /// RunContinuationsAsynchronously keeps the caller's continuation off the host's callback
    /// thread.
    /// </summary>
    private Task WaitForApplicationStarted() {
        var completionSource = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _hostApplicationLifetime.ApplicationStarted.Register(() => completionSource.TrySetResult());
        return completionSource.Task;
    }
    
    private async Task GetMainNodeUri() {
        await WaitForApplicationStarted();
        var addressFeature = _server.Features.Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>();
        // Prefer the configured protocol
        var uri = addressFeature.Addresses.FirstOrDefault(addr => addr.StartsWith(_protocol + "://"));
        if (string.IsNullOrEmpty(uri)) {
            uri = addressFeature.Addresses.FirstOrDefault();
        }
        _mainNodeUri = new Uri(uri);
        if (_mainNodeUri.Host == "[::]" || _mainNodeUri.Host == "*" || _mainNodeUri.IsLoopback) {
            var uriBuilder = new UriBuilder(_mainNodeUri) {
                Host = "localhost"
            };
            _mainNodeUri = uriBuilder.Uri;
        }
    }

    /// <summary>
    /// A node counts as an active local node only when the balancer lists it and a tracked process
    /// with the same URI is Active. ToList inside the lock returns a snapshot.
    /// </summary>
    public IEnumerable<KeyValuePair<string, ActiveNode>> GetActiveLocalNodes() {
        lock (_processes) {
            return _loadBalanceNodes.GetActiveNodes().Where(node => _processes.Exists(p => p.State == ProcessState.Active && p.Uri == node.Key)).ToList();
        }
    }

    /// <summary>
    /// Idle nodes come first, newest first. For example, with loads 0 (up 10 min), 0 (up 2 min) and
    /// 3, it picks the 2-minute node. With no idle nodes it picks the lowest load. An empty list
    /// makes First throw, which becomes "no workers available".
    /// </summary>
    public KeyValuePair<string, ActiveNode> GetNextActiveNode() {
        if (_maximumLocalWorkerCount == 0) {
            return default;
        }
        var activeNodes = GetActiveLocalNodes();
        var idleNodes = activeNodes.Where(node => GetLoadFactor(node) == 0);
        if (idleNodes.Any()) {
            return idleNodes.OrderBy(GetUpTime).First();
        }
        try {
            return activeNodes.OrderBy(GetLoadFactor).First();
        } catch (InvalidOperationException) {
            throw new Exception("no workers available");
        }
    }

    /// <summary>
    /// URIs with no local child process, such as remote nodes, count as active; local workers count
    /// only while Active.
    /// </summary>
    public bool IsActiveNode(string uri) {
        var worker = GetMatchingChildProcess(uri);
        if (worker == null) {
            return true;
        }
        return worker.State == ProcessState.Active;
    }

    /// <summary>
    /// Load is loaded media plus running or waiting operations on that host; for example, 2 media +
    /// 1 running + 1 waiting gives 4. On an error it logs and returns 0, so the node looks idle.
    /// </summary>
    private int GetLoadFactor(KeyValuePair<string, ActiveNode> node) {
        try {
            var loadFactor = node.Value.LoadedMedia.Count;
            var operations = GetOperations(node.Key);
            var activeOperations = operations.Count(op => op.Status == OperationStatusRunning || op.Status == OperationStatusWaiting);
            return loadFactor + activeOperations;
        } catch (Exception e) {
            _logger.LogError(e, "GetLoadFactor");
            return 0;
        }
    }

    /// <summary>
    /// A node with no local process gets zero uptime, so it sorts as the newest.
    /// </summary>
    private TimeSpan GetUpTime(KeyValuePair<string, ActiveNode> node) {
        var process = GetMatchingChildProcess(node.Key);
        if (process == null) {
            return TimeSpan.Zero;
        }
        return DateTime.UtcNow - process.StartTime;
    }

    private ChildProcess GetMatchingChildProcess(string uri) {
        lock (_processes) {
            return _processes.FirstOrDefault(process => process.Uri == uri);
        }
    }

    /// <summary>
    /// Only marks the worker; UpdateProcesses later calls TryRemoveRetiringWorker, which
    /// disconnects it.
    /// </summary>
    private void RetireWorker(ChildProcess worker, string reason) {
        if (worker == null) {
            return;
        }
        _logger.LogDebug("Preparing to retire worker pid {pid}, reason: {reason}", worker.Handle.Id, reason);
        worker.State = ProcessState.Retiring;
        worker.RetireTime = DateTime.UtcNow;
    }

    /// <summary>
    /// Waits up to 30 minutes for loaded media to be unloaded and up to 24 hours for running or
    /// waiting operations, then retires the worker anyway. UpdateProcesses calls this only after it
    /// has found the worker connected.
    /// </summary>
    private void TryRemoveRetiringWorker(ChildProcess? worker) {
        if (worker == null || worker.State != ProcessState.Retiring) {
            return;
        }
        var sinceRetirement = DateTime.UtcNow - worker.RetireTime;
        var node = GetConnectedLocalNodes().FirstOrDefault(node => node.Key == worker.Uri);
        if (node.Value.LoadedMedia.Any() && sinceRetirement < TimeSpan.FromMinutes(30)) {
            _logger.LogDebug("Waiting for {pid} to unload {count} media before retiring", 
                worker.Handle.Id, 
                node.Value.LoadedMedia.Count());
            return;
        }
        var operations = GetOperations(worker.Uri);
        if (operations.Any(op => op.Status == OperationStatusRunning || op.Status == OperationStatusWaiting)) {
            if (sinceRetirement < TimeSpan.FromHours(24)) {
                _logger.LogDebug("Waiting for {pid} to finish {count} operations before retiring", 
                    worker.Handle.Id, 
                    operations.Count());
                return;
            }
             
            _logger.LogWarning("Worker {pid} forced overdue retirement with {count} running/waiting operations", 
                worker.Handle.Id, 
                operations.Count()
                );            
        }
        
        // Once the process is gone, the missing-process branch of UpdateProcesses removes it and
        // counts it in _retiredWorkers.
        worker.State = ProcessState.Retired;
        _logger.LogDebug("Retired worker {pid}", worker.Handle.Id);
        DisconnectWorker(worker);
    }

    /// <summary>
    /// Returns once the minimum number of local nodes is active, the timeout passes or cancellation
    /// is requested. It returns silently on timeout, and a node change wakes each wait early.
    /// </summary>
    public async Task WaitForReady(int timeout = 30000) {
        var sw = new Stopwatch();
        sw.Start();
        while (!_cancellationSource.IsCancellationRequested && sw.ElapsedMilliseconds < timeout) {
            if (GetActiveLocalNodes().Count() >= _minimumLocalWorkerCount) {
                return;
            }
            await SemaphoreWaitAsync(timeout, _cancellationSource.Token);
        }
    }

    /// <summary>
    /// Unlike GetActiveLocalNodes, this matches tracked processes in any state.
    /// </summary>
    public IEnumerable<KeyValuePair<string, ActiveNode>> GetConnectedLocalNodes() {
        lock (_processes) {
            return _loadBalanceNodes.GetActiveNodes().Where(node => _processes.Exists(p => p.Uri == node.Key)).ToList();
        }
    }

    private IEnumerable<OperationDto> GetOperations(string uri) {
        var operations = _operationScheduler.GetAllOperations();
        return operations.Where(op => op.ProcessingHost == uri);
    }

    /// <summary>
    /// Remote nodes are active nodes with no local process; per-worker stats cover only connected
    /// local nodes.
    /// </summary>
    public Stats GetStats() {
        var workerStats = new List<WorkerStats>();
        var connectedNodes = GetConnectedLocalNodes();
        IEnumerable<KeyValuePair<string, ActiveNode>> remoteNodes;
        lock (_processes) {
            remoteNodes = _loadBalanceNodes.GetActiveNodes().Where(node => 
                !_processes.Any(p => p.Uri == node.Key)).ToList();
        }
        
        foreach (var node in connectedNodes) {
            var process = GetMatchingChildProcess(node.Key);
            var stat = new WorkerStats {
                Uri = node.Key,
                StartTime = process.StartTime,
                State = process.State,
                Port = process.Port,
                ProcessId = process.Handle.Id,
                LoadedMedia = node.Value.LoadedMedia,
                Operations = GetOperations(node.Key)
            };
            workerStats.Add(stat);
        }

        var ops = _operationScheduler.GetAllOperations();
        
        return new Stats {
            FailedWorkers = _failedWorkers,
            RetiredWorkers = _retiredWorkers,
            FinishedOperations = _operationScheduler.FinishedOperations(), 
            RunningOperations = _operationScheduler.RunningOperations(), 
            WaitingOperations = _operationScheduler.WaitingOperations(), 
            FailedOperations = _operationScheduler.FailedOperations(), 
            CancelledOperations = _operationScheduler.CancelledOperations(),
            Workers = workerStats,
            RemoteNodes = remoteNodes,
            Operations = ops
        };
    }

    /// <summary>
    /// Each pass first prunes and retires workers through UpdateProcesses. Below the minimum, it
    /// starts one worker and loops again with no pause, or after 1 s on failure. It adds a worker
    /// when none is idle and the count is under the maximum. It retires one when more than one is
    /// idle and the count is above the minimum, so one idle spare stays.
    /// </summary>
    private async Task LocalProcessMonitor() {
        while (!_cancellationSource.IsCancellationRequested) {
            UpdateProcesses();
            var activeNodes = GetActiveLocalNodes();
            
            var nodeCount = activeNodes.Count();
            if (nodeCount < _minimumLocalWorkerCount) {
                try {
                    await StartLocalWorker();
                } catch (Exception) {
                    await Task.Delay(1000, _cancellationSource.Token);
                }
                continue;
            }
            var idleNodes = activeNodes.Where(node => GetLoadFactor(node) == 0);
            if (!idleNodes.Any() && nodeCount < _maximumLocalWorkerCount) {
                try {
                    await StartLocalWorker();
                } catch (Exception e) {
                    _logger.LogError(e, "Failed to start additional local worker");
                }
            } else if (idleNodes.Count() > 1 && nodeCount > _minimumLocalWorkerCount) {
                // Find the oldest idle node
                var node = idleNodes.OrderBy(GetUpTime).Last();
                var workerToRetire = GetMatchingChildProcess(node.Key);
                RetireWorker(workerToRetire, "idle");
            }
           
            // Node events can end this pause early.
            await SemaphoreWaitAsync((int)CheckInterval.TotalMilliseconds, _cancellationSource.Token);
        }
        Dispose();
    }

    /// <summary>
    /// A failed disconnect is only logged at debug level.
    /// </summary>
    private void DisconnectWorker(ChildProcess worker) {
        try {
            _loadBalancingConnector.DisconnectWorker(worker.Uri);
        } catch (Exception e) {
            _logger.LogDebug(e, "Failed to disconnect worker process {host} {pid}", worker.Uri, worker.Handle.Id);
        }
    }

    /// <summary>
    /// A Retired worker counts as retired; any other state counts as failed and has its scheduler
    /// resources for that URI released.
    /// </summary>
    private void RemoveProcess(ChildProcess process) {
        var oldState = process.State;
        
        if (oldState == ProcessState.Retired) {
            _retiredWorkers++;
        } else {
            _failedWorkers++;
            _operationScheduler.ReleaseWorkerResources(process.Uri);
        }

        lock (_processes) {
            _processes.Remove(process);
        }
        process.Dispose();
        
    }

    /// <summary>
    /// Iterates a copy because RemoveProcess changes the list.
    /// </summary>
    private void UpdateProcesses() {
        foreach (var worker in _processes.ToList()) {
            try {
                // GetProcessById throws ArgumentException when no process with that id is running,
                // so this checks whether the worker is alive. The extra handle is disposed at
                // once.
                using var _ = Process.GetProcessById(worker.Handle.Id);                
            } catch (ArgumentException) {
                if (worker.State == ProcessState.Retired) {
                    _logger.LogDebug("Worker {pid} stopped normally", worker.Handle.Id);
                } else {
                    _logger.LogError("Worker {pid} stopped unexpectedly", worker.Handle.Id);
                    DisconnectWorker(worker);
                }
                RemoveProcess(worker);
                continue;
            }
            if (worker.State == ProcessState.Retired) {
                continue;
            }
            // Check if process is connected
            var connectedNodes = GetConnectedLocalNodes();
            var node = connectedNodes.Where(pair => pair.Key == worker.Uri);
            if (!node.Any()) {
                _logger.LogWarning("Stopping disconnected worker {pid}", worker.Handle.Id);
                try {
                    worker.Handle.Kill();
                } catch (Exception e) {
                    _logger.LogDebug(e, "Failed to stop worker: {@e}", e);
                } finally {
                    RemoveProcess(worker);
                }
                continue;
            }
            if (worker.State == ProcessState.Retiring) {
                TryRemoveRetiringWorker(worker);
                continue;
            }
            // For example, MaxLifetime 3600 marks a worker Retiring after one hour; later passes
            // handle it in the Retiring branch.
            var uptime = DateTime.UtcNow - worker.StartTime;
            if (uptime > _maximumWorkerUptime) {
                RetireWorker(worker, "uptime");
            }
        }
    }

    private async Task StartLocalWorker() {
        if (_mainNodeUri == null) {
            await GetMainNodeUri();
        }
        // Binding loopback port 0 makes the OS pick a free port. The listener is stopped so the
        // child can bind that port.
        using var listener = CreateListener();
        var workerPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var nodeString = $"localhost:{workerPort}";
        var workerUri = $"http://localhost:{workerPort}";
        var process = CreateProcess(workerUri);
        var started = process.Start();
        // Throws so the monitor's catch handles the failure.
        if (!started || process.HasExited) {
            _logger.LogError("Failed to start local worker pid {pid} port {port}", process.Id, workerPort);
            process.Dispose();
            throw new Exception("Failed to start local worker");
        }
        // Prepare child process information
        var worker = new ChildProcess(workerPort, process);
        // The worker is added before connecting so its URI matches in the node lookups.
        lock (_processes) {
            _processes.Add(worker);
        }
        // Connect to the worker
        var node = new LoadBalanceSettings.Node(nodeString, workerPort, workerUri);
        _loadBalancingConnector.ConnectWithWorker(node, true);

        // Wait until it's connected
        var sw = new Stopwatch();
        sw.Start();
        // Polls for up to 30 s. If the worker never connects it stays Starting and is only logged
        // here.
        while (sw.Elapsed.TotalSeconds < 30) {
            var connected = _loadBalanceNodes.GetActiveNodes().Any(node => node.Key == workerUri);
            if (connected) {
                worker.State = ProcessState.Active;
                break;
            }
            await SemaphoreWaitAsync(1000, _cancellationSource.Token);            
        }
        if (worker.State != ProcessState.Active) {
            _logger.LogError("Worker failed to connect pid {pid} port {port}", process.Id, workerPort);
        }
    }

    private TcpListener CreateListener() {
        var listener = new TcpListener(new IPEndPoint(IPAddress.Loopback, 0));
        listener.Start();
        return listener;
    }

    private Process CreateProcess(string workerUri) {
        var osSuffix = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? ".exe" : "";
        var executablePath =
            Path.Join(
                Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location),
                "StanzaService" + osSuffix);
        var parameters = "--workerUri " + workerUri + 
                         " --mainUri " + _mainNodeUri.ToString().TrimEnd('/');
        var startInfo = new ProcessStartInfo(executablePath, parameters) {
            WorkingDirectory = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location),
            UseShellExecute = false,
            RedirectStandardOutput = false,
            RedirectStandardError = false,
        };
        var process = new Process {
            StartInfo = startInfo
        };
        return process;
    }
    
    /// <summary>
    /// One spawned worker. Uri comes from the port, and State and RetireTime are changed by the
    /// manager as the worker moves through its life.
    /// </summary>
    public class ChildProcess : IDisposable {
        public readonly int Port;
        public readonly Process Handle;
        public readonly DateTime StartTime;
        public DateTime RetireTime;
        public readonly string Uri;
        public ProcessState State;
        
        public ChildProcess(int port, Process handle) {
            Port = port;
            StartTime = DateTime.UtcNow;
            Handle = handle;
            Uri = $"http://localhost:{port}";
            State = ProcessState.Starting;
        }

        /// <summary>
        /// Releases only the Process handle; it does not stop the process.
        /// </summary>
        public void Dispose() {
            Handle.Dispose();
        }
    }
}
