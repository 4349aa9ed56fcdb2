/*
 * Tracks long-running operations in memory, keyed by processing host and then project, and sends
 * each new operation to a node chosen by load and by the media it has loaded. One lock object
 * guards that nested dictionary; queries return DTO arrays built under it, and each add or update
 * is followed by a broadcast of the whole list. Status, progress, results and errors arrive
 * through the public methods and are passed on to clients through the notificator; on non-main
 * roles, results and appended programs go to the parent node instead of the database. A per-host
 * queue and lock table grant exclusive host resources to one requester at a time, and child
 * processes forward those requests to their parent. An hourly timer prunes old entries.
 */
using Obratia.Stanza.Converters;
using Obratia.Stanza.Converters.Workflow;
using Obratia.Stanza.LongRunningOperations.Operations;
using Obratia.Stanza.ManagerModel;
using Obratia.Stanza.Persistence;
using Obratia.Stanza.Settings;
using Obratia.Stanza.SignalR;
using Obratia.Stanza.SignalR.Dto;
using Obratia.Stanza.TtmlWrapperProvisioning;
using Obratia.Stanza.UndoRedo;
using Obratia.Stanza.Ttml;
using Obratia.Stanza.Validation;
using Obratia.Glimpse.Core;
using System.Collections.Concurrent;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Obratia.Stanza.Utils;
using Timer = System.Timers.Timer;

namespace Obratia.Stanza.LongRunningOperations;

public class LongRunningOperationsScheduler : ILongRunningOperationsScheduler
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILongRunningOperationsNotificator _longRunningOperationsNotificator;
    private readonly IOptionsMonitor<LongRunningOperationsSettings> _longOperationsConfig;
    private readonly ILogger<LongRunningOperationsScheduler> _logger;
    private readonly ILongRunningOperationLocalQueue _operationsLocalQueue;
    private readonly ITtmlWrapperProvider _ttmlWrapperProvider;
    private readonly IHubContext<ProjectHub, IUpdatesClient> _projectHubContext;
    private readonly IPhysicalPathResolver _physicalPathResolver;
    private readonly ILoadBalanceNodes _loadBalanceNodes;
    private readonly LoadBalanceSettings _loadBalanceSettings;
    private readonly WorkersSettings _workersSettings;
    /// <summary>
    /// Elapsed is raised on a thread-pool thread, which is why TryRemoveOldOperations takes
    /// _syncObject.
    /// </summary>
    private readonly Timer _cleanupTimer;
    /// <summary>
    /// These counters only rise, through Interlocked.Increment, and are never reset here.
    /// </summary>
    private int _failedOperations = 0;
    private int _cancelledOperations = 0;
    private int _finishedOperations = 0;
    private readonly bool _isChildProcess;
    /// <summary>
    /// Maps host key to project id to operation list, seeded with an empty localhost entry. Every
    /// read and write of it below happens under _syncObject.
    /// </summary>
    private readonly Dictionary<string/*worker/node identifier*/, Dictionary<Guid/*project id*/, List<Operation>>> _globalOperationsDictionary
        = new(){{"localhost", new Dictionary<Guid, List<Operation>>()}};
    private readonly object _syncObject = new();

    // started as a static, but need parent node resource queue to be singleton for tests
    private readonly ConcurrentDictionary<string, ConcurrentQueue<OperationDto>> _globalResourceQueue = new();

    // resource locks are singletons because we might be in-process, but they still may be separate managers
    private readonly ConcurrentDictionary<string, string> _globalResourceLocks = new();

    public LongRunningOperationsScheduler(IServiceProvider serviceProvider,
        IOptionsMonitor<LongRunningOperationsSettings> longOperationsConfig,
        ILongRunningOperationsNotificator longRunningOperationsNotificator,
        ILogger<LongRunningOperationsScheduler> logger,
        ILongRunningOperationLocalQueue operationsLocalQueue, 
        ITtmlWrapperProvider ttmlWrapperProvider, 
        IHubContext<ProjectHub, IUpdatesClient> projectHubContext,
        IPhysicalPathResolver physicalPathResolver, 
        ILoadBalanceNodes loadBalanceNodes,
        LoadBalanceSettings loadBalanceSettings,
        WorkersSettings workersSettings,
        bool isChildProcess)
    {
        _serviceProvider = serviceProvider;
        _longOperationsConfig = longOperationsConfig;
        _longRunningOperationsNotificator = longRunningOperationsNotificator;
        _logger = logger;
        _operationsLocalQueue = operationsLocalQueue;
        _ttmlWrapperProvider = ttmlWrapperProvider;
        _projectHubContext = projectHubContext;
        _physicalPathResolver = physicalPathResolver;
        _loadBalanceNodes = loadBalanceNodes;
        _isChildProcess = isChildProcess;
        _loadBalanceSettings = loadBalanceSettings;
        _workersSettings = workersSettings;

        // The first prune runs an hour after construction.
        _cleanupTimer = new Timer(TimeSpan.FromHours(1));
        _cleanupTimer.Elapsed += (_, _) => TryRemoveOldOperations();
        _cleanupTimer.Start();
    }

    /// <summary>
    /// OperationDto carries status as text, so these cached names are compared against it.
    /// </summary>
    private static readonly string OperationStatusRunning = OperationStatus.Running.ToString();
    private static readonly string OperationStatusWaiting = OperationStatus.Waiting.ToString();

    /// <summary>
    /// Counts over a DTO snapshot, so the number can be stale as soon as it is returned.
    /// </summary>
    public int RunningOperations()
    {
        return GetAllOperations().Where(op => op.Status == OperationStatusRunning).Count();
    }

    public int WaitingOperations()
    {
        return GetAllOperations().Where(op => op.Status == OperationStatusWaiting).Count();
    }

    public int FailedOperations()
    {
        return _failedOperations;
    }

    public int CancelledOperations()
    {
        return _cancelledOperations;
    }

    public int FinishedOperations()
    {
        return _finishedOperations;
    }

    /// <summary>
    /// Throws UriFormatException for a relative or malformed string. Loopback covers the name
    /// localhost and loopback addresses.
    /// </summary>
    private bool IsLocalhost(string uri)
    {
        Uri uri2 = new Uri(uri);
        return uri2.IsLoopback;
    }

    /// <summary>
    /// Returns the node URI and its connection id, or ("localhost", "") when no node qualifies;
    /// EnqueueOperation treats the empty connection id as no worker. It waits for the process
    /// manager and then polls the node list once a second for up to 30 seconds while that list is
    /// empty.
    /// </summary>
    private async Task<(string, string)> GetProcessingHostWithConnectionId(Operation operation, bool requiresLocalHost)
    {
        (string, string) processingHost = ("localhost", string.Empty);
        using IServiceScope scope = _serviceProvider.CreateScope();
        IProcessIsolationManager processManager = scope.ServiceProvider.GetService<IProcessIsolationManager>();
        // The process manager is given 30000 to become ready before the nodes are read.
        await processManager.WaitForReady(30000);
        Dictionary<string, string> nodes = _loadBalanceNodes.GetNodesConnectionIds();
        Stopwatch sw = new Stopwatch();
        sw.Start();
        while (sw.Elapsed < TimeSpan.FromSeconds(30.0) && nodes.Count == 0)
        {
            await Task.Delay(1000);
            nodes = _loadBalanceNodes.GetNodesConnectionIds();
        }

        _logger.LogDebug("There are {count} available nodes.", nodes.Count);
        List<(string nodeUri, string nodeConnectionId, int opCnt)> all = new List<(string, string, int)>();
        // Load counts read the operations dictionary, so candidates are built under _syncObject.
        lock (_syncObject)
        {
            foreach (KeyValuePair<string, string> node in nodes)
            {
                // Operations whose media is local may only run on a loopback node.
                if (requiresLocalHost && !IsLocalhost(node.Key))
                {
                    continue;
                }

                // The active-node check is skipped when just one node is known, so a lone node is
                // used even if it is not marked active.
                if (nodes.Count > 1 && !processManager.IsActiveNode(node.Key))
                {
                    _logger.LogDebug("Ignore {node} is not active", node.Key);
                    continue;
                }

                // A worker never chooses the main node's redirect URI.
                if (_loadBalanceSettings.Role == LoadBalanceSettings.RoleType.Worker)
                {
                    if (node.Key == _loadBalanceSettings.MainNode.RedirectUri)
                    {
                        continue;
                    }
                }
                else if (_workersSettings.MaxCount == 0)
                {
                    // only processing on worker nodes
                    if (!requiresLocalHost && IsLocalhost(node.Key))
                    {
                        // With MaxCount 0 on a non-worker role, work without local media skips
                        // loopback nodes, while local-media work can still run on them.
                        continue;
                    }
                }

                // Load is the number of Waiting or Running operations tracked for that node; a
                // node with no entry counts as 0.
                int count = 0;
                Dictionary<Guid, List<Operation>> operationsByProject;
                if (_globalOperationsDictionary.TryGetValue(node.Key, out operationsByProject))
                {
                    count = operationsByProject
                        .SelectMany(x => x.Value)
                        .Where(y => y.Status == OperationStatus.Waiting || y.Status == OperationStatus.Running)
                        .Count();
                }

                all.Add((node.Key, node.Value, count));
            }
        }
        
        (string, string, int) selectedNode = all
            .OrderBy(x => x.opCnt)
            .FirstOrDefault();
        
        // If we have media, and the media is loaded on a node, that node wins
        var media = GetOperationMedia(operation);
        // The default pick is the least loaded node, taking the first in list order on ties. The
        // media check can override it: only idle nodes are examined, and the first one that has
        // the path loaded, as given or after resolving, wins. For example, if A has 2 operations
        // and B and C have none, B is picked unless C has the media loaded. The connection id then
        // comes from ExportHubWorkerConnectionId.
        if (media != default)
        {
            bool found = false;
            foreach (var node in all)
            {
                if (node.opCnt <= 0)
                {
                    // The node's loaded media is read from the active-node list, not from the
                    // connection map.
                    var me = _loadBalanceNodes.GetActiveNodes().FirstOrDefault(no => no.Key == node.Item1);

                    if (me.Value.LoadedMedia.Any(lm =>
                            media == lm.Path || media == _physicalPathResolver.ResolvePath(lm.Path).Path))
                    {
                        _logger.LogDebug("Delegate to {node} with {media} loaded", me.Key, media);
                        selectedNode = (me.Key, me.Value.ExportHubWorkerConnectionId, 0);
                        found = true;
                        break;
                    }
                }
            }

            if (!found)
            {
                _logger.LogDebug("No idle node has {media} loaded", media);
            }
        }

        // An empty candidate list leaves Item1 null, so the localhost fallback with an empty
        // connection id is returned.
        if (string.IsNullOrEmpty(selectedNode.Item1))
        {
            return processingHost;
        }

        processingHost = (selectedNode.Item1, selectedNode.Item2);
        return processingHost;
    }


    /// <summary>
    /// Stores the operation under its current ProcessingHost and ProjectId, creating missing
    /// levels. When an entry with the same Id exists, the list is rebuilt without it and the new
    /// object is appended at the end, so list order changes on every update. An entry filed under a
    /// different host is not looked for.
    /// </summary>
    private async Task AddOrUpdateOperation(Operation operation)
    {
        lock (_syncObject)

        {
            if (_globalOperationsDictionary.TryGetValue(operation.ProcessingHost, out var opsByProj))
            {
                if (opsByProj.TryGetValue(operation.ProjectId, out var currOps))
                {
                    if (currOps.Any(x => x.Id == operation.Id))
                    {
                        // Update
                        opsByProj[operation.ProjectId] = currOps.Where(runningOperation =>
                        {
                            return runningOperation.Id != operation.Id;
                        }).Append(operation).ToList();
                    }
                    else
                    {
                        // Add
                        opsByProj[operation.ProjectId].Add(operation);
                    }
                }
                else
                {
                    opsByProj.Add(operation.ProjectId, new List<Operation>()
                        {operation});
                }
            }
            else
            {
                _globalOperationsDictionary.Add(operation.ProcessingHost,
                    new Dictionary<Guid, List<Operation>>()
                    {
                        {
                            operation.ProjectId, new List<Operation>() {operation}
                        }
                    });
            }
        }

        // Awaiting inside a lock is not allowed, so the broadcast of the whole list runs after it.
        await _longRunningOperationsNotificator.UpdateOperationsList(GetAllOperations());
    }

    /// <summary>
    /// Drops non-export operations that finished more than an hour ago. When DeleteAfter is
    /// positive, it also drops any operation, export or not and in any status, last modified longer
    /// ago than that. For example, with DeleteAfter at 30 minutes, a Running operation untouched
    /// for 40 minutes is removed. Empty project lists stay, and no broadcast follows.
    /// </summary>
    private void TryRemoveOldOperations()
    {
        lock (_syncObject)
        {
            foreach (var inner in _globalOperationsDictionary.Values)
            {
                foreach (var lst in inner.Values)
                {
                    lst.RemoveAll(operation =>
                        !operation.IsExportOperation && 
                        operation.Status is OperationStatus.Finished
                        && DateTime.Now - operation.DateModified > TimeSpan.FromHours(1));

                    if (_longOperationsConfig.CurrentValue.DeleteAfter > TimeSpan.Zero)
                    {
                        lst.RemoveAll(operation =>
                            DateTime.Now - operation.DateModified >
                            _longOperationsConfig.CurrentValue.DeleteAfter);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Resolves the output path, chooses a host, records the operation, then sends it to that
    /// host's connection. If naming or host selection fails, the operation is still recorded and
    /// then marked failed, so clients see it with its error.
    /// </summary>
    public async Task EnqueueOperation(Operation operation)
    {
        try
        {
            operation.SetUniqueFilename(GetFilenameForOperation(operation));
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Exception {message} setting filename for {OperationId}", e.Message, operation.Id);
            await AddOrUpdateOperation(operation);
            await SetOperationError(operation.Id, e.Message);
            return;
        }

        // Local media forces a loopback node.
        var resourceIntensive = RequiresLocalhost(operation);
        var processingHost = await GetProcessingHostWithConnectionId(operation, resourceIntensive);
        if (string.IsNullOrEmpty(processingHost.Item2))
        {
            _logger.LogError("No workers available to run operation {type} {OperationId}", operation.Type, operation.Id);
            await AddOrUpdateOperation(operation);
            await SetOperationError(operation.Id, "No workers available to run operation");
            return;
        }

        // The host is set before recording, so the entry lands under the chosen node's key.
        operation.UpdateProcessingHost(processingHost.Item1);
        await AddOrUpdateOperation(operation);
        _logger.LogInformation("New {type} operation: {OperationId}. Processing host: {host}", operation.Type, operation.Id, processingHost.Item1);   
        await _longRunningOperationsNotificator.EnqueueOperationRemote(operation, processingHost.Item2);
    }

    /// <summary>
    /// Unknown ids are ignored. Running sends a start notice, Finished forces progress to 100 and
    /// is counted, and Failed is counted; Waiting only stores the status. Any other value throws
    /// before anything is stored.
    /// </summary>
    public async Task UpdateOperationStatus(Guid operationId, OperationStatus operationStatus)
    {
        Operation? operation = GetFullOperation(operationId);
        if (operation == null)
        {
            return;
        }

        switch (operationStatus)
        {
            case OperationStatus.Running:
                await _longRunningOperationsNotificator.NotifyOperationStarted(OperationDto.ToDto(operation));
                break;
            case OperationStatus.Finished:
                await _longRunningOperationsNotificator.ReportOperationProgress(100, operationId);
                UpdateOperationProgress(operationId, 100);
                Interlocked.Increment(ref _finishedOperations);
                break;
            case OperationStatus.Failed:
                Interlocked.Increment(ref _failedOperations);
                break;
            case OperationStatus.Waiting:
                break;
            default:
                throw new ArgumentOutOfRangeException($"{nameof(operationStatus)}",
                    $"Operation came with unknown process status");
        }

        // Stored after the notifications above, so the Running notice carries a DTO built before
        // the status changed.
        operation.UpdateOperationStatus(operationStatus);
        await AddOrUpdateOperation(operation);
    }

    /// <summary>
    /// The failure counter rises only when the status is not already Failed, so repeated errors for
    /// one operation count once. Locking the operation keeps that check and the update together.
    /// The error goes to the given client group, or to the project's file-updates group when none
    /// is given.
    /// </summary>
    public async Task SetOperationError(Guid operationId, string errorMessage, string? clientGroup = null)
    {
        Operation? operation = GetFullOperation(operationId);
        if (operation == null)
        {
            return;
        }

        lock (operation)
        {
            if (operation.Status != OperationStatus.Failed)
            {
                Interlocked.Increment(ref _failedOperations);
            }

            operation.UpdateOperationError(errorMessage);
        }

        await AddOrUpdateOperation(operation);
        await this._longRunningOperationsNotificator.SetProjectException(errorMessage, operationId,
            string.IsNullOrEmpty(clientGroup) ? $"file-updates-{operation.ProjectId}" : clientGroup);
    }

    /// <summary>
    /// Stores the result first. On any non-main role it forwards the result to the parent and marks
    /// the operation finished locally, with no database work. On the main node, non-export results
    /// go to the database and export operations are submitted to the workflow service; a submission
    /// error marks the operation failed instead of finished.
    /// </summary>
    public async Task UpdateOperationResult(Guid operationId, OperationResult operationResult, bool forwarded)
    {
        Operation? operation = GetFullOperation(operationId);
        if (operation == null)
        {
            return;
        }

        operation.UpdateOperationResult(operationResult);
        if (_loadBalanceSettings.Role != LoadBalanceSettings.RoleType.Main)
        {
            _logger.LogDebug("Worker {host} SendOperationResult to parent node", operation.ProcessingHost);
            await _longRunningOperationsNotificator.SendOperationResult(operationId, operationResult);
            await UpdateOperationStatus(operationId, OperationStatus.Finished);
            return;
        }

        _logger.LogInformation("Operation id: {OperationId} completed successfully on {host}. Update operation result.", operationId, operation.ProcessingHost);

        if (operationResult is NonExportOperationResult nonExportOperationResult)
        {
            await UpdateDbNonExportOperationResult(operationId, nonExportOperationResult);   
        }

        // The scope lives only for the submission call.
        if (operation.IsExportOperation)
        {
            using var scope = _serviceProvider.CreateScope();
            var submit = scope.ServiceProvider.GetRequiredService<IVantageWorkflowSubmit>();
            try
            {
                await submit.SubmitOperationResult(operation);   
            }
            catch (Exception e)
            {
                await SetOperationError(operation.Id, e.Message);
                return;
            }
        }

        await UpdateOperationStatus(operationId, OperationStatus.Finished);
    }

    /// <summary>
    /// On non-main roles the chunk is forwarded to the main node. On main, the paragraphs are
    /// appended to the program's TTML and saved, with the undo state pushed only when first is
    /// true, capturing the text before the first chunk. Clients then get a patch or the full
    /// program, and only the appended paragraphs are validated.
    /// </summary>
    public async Task AppendProgram(Guid programId, string toAppend, bool first, bool last)
    {
        if (_loadBalanceSettings.Role != LoadBalanceSettings.RoleType.Main)
        {
            _logger.LogDebug("Send AppendProgram to main node");
            await _longRunningOperationsNotificator.NotifyProgramAppended(programId, toAppend, first, last);
            return;
        }

        // We're on main node, update the database. 
        using var scope = _serviceProvider.CreateScope();
        using StanzaDbContext dbContext = scope.ServiceProvider.GetRequiredService<StanzaDbContext>();
        IUndoRedoProvider undoRedoProvider = scope.ServiceProvider.GetRequiredService<IUndoRedoProvider>();
        // FindAsync gives null for a missing id; both missing cases throw ArgumentNullException
        // naming the id.
        Program program = await dbContext.Programs.FindAsync(programId);
        if (program == null)
            throw new ArgumentNullException(nameof(program), $"Cannot find program with specific id {programId}");

        Project? project = await dbContext.Projects.FindAsync(program.ProjectId);
        if (project == null)
            throw new ArgumentNullException(nameof(project), $"Cannot find project with specific id {program.ProjectId}");

        // Captured before any change so the undo push and the forward patch both start from it.
        var oldTtml = program.Ttml;
        if (first) //first paragraph append
        {
            await undoRedoProvider.PushCurrentState(UndoRedoOperationKind.AddTranscribedCaption, program, oldTtml);
        }

        TtmlWrapper wrapper = new TtmlWrapper(program.Document, oldTtml);
        TtmlWrapper toAppendWrapper = new TtmlWrapper(toAppend);
        IEnumerable<ParagraphId> ids = wrapper.AddParagraphRange(toAppendWrapper.ParagraphWrappers);

        project.Updated = DateTime.UtcNow;

        await dbContext.SaveChangesRetryAsync(_logger);

        // Read back from the program after saving, as the patch target.
        string? newTtml = program.Ttml;
        var patch = undoRedoProvider.MakeForwardPatch(oldTtml, newTtml);
        // A patch whose text does not start with the "@@" hunk header falls back to sending the
        // whole program.
        if (patch.StartsWith("@@"))
        {
            await _longRunningOperationsNotificator.NotifyProgramPatched(
                new ProgramPatchDto(program.Id, newTtml, patch), project.Id);
        }
        else
        {
            await _longRunningOperationsNotificator.NotifyProgramUpdated(
                ProgramDto.FromProgramAndTtml(program, newTtml));
        }

        // Results go to the program's group in batches of 500; 1234 results go out as 500, 500 and
        // 234.
        IEnumerable<ValidationErrors> errors = TtmlValidation.Validate(ids, wrapper, project.Configuration);
        foreach (ValidationErrors[] chunk in errors.Chunk(500))
        {
            await _projectHubContext.Clients.Groups($"program-updates-{program.ProjectId}-{program.Id}")
                .NotifyCaptionBatchValidated(chunk);
        }
    }

    /// <summary>
    /// Unknown ids are ignored, and speech-to-text and local translator results return early. Of
    /// the rest, only ExtractEmbedCC and AutoTimeStamp are mapped to an undo kind, and any other
    /// type throws before the database is touched.
    /// </summary>
    public async Task UpdateDbNonExportOperationResult(Guid operationId, NonExportOperationResult operationResult)
    {
        Operation? operation = GetFullOperation(operationId);
        if (operation == null)
        {
            return;
        }

        if (operation.Type is OperationType.SpeechToText
            or OperationType.LocalSpeechToText
            or OperationType.LocalTranslator)
        {
            return;
        }

        using var scope = _serviceProvider.CreateScope();
        using StanzaDbContext dbContext = scope.ServiceProvider.GetRequiredService<StanzaDbContext>();
        IUndoRedoProvider undoRedoProvider = scope.ServiceProvider.GetRequiredService<IUndoRedoProvider>();
        Project? project = await dbContext.Projects.FindAsync(operationResult.ProjectId);
        if (project == null)
            throw new ArgumentNullException(nameof(project), $"Cannot find project with specific id {operationResult.ProjectId}");

        Program? program = await dbContext.Programs.FindAsync(operationResult.Program.Id);
        if (program == null)
            throw new ArgumentNullException(nameof(program), $"Cannot find program with specific id {operationResult.Program.Id}");

        UndoRedoOperationKind undoRedoOperationKind = operation.Type switch
        {
            OperationType.ExtractEmbedCC => UndoRedoOperationKind.ExtractEmbeddedCaptions,
            OperationType.AutoTimeStamp => UndoRedoOperationKind.AutoTimeStamp,
            _ => throw new ArgumentOutOfRangeException($"{nameof(operation)}", $"Unknown operation")
        };

        // The new TTML goes to the undo provider with its kind before the project timestamp is set
        // and the changes are saved.
        await undoRedoProvider.Update(undoRedoOperationKind, program, operationResult.Program.Ttml);
        project.Updated = DateTime.UtcNow;
        await dbContext.SaveChangesRetryAsync(_logger);

        // Unlike AppendProgram, clients always get the whole program here.
        await _longRunningOperationsNotificator.NotifyProgramUpdated(ProgramDto.FromProgram(program));

        TtmlWrapper wrapper = new TtmlWrapper(program.Document);

        // Every paragraph is validated, not just the changed ones.
        IEnumerable<ValidationErrors> errors = TtmlValidation.ValidateAll(wrapper, project.Configuration);
        foreach (ValidationErrors[] chunk in errors.Chunk(500))
        {
            await _projectHubContext.Clients.Groups($"program-updates-{program.ProjectId}-{program.Id}")
                .NotifyCaptionBatchValidated(chunk);
        }
    }

    /// <summary>
    /// Rebuilds an operation from its DTO. In a child process it is recorded and queued to run
    /// locally, without host selection; otherwise it goes through EnqueueOperation.
    /// </summary>
    public async Task RecreateOperation(SpecificOperationDto operationDto)
    {
        using var scope = _serviceProvider.CreateScope();
        ILongRunningOperationsReCreator? recreator = scope.ServiceProvider.GetService<ILongRunningOperationsReCreator>();
        if (recreator == null)
        {
            throw new NullReferenceException($"Cannot create LongRunningOperationReCreator service.");
        }

        Operation operation = recreator.RecreateOperationFromDto(operationDto);
        if (_isChildProcess)
        {
            await AddOrUpdateOperation(operation);
            _operationsLocalQueue.EnqueueOperationLocally(operation);
        }
        else
        {
            await EnqueueOperation(operation);
        }
    }

    /// <summary>
    /// In a child process, only operations running or queued locally are cancelled, and the
    /// gateway's result is returned; any other id succeeds with nothing done. On the parent, every
    /// call for a known id counts a cancel whatever the status, removes a matching request from the
    /// host's resource queue, and forwards the cancel to the processing host.
    /// </summary>
    public async Task<Result> CancelOperation(Guid operationId)
    {
        Operation? operation = GetFullOperation(operationId);
        if (operation == null)
        {
            return new Failure("operation not found");
        }
        if (_isChildProcess)
        {
            using var scope = _serviceProvider.CreateScope();
            ILongRunningOperationsGateway gateway = scope.ServiceProvider.GetService<ILongRunningOperationsGateway>();
            if (gateway.IsRunningOperation(operationId) || _operationsLocalQueue.HasOperation(operationId))
            {
                return gateway.CancelLocalOperation(operationId);
            }

            return new Success();
        }

        Interlocked.Increment(ref _cancelledOperations);

        // remove a queued but not executed resource exclusive op from the queue
        var parentExclusiveResourceHost = GetHost(operation.ProcessingHost);
        // Resource queues are keyed by host name only, not by the full processing URI.
        if (_globalResourceQueue.TryGetValue(parentExclusiveResourceHost, out var queue))
        {
            if (queue.Any(op => op.Id == operation.Id))
            {
                _logger.LogDebug("CancelOperation remove {id} from globalResourceQueue for {host}",
                    operation.Id, parentExclusiveResourceHost);
                // Rotates the queue once, re-enqueuing every entry except the cancelled one, so
                // the others keep their order. Holding _globalResourceLocks keeps
                // TryDequeueNextResourceRequest from granting mid-rotation.
                lock (_globalResourceLocks)
                {
                    int count = queue.Count;
                    for (int i = 0; i < count; i++)
                    {
                        if (queue.TryDequeue(out var queued) && queued.Id != operation.Id)
                        {
                            queue.Enqueue(queued);
                        }
                    }
                }
            }
        }
        
        await _longRunningOperationsNotificator.CancelOperationRemote(operation);
        return new Success();
    }

    /// <summary>
    /// Completes a remote cancel by deleting the entry and any export file it produced.
    /// </summary>
    public async Task FinishRemoteCancel(Guid operationId)
    {
        Operation operation = GetFullOperation(operationId);
        if (operation == null)
        {
            return;
        }
        await DeleteOperationResult(operationId, operation.ProjectId);
    }

    public IEnumerable<OperationDto> GetAllOperations()
    {
        lock (_syncObject)
        {
            // ToArray here to decouple query processing from main thread
            return _globalOperationsDictionary.Values.SelectMany(x => x.Values.SelectMany(y => y.Select(OperationDto.ToDto))).ToArray();
        }
    }

    public IEnumerable<OperationDto> GetOperationsForProject(Guid projectId)
    {
        lock (_syncObject)
        {
            // ToArray here to decouple query processing from main thread
            return _globalOperationsDictionary.Values.SelectMany(projectsDictionary =>
                    projectsDictionary.SelectMany(operationsList => operationsList.Value))
                .Where(operation => operation.ProjectId == projectId)
                .Select(OperationDto.ToDto)
                .ToArray();
        }
    }

    /// <summary>
    /// Removes the entry and, for an export result, its file; the main node also tells clients
    /// about the deletion. An unknown id still broadcasts the list and returns Success.
    /// </summary>
    public async Task<Result> DeleteOperationResult(Guid operationId, Guid projectId)
    {
        OperationDto[] successOperationsDto;

        lock (_syncObject)
        {
            Operation? operation = GetFullOperation(operationId);
            if (operation != null)
            {
                // Only export results carry a file path to delete.
                var result = operation.OperationResult as ExportOperationResult;
                if (result != null && File.Exists(result.FilePath))
                {
                    File.Delete(result.FilePath);
                }

                // Runs under the same lock as the lookup, so no other update can slip in between.
                _globalOperationsDictionary[operation.ProcessingHost][operation.ProjectId].Remove(operation);
                if (_loadBalanceSettings.Role == LoadBalanceSettings.RoleType.Main)
                {
                    _longRunningOperationsNotificator.DeleteOperationResult(OperationDto.ToDto(operation));
                }
            }
        }
            
        // The broadcast happens after the lock is released.
        successOperationsDto = GetAllOperations().ToArray();
        await _longRunningOperationsNotificator.UpdateOperationsList(successOperationsDto);
        return new Success();
    }

    /// <summary>
    /// Returns a download stream only when the result is an export result, and null otherwise or
    /// when the file is missing. FileStreamResult disposes the opened stream once it has been
    /// written.
    /// </summary>
    public FileStreamResult? GetResultStreamForOperation(Guid operationId)
    {
        lock (_syncObject)
        {
            Operation? operation = GetFullOperation(operationId);
            try
            {
                return operation is {
                    OperationResult: ExportOperationResult {
                        FilePath: var operationFilePath
                        , DownloadFileName: var operationDownloadFileName
                    }
                }
                    ? new FileStreamResult(System.IO.File.OpenRead(operationFilePath), "application/octet-stream")
                    {
                        FileDownloadName = operationDownloadFileName
                    }
                    : null;
            }
            catch (FileNotFoundException ex)
            {
                _logger.LogDebug("Cannot find operation result file for operation with id: {id}", operationId);
                return null;
            }
        }
    }
    
    /// <summary>
    /// Operations without media never need a loopback node; otherwise the answer depends on whether
    /// the media path resolves to a local path.
    /// </summary>
    private bool RequiresLocalhost(Operation operation)
    {
        var media = GetOperationMedia(operation);
        if (media == null)
        {
            return false;
        }

        return IsLocalFile(media);
    }

    /// <summary>
    /// Maps each operation subtype to the media path it reads, or to null. A subtype not listed
    /// here throws, which stops EnqueueOperation.
    /// </summary>
    private string? GetOperationMedia(Operation operation)
    {
        return
            operation switch
            {
                AutoTimeStamp opType => opType.VideoFile,
                LocalSpeechToText opType => opType.VideoFile,
                LocalTranslator => null,
                ExportAvid => null,
                ExportMcc _ => null,
                ExportCaptionFile _ => null,
                ExportEmbedCC opType => opType.Video.OriginalPath,
                ExportSubtitleFile => null,
                ExportSubtitleBurnIn opType => opType.SourceVideo.OriginalPath,
                ExportSubtitleOverlay => null,
                ExportTeletext opType => opType.Video.OriginalPath,
                ExportDvbTeletext opType => opType.Video.OriginalPath,
                ExportTtml => null,
                ExtractEmbededCaptions opType => opType.ProjectDto.VideoFile,
                SpeechToText opType => opType.ProjectDto.VideoFile,
                
                _ => throw new ArgumentOutOfRangeException(nameof(SpecificOperationDto), $"Failed to convert {nameof(Operation)} of unknown type: {operation}.")
            };
    }

    /// <summary>
    /// A path the resolver throws on counts as local, which sends the operation to a loopback node.
    /// </summary>
    private bool IsLocalFile(string filePath)
    {
        try
        {
            var resolved = _physicalPathResolver.ResolvePath(filePath);
            return resolved is LocalPath;
        }
        catch (Exception)
        {
            // something might live in the future!
            return true;
        }
    }
    
    public async Task OperationCompleted(Guid operationId)
    {
        // We're assuming that any notification is meant for all projects updates.
        await this._longRunningOperationsNotificator.NotifyOperationCompleted(operationId);
    }
    
    public async Task OtherOperationIsRunning(string type, string callerId)
    {
        // We're assuming that any notification is meant for all projects updates.
        await this._longRunningOperationsNotificator.NotifyOtherOperationIsRunning(type, callerId);
    }

    public async Task ReportOperationProgress(Guid operationId, float progress)
    {
        UpdateOperationProgress(operationId, progress);
        await this._longRunningOperationsNotificator.ReportOperationProgress(progress, operationId);
    }

    public async Task ReportOperationProgress(string taskName, float progress, Guid baseTaskId, string clientsGroup)
    {
        UpdateOperationProgress(baseTaskId, progress);
        await this._longRunningOperationsNotificator.ReportOperationProgress(taskName, progress, baseTaskId, clientsGroup);
    }

    /// <summary>
    /// Unknown ids are ignored. The cast truncates, so 99.9 is stored as 99; a full 100 comes from
    /// the Finished status.
    /// </summary>
    private void UpdateOperationProgress(Guid operationId, float progress)
    {
        Operation operation = GetFullOperation(operationId);
        if (operation == null)
        {
            return;
        }

        // operations complete when at 100, regardless of their progress
        operation.Progress = (int)progress;
    }

    public async Task NotifyProgramUpdated(ProgramDto programDto)
    {
        // We're assuming that any notification is meant for all projects updates.
        await this._longRunningOperationsNotificator.NotifyProgramUpdated(programDto);
    }

    public async Task OperationStarted(OperationDto operationDto)
    {
        await UpdateOperationStatus(operationDto.Id, OperationStatus.Running);
    }
    
    /// <summary>
    /// A linear search across all hosts and projects. It returns the tracked object itself, so
    /// callers change the stored entry directly.
    /// </summary>
    public Operation? GetFullOperation(Guid operationId)
    {
        lock (_syncObject)
        {
            return _globalOperationsDictionary.SelectMany(x => x.Value.Values).SelectMany(x => x)
                .FirstOrDefault(x => x.Id == operationId);
        }
    }

    /// <summary>
    /// Export types get a unique path in the export location or the temp folder, and ExportAvid
    /// uses the zip variant. Every other type gets an empty string.
    /// </summary>
    private string GetFilenameForOperation(Operation operation)
    {
        switch (operation.Type)
        {
            case OperationType.ExportAvid:
                return GetZipFilename(operation.ExportLocation?.Path, operation.ResolvedExportFileName);
            case OperationType.ExportSubtitle:
            case OperationType.ExportCaption:
            case OperationType.ExportMcc:
            case OperationType.ExportTtml:
            case OperationType.ExportSubtitleOverlay:
            case OperationType.ExportSubtitleBurnIn:
            case OperationType.ExportEmbedCC:
            case OperationType.ExportTeletext:
            case OperationType.ExportDvbTeletext:
                return GetStandardFilename(operation.ExportLocation?.Path, operation.ResolvedExportFileName);
            // just need to return non-null ftm
            case OperationType.SpeechToText:
            case OperationType.LocalTranslator:
            default:
                return string.Empty;
        }
    }

    /// <summary>
    /// Only the file-name part of the resolved name is kept, so any directories in it are dropped.
    /// A missing name becomes a temp name, and a missing export path becomes the temp folder.
    /// </summary>
    private string GetStandardFilename(string? exportFilePath, string? resolvedFileName)
    {
        string dirPath = string.IsNullOrWhiteSpace(exportFilePath) ? Path.GetTempPath() : exportFilePath;
        string? filename = Path.GetFileName(string.IsNullOrEmpty(resolvedFileName) ? WflTools.GetTempName() : resolvedFileName);
        return GetUniqueName(Path.Combine(dirPath, filename ?? WflTools.GetTempName()));
    }
    
    /// <summary>
    /// Same as GetStandardFilename except that a null file name becomes an empty one.
    /// </summary>
    private string GetZipFilename(string? exportFilePath, string? resolvedFileName)
    {
        string dirPath = string.IsNullOrWhiteSpace(exportFilePath) ? Path.GetTempPath() : exportFilePath;
        string? filename = Path.GetFileName(string.IsNullOrEmpty(resolvedFileName) ? WflTools.GetTempName() : resolvedFileName);
        return GetUniqueName(Path.Combine(dirPath, filename ?? string.Empty));
    }

    /// <summary>
    /// Appends (1), (2) and so on to the base name until no file in the directory has that name
    /// without its extension and no unfinished operation uses the path. With report.srt on disk,
    /// the result ends in report(1), without the extension. On an I/O or access error, the path
    /// found so far is returned and a warning is logged; other errors are rethrown.
    /// </summary>
    private string GetUniqueName(string path)
    {
        string[] ops = GetAllOperations()
            .Where(x => x.Status != OperationStatus.Finished.ToString())
            .Select(x => x.FileName).ToArray();
        string? dir = Path.GetDirectoryName(path);
        string? baseFile = Path.GetFileNameWithoutExtension(path);
        try
        {
            int iterator = 1;
            while
            (
                new DirectoryInfo(dir).EnumerateFiles(baseFile + "*")
                .Select(x => Path.GetFileNameWithoutExtension(x.Name)).ToArray()
                    .Contains(Path.GetFileNameWithoutExtension(path))
                ||
                ops.Contains(path)
            )
            {
                path = Path.Combine(dir ?? Path.GetTempPath(), $"{baseFile}({iterator})");
                iterator++;
            }
        }
        catch (Exception ex)
        {
            if (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(ex, "can't check path {dir} for duplicate export filenames due to {exception}; export file name collisions may occur", dir, ex.Message);
            }
            else
            {
                throw;
            }
        }
        return path;
    }

    /// <summary>
    /// Copies the worker's lists under the lock, then fails every Running or Waiting operation
    /// outside it, because SetOperationError awaits and takes the lock itself. If this worker's URI
    /// holds its host's resource lock, the lock is freed and the next queued request is granted.
    /// </summary>
    public async Task ReleaseWorkerResources(string workerUri)
    {
        Dictionary<Guid, List<Operation>> pdic;
        List<List<Operation>> snapshot = new List<List<Operation>>();
        lock (_syncObject)
        {
            if (_globalOperationsDictionary.TryGetValue(workerUri, out pdic))
            {
                snapshot = pdic.Values.Select(x => x.ToList()).ToList();
            }
        }
        {
            // worker has crashed, so fail all the pending operations
            foreach (var ops in snapshot)
            {
                foreach (var operation in ops)
                {
                    switch (operation.Status)
                    {
                        case OperationStatus.Running:
                        case OperationStatus.Waiting:
                            await SetOperationError(operation.Id, $"Operation {operation.Type} stopped due to a crash");
                            break;
                    }
                }
            }
        }

        var host = GetHost(workerUri);
        if (_globalResourceLocks.TryGetValue(host, out var uri) && uri == workerUri)
        {
            _logger.LogDebug("ReleaseWorkerResources for disconnected worker {uri}", workerUri);
            // release the locked resource
            _globalResourceLocks.Remove(host, out var _);
            await TryDequeueNextResourceRequest(host);
        }
    }
    
    /// <summary>
    /// Queues the request under the host name of its processing host, then grants it at once if the
    /// host is free. If the host is busy, the requester's caller is told which resource-intensive
    /// type is running there; the logged count includes the new request.
    /// </summary>
    public async Task RequestHostResources(OperationDto operationDto)
    {
        // child processes can't do this directly because the locks can only exist in the main node or they won't be inter-node resource locks
        if (_isChildProcess)
        {
            await this._longRunningOperationsNotificator.NotifyRequestHostResources(operationDto);
            return;
        }
        
        // parent processes need to see into child processes, but never try to notify while holding locks
        // none of this might be persisted across node failover, so eventual resumption is not supported
        // queues are maintained for each host name regardless of which nic the processing happens on
        var host = GetHost(operationDto.ProcessingHost);

        // A host's queue is created on first request and never removed.
        var queue = _globalResourceQueue.GetOrAdd(host, _ => new ConcurrentQueue<OperationDto>());

        // notify the current runner that a new request is waiting
        if (_globalResourceLocks.TryGetValue(host, out var locked))
        {
            _logger.LogInformation("Operation {id} waiting for {count} resource intensive operations to finish on {host}",
                operationDto.Id, queue.Count() + 1, host);
            // find the operation
            var opDto = GetAllOperations().FirstOrDefault(op =>
                op.ProcessingHost == locked
                && op.Status == OperationStatusRunning
                && IsResourceIntensiveOperation(op.OperationType));
            var op = GetFullOperation(operationDto.Id);
            if (opDto != null && op != null)
            {
                await this._longRunningOperationsNotificator.NotifyOtherOperationIsRunning(opDto.Type.ToString(), op.CallerId);
            }
            else
            {
                _logger.LogDebug("Operation {id} waiting but couldn't get operation info", operationDto.Id);
            }
        }

        // The request is queued even when the host is busy; it is granted once the lock is freed
        // and it reaches the head.
        queue.Enqueue(operationDto);
        await TryDequeueNextResourceRequest(host);
    }
    
    /// <summary>
    /// Only the URI holding the lock can release it. A release from another URI on the same host is
    /// logged and ignored, and a release when nothing is held does nothing.
    /// </summary>
    public async Task ReleaseHostResources(OperationDto operationDto)
    {
        if (_isChildProcess)
        {
            await this._longRunningOperationsNotificator.NotifyReleaseHostResources(operationDto);
            return;
        }

        var host = GetHost(operationDto.ProcessingHost);

        _globalResourceLocks.TryGetValue(host, out var locked);
        if (locked == operationDto.ProcessingHost)
        {
            _globalResourceLocks.Remove(host, out var _);
            await TryDequeueNextResourceRequest(host);
        }
        else if (locked != null)
        {
            _logger.LogCritical("{host} resource lock released by {opHost} but was locked by {lockHost}", host,
                operationDto.ProcessingHost, locked);
        }
    }

    /// <summary>
    /// Runs where the operation is tracked and passes it to the gateway's ResourceGranted; unknown
    /// ids are logged and dropped.
    /// </summary>
    public void ResourceGranted(Guid operationId)
    {
        using var scope = _serviceProvider.CreateScope();
        ILongRunningOperationsGateway gateway = scope.ServiceProvider.GetService<ILongRunningOperationsGateway>();
        var op = GetFullOperation(operationId);
        if (op == null)
        {
            _logger.LogCritical("Couldn't convert {id} to Operation", operationId);
            return;
        }
        gateway.ResourceGranted(op);
    }

    // parent node notifier for exclusive host resource locks
    private async Task TryDequeueNextResourceRequest(string host)
    {
        // Checking for a free host, dequeuing and locking all happen under _globalResourceLocks,
        // so two calls here cannot grant the same host at once. The lock value is the request's
        // full processing URI, which releases compare against. The grant notice is sent after the
        // lock is left.
        OperationDto dtoToNotify = null;
        lock (_globalResourceLocks)
        {
            if (!_globalResourceLocks.TryGetValue(host, out var _) && _globalResourceQueue.TryGetValue(host, out var queue))
            {
                if (queue.TryDequeue(out dtoToNotify))
                {
                    _globalResourceLocks[host] = dtoToNotify.ProcessingHost;
                }
            }
        }

        if (dtoToNotify != null)
        {
            var op = GetFullOperation(dtoToNotify.Id);
            if (op == null)
            {
                _logger.LogCritical("Couldn't get Operation from OperationDto");
                return;
            }
            await this._longRunningOperationsNotificator.NotifyResourcesGranted(op);
        }
    }
    
    /// <summary>
    /// Only the host part is kept, so processing hosts that differ just in port or scheme share one
    /// queue and one lock.
    /// </summary>
    private string GetHost(string uriString)
    {
        Uri uri = new Uri(uriString);
        return uri.Host;
    }
    
    /// <summary>
    /// Parses the name case-insensitively; an unknown name makes Enum.Parse throw.
    /// </summary>
    public bool IsResourceIntensiveOperation(string ot)
    {
        var type = (OperationType)Enum.Parse(typeof(OperationType), ot, true);
        return IsResourceIntensiveOperation(type);
    }

    /// <summary>
    /// Overlay, burn-in, auto timestamp, local speech-to-text and local translator need exclusive
    /// host resources, and every other listed type does not. An unlisted type throws.
    /// </summary>
    public bool IsResourceIntensiveOperation(OperationType ot)
    {
        switch(ot)
        {
            case OperationType.SpeechToText: return false;
            case OperationType.ExportSubtitle: return false;
            case OperationType.ExportCaption: return false;
            case OperationType.ExportAvid: return false;
            case OperationType.ExportMcc: return false;
            case OperationType.ExportTtml: return false;
            case OperationType.ExtractEmbedCC: return false;
            case OperationType.ExportEmbedCC: return false;
            case OperationType.ExportTeletext: return false;
            case OperationType.ExportDvbTeletext: return false;
            
            case OperationType.ExportSubtitleOverlay: return true;
            case OperationType.ExportSubtitleBurnIn: return true;
            case OperationType.AutoTimeStamp: return true;
            case OperationType.LocalSpeechToText: return true;
            case OperationType.LocalTranslator: return true;
            default: throw new ArgumentException($"unknown operation type {ot}");
        }
    }
}
