/*
 * Tracks captioning jobs from submission to cleanup and decides which machine runs each one. A job
 * is placed on a shared pending queue and also in an in-memory map keyed by processing host and
 * then by project. Connected nodes are asked for work one job at a time, and jobs that are
 * resource-intensive reserve a slot in a per-host set before they are sent. Workers send progress,
 * results, errors and slot releases back through the same methods, which forward them to the main
 * node when this instance is not the manager. When a slot is freed or a node joins, the queue is
 * retried; an hourly timer removes old entries.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Obratia.Glimpse.Core;
using Obratia.Stanza.Converters.Workflow;
using Obratia.Stanza.LongRunningOperations;
using Obratia.Stanza.LongRunningOperations.Operations;
using Obratia.Stanza.ManagerModel;
using Obratia.Stanza.Persistence;
using Obratia.Stanza.Settings;
using Obratia.Stanza.SignalR;
using Obratia.Stanza.SignalR.Dto;
using Obratia.Stanza.UndoRedo;
using Obratia.Stanza.Ttml;
using Obratia.Stanza.Validation;
using Operation = Obratia.Stanza.LongRunningOperations.Operations.Operation;

namespace Obratia.Stanza.LongRunningOperations;

/// <summary>
/// Several threads call into this class at once: hub calls, the node-added event and the cleanup
/// timer. `_syncObject` guards the operations map and the lock on `_globalResourceLocks` guards the
/// host slot sets.
/// </summary>
public class LongRunningOperationsScheduler : ILongRunningOperationsScheduler
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILongRunningOperationsNotificator _longRunningOperationsNotificator;
    private readonly IOptionsMonitor<LongRunningOperationsSettings> _longOperationsConfig;
    private readonly ILogger<LongRunningOperationsScheduler> _logger;
    private readonly ILongRunningOperationLocalQueue _operationsLocalQueue;
    private readonly IHubContext<ProjectHub, IUpdatesClient> _projectHubContext;
    private readonly IPhysicalPathResolver _physicalPathResolver;
    private readonly ILoadBalanceNodes _loadBalanceNodes;
    /// <summary>
    /// Its Role decides the path: the manager stores results, talks to the database and owns the
    /// slot sets, while a worker forwards these calls to its parent node.
    /// </summary>
    private readonly LoadBalanceSettings _loadBalanceSettings;
    private readonly WorkersSettings _workersSettings;

    // Static strings used to filter running operations
    private static readonly string OperationStatusRunning = nameof(OperationStatus.Running);
    /// <summary>
    /// These are compared with `OperationDto.Status`, which carries the enum member name as a
    /// string, for example "Running".
    /// </summary>
    private static readonly string OperationStatusWaiting = nameof(OperationStatus.Waiting);

    // Local dictionary that contains grouped operations collection of all nodes operations within the network.
    private readonly Dictionary<string, Dictionary<Guid, List<Operation>>> _globalOperationsDictionary = new()
    {
        { "localhost", new Dictionary<Guid, List<Operation>>() },
    };

    /// <summary>
    /// This guards `_globalOperationsDictionary` (outer key: the ProcessingHost string as stored,
    /// which is a full node URI or an empty string for unassigned jobs; inner key: project id). C#
    /// `lock` is reentrant, so methods that already hold it can still call `GetFullOperation` or
    /// `GetAllOperations`.
    /// </summary>
    private readonly object _syncObject = new();
    /// <summary>
    /// The timer raises Elapsed on a thread-pool thread, so `TryRemoveOldOperations` runs at the
    /// same time as request handling and relies on `_syncObject`.
    /// </summary>
    private readonly System.Timers.Timer _cleanupTimer;
    /// <summary>
    /// These are cumulative counts since startup and are changed only through Interlocked. Removing
    /// old jobs never lowers them.
    /// </summary>
    private int _failedOperations = 0;
    private int _cancelledOperations = 0;
    private int _finishedOperations = 0;
    /// <summary>
    /// When true, this instance runs jobs from a local queue and forwards resource requests and
    /// releases instead of managing slots itself.
    /// </summary>
    private readonly bool _isChildProcess;

    // Resource protection locks per host
    private readonly ConcurrentDictionary<string, HashSet<Guid>> _globalResourceLocks = new();
    /// <summary>
    /// The slot sets in `_globalResourceLocks` are keyed by host name (`Uri.Host`) rather than full
    /// URI, and they hold the ids of resource-intensive jobs that have a slot. A plain HashSet is
    /// not thread-safe, so every access locks the outer dictionary. The queue holds the same
    /// Operation objects that also sit in the map under the empty host.
    /// </summary>
    private readonly ConcurrentQueue<Operation> _globalPendingQueue = new();

    public LongRunningOperationsScheduler(
        IServiceProvider serviceProvider,
        IOptionsMonitor<LongRunningOperationsSettings> longOperationsConfig,
        ILongRunningOperationsNotificator longRunningOperationsNotificator,
        ILogger<LongRunningOperationsScheduler> logger,
        ILongRunningOperationLocalQueue operationsLocalQueue,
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
        _projectHubContext = projectHubContext;
        _physicalPathResolver = physicalPathResolver;
        _loadBalanceNodes = loadBalanceNodes;
        _isChildProcess = isChildProcess;
        _loadBalanceSettings = loadBalanceSettings;
        _workersSettings = workersSettings;
        // The cleanup runs once per hour and starts with the first tick, one hour after
        // construction.
        _cleanupTimer = new System.Timers.Timer(TimeSpan.FromHours(1));
        _cleanupTimer.Elapsed += (_, _) => TryRemoveOldOperations();
        _cleanupTimer.Start();

        // Subscribe to node additions for automatic operation assignment
        _loadBalanceNodes.OnNodeAdded += async (_, _) =>
        {
            // The handler is an async lambda on an event, so nothing awaits it and any exception
            // must be caught here. The queue is checked first so that a node joining while nothing
            // is waiting costs nothing.
            if (_globalPendingQueue.IsEmpty)
                return;
            try
            {
                await TryAssignPendingOperations();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to assign pending operations after node added: {message}",
                    ex.Message);
            }
        };
    }

    /// <summary>
    /// This counts over `GetAllOperations`, which merges the pending queue with the map and drops
    /// duplicates, so a job is never counted twice.
    /// </summary>
    public int RunningOperations() => GetAllOperations().Count(op => op.Status == OperationStatusRunning);
    public int WaitingOperations() => GetAllOperations().Count(op => op.Status == OperationStatusWaiting);
    public int FailedOperations() => _failedOperations;
    public int CancelledOperations() => _cancelledOperations;
    public int FinishedOperations() => _finishedOperations;

    private bool IsLocalhost(string uri)
    {
        // `new Uri` throws UriFormatException on a relative or malformed string, so callers must
        // pass an absolute URI. IsLoopback is true for "localhost" and for loopback IP addresses.
        var uriObj = new Uri(uri);
        return uriObj.IsLoopback;
    }


    /*
     * 1. Add Operation to the collection if it does not already exists.
     * 2. Update Operation info if it allready exists inside a collection.
     */
    private async Task AddOrUpdateOperation(Operation operation)
    {
        // This inserts a job or replaces the entry that has the same Id in its host/project list,
        // then pushes the full job list to clients. A job whose ProcessingHost changes is added
        // under the new host, and its old entry is left where it was. `RequestNextOperation` and
        // `RevertOperationAssignment` remove the old entry themselves before calling this.
        lock (_syncObject)
        {
            // An unassigned job has no ProcessingHost and is filed under the empty-string key.
            // That is the bucket `RequestNextOperation` clears on assignment.
            var host = string.IsNullOrEmpty(operation.ProcessingHost) ? string.Empty : operation.ProcessingHost;

            if (_globalOperationsDictionary.TryGetValue(host, out var hostOperationsDictionary))
            {
                if (hostOperationsDictionary.TryGetValue(operation.ProjectId, out var projectOperations))
                {
                    if (projectOperations.Any(x => x.Id == operation.Id))
                    {
                        // The list is rebuilt without the old entry and the new object is
                        // appended, so an updated job moves to the end of its project list.
                        hostOperationsDictionary[operation.ProjectId] = projectOperations
                            .Where(runningOperation => runningOperation.Id != operation.Id).Append(operation).ToList();
                    }
                    else
                    {
                        hostOperationsDictionary[operation.ProjectId].Add(operation);
                    }
                }
                else
                {
                    hostOperationsDictionary.Add(operation.ProjectId, [operation]);
                }
            }
            else
            {
                // This is the first job seen for this host, so the host gets a new project map
                // holding just this job.
                _globalOperationsDictionary.Add(host,
                    new Dictionary<Guid, List<Operation>> { { operation.ProjectId, [operation] } });
            }
        }

        // The notification is sent outside the lock because it awaits I/O. The list is taken again
        // here, so it can include changes made by other threads since the insert.
        await _longRunningOperationsNotificator.UpdateOperationsList(GetAllOperations());
    }

    /*
     * Remove completed operation results and filtered by that operations that are older than one day.
     */
    private void TryRemoveOldOperations()
    {
        // Two passes run per project list. Non-export jobs that are Finished or Cancelled are
        // dropped once they are more than a day old. Then, if DeleteAfter is positive, any job of
        // any status older than DeleteAfter is dropped. Example: with DeleteAfter set to 2 hours,
        // an export that finished 3 hours ago goes in the second pass, even though the first pass
        // always keeps exports.
        lock (_syncObject)
        {
            foreach (var projectDictionary in _globalOperationsDictionary.Values)
            {
                foreach (var operations in projectDictionary.Values)
                {
                    operations.RemoveAll(operation => !operation.IsExportOperation &&
                                                      (operation.Status == Operations.OperationStatus.Finished ||
                                                       operation.Status == Operations.OperationStatus.Cancelled) &&
                                                      DateTime.Now - operation.DateModified > TimeSpan.FromDays(1));
                    // A DeleteAfter of zero or less turns the second pass off, so export results
                    // are then kept until deleted explicitly.
                    if (_longOperationsConfig.CurrentValue.DeleteAfter > TimeSpan.Zero)
                    {
                        operations.RemoveAll(operation =>
                            DateTime.Now - operation.DateModified > _longOperationsConfig.CurrentValue.DeleteAfter);
                    }
                }
            }
        }
    }

    public async Task EnqueueOperation(Operation operation)
    {
        try
        {
            // Export types get an output path that is unique both on disk and among jobs that are
            // not yet done. Non-export types get an empty string. Path building can throw on I/O
            // errors or bad paths.
            operation.SetUniqueFilename(GetFilenameForOperation(operation));
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Exception {message} setting filename for {OperationId}", e.Message, operation.Id);
            // The job is added to the map before the error is set, because `SetOperationError`
            // looks the job up by id and returns silently if it is not there. The job never enters
            // the pending queue.
            await AddOrUpdateOperation(operation);
            await SetOperationError(operation.Id, e.Message, null);
            return;
        }

        // The job goes onto the queue before it goes into the map. `GetAllOperations` skips map
        // entries whose id is also queued, so clients see it once.
        _globalPendingQueue.Enqueue(operation);
        await AddOrUpdateOperation(operation);

        _logger.LogInformation("New {type} operation: {OperationId} ready for assignment", operation.Type,
            operation.Id);

        // Try to assign immediately, catch exceptions gracefully
        try
        {
            // Assignment failures are only logged. The job stays queued and is retried when a node
            // is added or a slot is released.
            await TryAssignPendingOperations();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to assign pending operations for {OperationId}: {message}",
                operation.Id, ex.Message);
        }

        // Check if still queued (not assigned), notify client
        if (_globalPendingQueue.Contains(operation))
        {
            // If the job is still queued, no node had room for it during this pass. The caller is
            // told that another job is running so the client can show that it is waiting.
            _logger.LogInformation("Operation {OperationId} queued but waiting for capacity, notifying client {callerId}",
                operation.Id, operation.CallerId);
            await _longRunningOperationsNotificator.NotifyOtherOperationIsRunning(
                operation.Type.ToString(), operation.CallerId);
        }
    }

    /// <summary>
    /// This maps a status change onto client notifications and counters, then stores the new
    /// status. An unknown id is ignored. The notification goes out before the status is written, so
    /// a client told of the start may still read Waiting from a list fetched at the same moment.
    /// </summary>
    public async Task UpdateOperationStatus(Guid operationId, OperationStatus operationStatus)
    {
        var operation = GetFullOperation(operationId);
        if (operation is null) return;
        switch (operationStatus)
        {
            case OperationStatus.Running:
            {
                await _longRunningOperationsNotificator.NotifyOperationStarted(OperationDto.ToDto(operation));
                break;
            }

            case OperationStatus.Finished:
            {
                // On completion, progress is forced to 100 both for clients and on the stored job,
                // so a job that stopped reporting at 97 still ends at 100.
                await _longRunningOperationsNotificator.ReportOperationProgress(100, operationId);
                UpdateOperationProgress(operationId, 100);
                Interlocked.Increment(ref _finishedOperations);
                break;
            }

            case OperationStatus.Failed:
            {
                Interlocked.Increment(ref _failedOperations);
                break;
            }

            case OperationStatus.Cancelled:
            {
                Interlocked.Increment(ref _cancelledOperations);
                break;
            }

            case OperationStatus.Waiting:
                break;
            default:
                // Any enum value without a case here throws before the job is changed, so a newly
                // added status must get a case.
                throw new ArgumentOutOfRangeException(nameof(operationStatus),
                    "Operation came with unknown process status");
        }

        operation.UpdateOperationStatus(operationStatus);
        await AddOrUpdateOperation(operation);
    }

    public async Task SetOperationError(Guid operationId, string errorMessage, string clientGroup)
    {
        var operation = GetFullOperation(operationId);
        if (operation is null) return;

        // Locking on the job itself keeps two error reports for the same job from both seeing a
        // non-Failed status, so the failure counter rises once per job.
        lock (operation)
        {
            if (operation.Status != OperationStatus.Failed)
            {
                Interlocked.Increment(ref _failedOperations);
            }

            // This presumably sets the status to Failed, as the guard above implies. A repeat
            // error then only replaces the message.
            operation.UpdateOperationError(errorMessage);
        }

        await AddOrUpdateOperation(operation);

        // Notify clients that an exception occurred
        await _longRunningOperationsNotificator.SetProjectException(errorMessage, operationId,
            string.IsNullOrEmpty(clientGroup) ? $"file-updates-{operation.ProjectId}" : clientGroup);

        // Release pre-reserved resources for resource-intensive operations that failed before completion
        if (_loadBalanceSettings.Role == LoadBalanceSettings.RoleType.Main &&
            !string.IsNullOrEmpty(operation.ProcessingHost) &&
            IsResourceIntensiveOperation(operation.Type))
        {
            // Only the manager holds slot sets, and only resource-intensive jobs that were
            // assigned to a host have a slot. The host name is used to match the key chosen when
            // the slot was reserved.
            var host = GetHost(operation.ProcessingHost);
            var resourcesReleased = false;

            lock (_globalResourceLocks)
            {
                if (_globalResourceLocks.TryGetValue(host, out var resourceLock))
                {
                    // Remove returns false when the slot was already freed, for example by a
                    // cancel or a release from the worker. In that case the queue is not retried a
                    // second time.
                    resourcesReleased = resourceLock.Remove(operation.Id);
                }
            }

            if (resourcesReleased)
            {
                _logger.LogInformation(
                    "Released pre-reserved resources for failed operation {id} on {host}",
                    operation.Id, host);

                try
                {
                    await TryAssignPendingOperations();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex,
                        "Failed to assign pending operations after releasing resources for failed operation {id}",
                        operation.Id);
                }
            }
        }
    }

    /// <summary>
    /// On a worker, the result is forwarded to the main node and the job is marked Finished
    /// locally. On the manager, the result is written to the project or handed to the export
    /// workflow, and the job is then marked Finished and its slot freed. An unknown id is ignored.
    /// </summary>
    public async Task UpdateOperationResult(Guid operationId, OperationResult operationResult, bool forwarded)
    {
        var operation = GetFullOperation(operationId);
        if (operation is null) return;

        operation.UpdateOperationResult(operationResult);
        if (_loadBalanceSettings.Role is not LoadBalanceSettings.RoleType.Main)
        {
            _logger.LogDebug("Worker {host} SendOperationResult to parent node", operation.ProcessingHost);
            await _longRunningOperationsNotificator.SendOperationResult(operationId, operationResult);
            await UpdateOperationStatus(operationId, OperationStatus.Finished);
            return;
        }

        _logger.LogInformation("Operation id: {OperationId} completed successfully on {host}. Update operation result.",
            operationId, operation.ProcessingHost);

        // `UpdateDbNonExportOperationResult` itself skips speech-to-text and translation types, so
        // only embedded caption extraction and auto time stamping change the stored program here.
        if (operationResult is NonExportOperationResult nonExportResult)
            await UpdateDbNonExportOperationResult(operationId, nonExportResult);

        if (operation.IsExportOperation)
        {
            using var scope = _serviceProvider.CreateScope();
            var vantageWorkflowSubmit = scope.ServiceProvider.GetRequiredService<IVantageWorkflowSubmit>();
            try
            {
                await vantageWorkflowSubmit.SubmitOperationResult(operation);
            }
            catch (Exception ex)
            {
                // If the hand-off to the workflow fails, the job is marked failed and returns
                // before Finished is set. The slot is freed through `SetOperationError` instead of
                // the code below.
                await SetOperationError(operation.Id, ex.Message, null);
                return;
            }
        }

        await UpdateOperationStatus(operationId, OperationStatus.Finished);

        // Release pre-reserved resources for resource-intensive operations on remote hosts
        // Resources were pre-reserved in RequestNextOperation(). Clean up the lock here.
        if (!string.IsNullOrEmpty(operation.ProcessingHost) &&
            !IsLocalhost(operation.ProcessingHost) &&
            IsResourceIntensiveOperation(operation.Type))
        {
            // Jobs on a loopback host are skipped here. Only remote hosts have their slot freed on
            // completion, and the queue is retried when a slot actually came free.
            var host = GetHost(operation.ProcessingHost);
            bool resourcesReleased = false;

            lock (_globalResourceLocks)
            {
                if (_globalResourceLocks.TryGetValue(host, out var resourceLock))
                {
                    resourcesReleased = resourceLock.Remove(operation.Id);
                }
            }

            if (resourcesReleased)
            {
                _logger.LogInformation("Released resources for completed operation {id} on {host}", operation.Id, host);
                try
                {
                    await TryAssignPendingOperations();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to assign pending operations after releasing resources for completed operation {id}", operation.Id);
                }
            }
        }
    }

    /// <summary>
    /// This appends a chunk of transcribed captions to a stored program. The first chunk saves an
    /// undo point, and every chunk saves to the database, notifies clients and validates the new
    /// paragraphs. On a worker, the chunk is forwarded to the main node instead. Chunks must arrive
    /// in order, because each one is appended after the current last paragraph state.
    /// </summary>
    public async Task AppendProgram(Guid programId, string toAppend, bool first, bool last)
    {
        if (_loadBalanceSettings.Role is not LoadBalanceSettings.RoleType.Main)
        {
            _logger.LogDebug("Send AppendProgram to main node");
            await _longRunningOperationsNotificator.NotifyProgramAppended(programId, toAppend, first, last);
            return;
        }

        using var scope = _serviceProvider.CreateScope();
        using var dbContext = scope.ServiceProvider.GetRequiredService<StanzaDbContext>();
        var undoRedoProvider = scope.ServiceProvider.GetRequiredService<IUndoRedoProvider>();
        // The document and its paragraphs are loaded with the program because the TTML wrapper
        // edits them in place and SaveChanges writes them back.
        var program = await dbContext.Programs
            .Include(p => p.Document)
            .ThenInclude(d => d.Paragraphs)
            .FirstOrDefaultAsync(p => p.Id == programId);
        if (program is null)
            throw new ArgumentNullException(nameof(program), $"Cannot find program with specific id {programId}");

        var project = await dbContext.Projects.FindAsync(program.ProjectId);
        if (project is null)
            throw new ArgumentNullException(nameof(project),
                $"Cannot find project with specific id {program.ProjectId}");

        var oldTtml = program.Ttml;
        // Only the first chunk pushes an undo state. Undo then reverts the whole transcription run
        // in one step rather than one chunk at a time.
        if (first) await undoRedoProvider.PushCurrentState(UndoRedoOperationKind.AddTranscribedCaption, program, oldTtml);
        var ttmlWrapper = new TtmlWrapper(program.Document, oldTtml);
        var newDoc = new TtmlWrapper(toAppend);
        // The returned ids identify only the paragraphs just added, so validation below checks the
        // new captions and not the whole document.
        var ids = ttmlWrapper.AddParagraphRange(newDoc.ParagraphWrappers);
        project.Updated = DateTime.UtcNow;
        await dbContext.SaveChangesRetryAsync(_logger, nameof(AppendProgram));
        // The TTML is read again after saving. It now reflects the appended paragraphs and is
        // diffed against the text captured before the edit.
        var ttml = program.Ttml;

        var patch = undoRedoProvider.MakeForwardPatch(oldTtml, ttml);
        // A patch that begins with a "@@" hunk header is sent as a small update. Otherwise clients
        // receive the whole program, which also covers an empty diff.
        if (patch.StartsWith("@@"))
            await _longRunningOperationsNotificator.NotifyProgramPatched(
                new ProgramPatchDto(program.Id, ttml, patch), project.Id);
        else
            await _longRunningOperationsNotificator.NotifyProgramUpdated(
                ProgramDto.FromProgramAndTtml(program, ttml));

        // Errors are sent in groups of at most 500 to the program's client group. Example: 1,200
        // errors go out as three messages of 500, 500 and 200, and no errors sends nothing.
        var validationErrors = TtmlValidation.Validate(ids, ttmlWrapper, project.Configuration);
        foreach (var batch in validationErrors.Chunk(500))
            await _projectHubContext.Clients.Groups($"program-updates-{program.ProjectId}-{program.Id}")
                .NotifyCaptionBatchValidated(batch);
    }

    /// <summary>
    /// This writes the TTML from a finished extraction or auto time stamp job into its program
    /// through the undo provider, so the change can be undone. It then notifies clients and
    /// re-validates every caption. Speech-to-text and translation types return early.
    /// </summary>
    public async Task UpdateDbNonExportOperationResult(Guid operationId, NonExportOperationResult operationResult)
    {
        var operation = GetFullOperation(operationId);
        if (operation is null) return;

        if (operation.Type is OperationType.SpeechToText or OperationType.LocalSpeechToText
            or OperationType.LocalTranslator)
            return;

        using var scope = _serviceProvider.CreateScope();
        using var dbContext = scope.ServiceProvider.GetRequiredService<StanzaDbContext>();
        var undoRedoProvider = scope.ServiceProvider.GetRequiredService<IUndoRedoProvider>();

        // The null-forgiving operator only silences the compiler, so the null check that follows
        // still runs.
        var project = (await dbContext.Projects.FindAsync(operationResult.ProjectId))!;

        if (project is null)
            throw new ArgumentNullException(nameof(project),
                $"Cannot find project with specific id {operationResult.ProjectId}");

        var program = await dbContext.Programs
            .Include(p => p.Document)
            .ThenInclude(d => d.Paragraphs)
            .FirstOrDefaultAsync(p => p.Id == operationResult.Program.Id);

        if (program is null)
            throw new ArgumentNullException(nameof(program),
                $"Cannot find program with specific id {operationResult.Program.Id}");

        // Only these two types reach this point. Any other non-export type that is not returned
        // early above throws before anything is saved.
        var undoKind = operation.Type switch
        {
            OperationType.ExtractEmbedCC => UndoRedoOperationKind.ExtractEmbeddedCaptions,
            OperationType.AutoTimeStamp => UndoRedoOperationKind.AutoTimeStamp,
            _ => throw new ArgumentOutOfRangeException(nameof(operation), "Unknown operation"),
        };

        // The undo provider records the current state and applies the new TTML to the program, and
        // the SaveChanges that follows persists both.
        await undoRedoProvider.Update(undoKind, program, operationResult.Program.Ttml);
        project.Updated = DateTime.UtcNow;
        await dbContext.SaveChangesRetryAsync(_logger, nameof(UpdateDbNonExportOperationResult));

        await _longRunningOperationsNotificator.NotifyProgramUpdated(ProgramDto.FromProgram(program));

        // Unlike `AppendProgram`, the whole program is replaced, so every caption is validated
        // rather than a list of new ids.
        var ttmlWrapper = new TtmlWrapper(program.Document);
        var validationErrors = TtmlValidation.ValidateAll(ttmlWrapper, project.Configuration);
        foreach (var batch in validationErrors.Chunk(500))
            await _projectHubContext.Clients.Groups($"program-updates-{program.ProjectId}-{program.Id}")
                .NotifyCaptionBatchValidated(batch);
    }

    /// <summary>
    /// This rebuilds a job from a DTO received over the wire. A child process puts it straight on
    /// its local run queue, while the main scheduler sends it through normal assignment.
    /// </summary>
    public async Task RecreateOperation(SpecificOperationDto operationDto)
    {
        using var scope = _serviceProvider.CreateScope();

        var processor = scope.ServiceProvider.GetService<ILongRunningOperationsReCreator>();
        if (processor is null)
            throw new NullReferenceException("Cannot create LongRunningOperationReCreator service.");

        var operation = processor.RecreateOperationFromDto(operationDto);

        // The job is added to the map first, so progress, status and cancel calls made by the
        // local runner can find it by id.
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
    /// A child process cancels its local job. The main scheduler removes a still-queued job from
    /// the pending queue, or asks the remote node to cancel a job that was already handed out. In
    /// both cases the host slot is freed and the queue retried. An id not in the map fails.
    /// </summary>
    public async Task<Result> CancelOperation(Guid operationId)
    {
        var operation = GetFullOperation(operationId);
        if (operation is null)
        {
            return new Failure("operation not found");
        }

        if (_isChildProcess)
        {
            using var scope = _serviceProvider.CreateScope();

            var processor = scope.ServiceProvider.GetService<ILongRunningOperationsGateway>();
            // The gateway result is returned only when this process knows the job; otherwise there
            // is nothing to cancel and the call succeeds.
            if (processor!.IsRunningOperation(operationId) || _operationsLocalQueue.HasOperation(operationId))
            {
                return processor!.CancelLocalOperation(operationId);
            }

            return new Success();
        }

        // Check pending queue (primary scheduler)
        var remainingOperations = new List<Operation>();
        bool wasPending = false;

        // A ConcurrentQueue cannot remove one item, so the whole queue is drained and every other
        // job is enqueued again. Example: with [A, B, C] and B cancelled, the queue becomes [A,
        // C].
        while (_globalPendingQueue.TryDequeue(out var pendingOp))
        {
            if (pendingOp.Id == operationId)
            {
                wasPending = true;
            }
            else
            {
                remainingOperations.Add(pendingOp);
            }
        }

        // Re-add remaining operations
        foreach (var op in remainingOperations)
        {
            // A job enqueued by another thread during the drain ends up ahead of the jobs put back
            // here.
            _globalPendingQueue.Enqueue(op);
        }

        if (wasPending)
        {
            _logger.LogInformation("Operation {OperationId} cancelled from pending queue", operationId);
            // A job that was still queued never reached a node, so it is marked Cancelled here
            // with no remote call.
            operation.UpdateOperationStatus(OperationStatus.Cancelled);

            // Release pre-reserved resources if operation was resource-intensive
            if (!string.IsNullOrEmpty(operation.ProcessingHost) &&
                IsResourceIntensiveOperation(operation.Type))
            {
                var host = GetHost(operation.ProcessingHost);
                lock (_globalResourceLocks)
                {
                    if (_globalResourceLocks.TryGetValue(host, out var resourceLock))
                    {
                        if (resourceLock.Contains(operation.Id))
                        {
                            _logger.LogInformation(
                                "CancelOperation releasing reserved resources for pending operation {id} on {host}",
                                operation.Id, host);
                            resourceLock.Remove(operation.Id);
                        }
                    }
                }
            }

            // The job stays in the map with status Cancelled, so clients still see it until
            // cleanup removes it.
            await AddOrUpdateOperation(operation);

            // Try to assign remaining operations
            try
            {
                await TryAssignPendingOperations();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to assign pending operations after cancelling {OperationId}: {message}",
                    operationId, ex.Message);
            }

            return new Success();
        }

        // Operation is already being processed, send cancellation to remote node
        await _longRunningOperationsNotificator.CancelOperationRemote(operation);

        // Update lock map to reflect freed slot for the host
        if (!string.IsNullOrEmpty(operation.ProcessingHost))
        {
            // This runs for any assigned job, whatever its type. `Contains` makes it a no-op for
            // types that never reserved a slot, and the status is left for `FinishRemoteCancel` to
            // set once the node confirms.
            var host = GetHost(operation.ProcessingHost);
            bool resourcesReleased = false;

            lock (_globalResourceLocks)
            {
                if (_globalResourceLocks.TryGetValue(host, out var resourceLock))
                {
                    if (resourceLock.Contains(operation.Id))
                    {
                        _logger.LogInformation("CancelOperation {id} releasing locked resources for {host}", operation.Id, host);
                        resourceLock.Remove(operation.Id);
                        resourcesReleased = true;
                    }
                }
            }

            if (resourcesReleased)
            {
                // Trigger checking pending queue immediately since we freed up a slot
                _logger.LogDebug("Cancelled operation {id} released resources, trying to assign pending operations", operation.Id);
                try
                {
                    await TryAssignPendingOperations();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to assign pending operations after releasing resources for {OperationId}: {message}", operation.Id, ex.Message);
                }
            }
        }

        return new Success();
    }

    /// <summary>
    /// This is called when a node confirms a cancel. It marks the job Cancelled and deletes any
    /// export file it has already written.
    /// </summary>
    public async Task FinishRemoteCancel(Guid operationId)
    {
        var operation = GetFullOperation(operationId);
        if (operation is null) return;
        operation.UpdateOperationStatus(Operations.OperationStatus.Cancelled);
        await AddOrUpdateOperation(operation);
        CleanupOperationFiles(operation);
    }

    public IEnumerable<OperationDto> GetAllOperations()
    {
        lock (_syncObject)
        {
            var operations = new List<OperationDto>();
            // The queue is copied once under the lock, and its order is kept at the front of the
            // result so clients see waiting jobs in the order they will be assigned.
            var pendingSnapshot = _globalPendingQueue.ToArray();
            operations.AddRange(pendingSnapshot.Select(OperationDto.ToDto));

            // Create a HashSet of pending operation IDs for quick lookup
            var pendingIds = new HashSet<Guid>(pendingSnapshot.Select(op => op.Id));

            // Add non-pending operations, avoiding duplicates
            var nonPendingOps = _globalOperationsDictionary.Values
                .SelectMany(x => x.Values.SelectMany(y => y))
                .Where(op => !pendingIds.Contains(op.Id))  // Skip operations already in pending queue
                .Select(OperationDto.ToDto);

            // A map entry is skipped when its id is still queued, so each job appears once even
            // though an enqueued job sits in both places.
            operations.AddRange(nonPendingOps);

            return operations.ToArray();
        }
    }

    /// <summary>
    /// This filters the map only. Queued jobs are included because `EnqueueOperation` also files
    /// them under the empty host.
    /// </summary>
    public IEnumerable<OperationDto> GetOperationsForProject(Guid projectId)
    {
        lock (_syncObject)
        {
            return _globalOperationsDictionary.Values
                .SelectMany(projectsDictionary => projectsDictionary.Values.SelectMany(operationsList => operationsList))
                .Where(operation => operation.ProjectId == projectId)
                .Select(OperationDto.ToDto)
                .ToArray();
        }
    }

    /// <summary>
    /// This deletes the job's export file, drops the job from the map and tells clients. It always
    /// returns Success, even for an unknown id.
    /// </summary>
    public async Task<Result> DeleteOperationResult(Guid operationId, Guid projectId)
    {
        OperationDto[] operations;
        lock (_syncObject)
        {
            var operation = GetFullOperation(operationId);
            if (operation != null)
            {
                CleanupOperationFiles(operation);
                // Jobs with no ProcessingHost are not removed from the map here; only their file
                // is deleted.
                if (!string.IsNullOrEmpty(operation.ProcessingHost))
                    _globalOperationsDictionary[operation.ProcessingHost][operation.ProjectId].Remove(operation);
                if (_loadBalanceSettings.Role == LoadBalanceSettings.RoleType.Main)
                    _longRunningOperationsNotificator.DeleteOperationResult(OperationDto.ToDto(operation));
            }

            // The list is built under the same lock as the removal, so the update sent to clients
            // does not contain the deleted job.
            operations = _globalOperationsDictionary.Values
                .SelectMany(x => x.Values.SelectMany(y => y)).Select(OperationDto.ToDto)
                .ToArray();
        }

        await _longRunningOperationsNotificator.UpdateOperationsList(operations);
        return new Success();
    }

    /// <summary>
    /// Only export results own a file on disk. A missing file is skipped, so calling this twice
    /// does nothing the second time.
    /// </summary>
    private void CleanupOperationFiles(Operation operation)
    {
        if (operation.OperationResult is ExportOperationResult exportResult)
        {
            if (File.Exists(exportResult.FilePath))
                File.Delete(exportResult.FilePath);
        }
    }

    /// <summary>
    /// This returns a download of the export file, or null when the job is unknown, has no export
    /// result or its file is gone. ASP.NET Core disposes the opened stream after sending the
    /// response.
    /// </summary>
    public FileStreamResult? GetResultStreamForOperation(Guid operationId)
    {
        lock (_syncObject)
        {
            var operation = GetFullOperation(operationId);
            try
            {
                // Only FileNotFoundException is caught; other I/O errors, such as a denied read,
                // propagate to the caller.
                return operation is { OperationResult: ExportOperationResult exportResult }
                    ? new FileStreamResult(File.OpenRead(exportResult.FilePath), "application/octet-stream")
                    {
                        FileDownloadName = exportResult.DownloadFileName,
                    }
                    : null;
            }
            catch (FileNotFoundException)
            {
                _logger.LogWarning("Cannot find operation result file for operation with id: {id}", operationId);
                return null;
            }
        }
    }

    /// <summary>
    /// A job must run on a loopback node when its media file resolves to a local path. Jobs with no
    /// media file can run on any node.
    /// </summary>
    private bool RequiresLocalhost(Operation operation)
    {
        var mediaFile = GetOperationMedia(operation);
        if (mediaFile == null)
        {
            return false;
        }

        return IsLocalFile(mediaFile);
    }

    private string? GetOperationMedia(Operation operation)
    {
        // Each job type maps to the media path it reads, or to null when it needs none. A new
        // Operation subtype must be added here, or assignment throws when it checks this job.
        return operation switch
        {
            Operations.AutoTimeStamp auto => auto.VideoFile,
            LocalSpeechToText local => local.VideoFile,
            LocalTranslator => null,
            ExportAvid => null,
            ExportMcc => null,
            ExportCaptionFile => null,
            ExportEmbedCC embedCc => embedCc.Video.OriginalPath,
            ExportSubtitleFile => null,
            ExportSubtitleBurnIn burnIn => burnIn.SourceVideo.OriginalPath,
            ExportSubtitleOverlay => null,
            ExportTeletext teletext => teletext.Video.OriginalPath,
            ExportDvbTeletext dvbTeletext => dvbTeletext.Video.OriginalPath,
            ExportTtml => null,
            ExtractEmbededCaptions extract => extract.ProjectDto.VideoFile,
            SpeechToText stt => stt.ProjectDto.VideoFile,
            _ => throw new ArgumentOutOfRangeException(nameof(SpecificOperationDto),
                $"Failed to convert {nameof(Operation)} of unknown type: {operation}."),
        };
    }

    private bool IsLocalFile(string filePath)
    {
        try
        {
            // If the path cannot be resolved, the job is treated as local, which keeps it on the
            // loopback node.
            var path = _physicalPathResolver.ResolvePath(filePath);
            return path is LocalPath;
        }
        catch (Exception)
        {
            // The file may be unavailable so play it safe and assume local
            return true;
        }
    }


    public async Task OperationCompleted(Guid operationId)
    {
        await _longRunningOperationsNotificator.NotifyOperationCompleted(operationId);
    }

    public async Task OtherOperationIsRunning(string type, string callerId)
    {
        await _longRunningOperationsNotificator.NotifyOtherOperationIsRunning(type, callerId);
    }

    /// <summary>
    /// The stored progress is updated before clients are notified, so a list fetched after the
    /// notification already shows the new value.
    /// </summary>
    public async Task ReportOperationProgress(Guid operationId, float progress)
    {
        UpdateOperationProgress(operationId, progress);
        await _longRunningOperationsNotificator.ReportOperationProgress(progress, operationId);
    }

    public async Task ReportOperationProgress(string taskName, float progress, Guid baseTaskId, string clientsGroup)
    {
        // The sub-task name is passed only to clients; progress is stored against the base job id.
        UpdateOperationProgress(baseTaskId, progress);
        await _longRunningOperationsNotificator.ReportOperationProgress(taskName, progress, baseTaskId, clientsGroup);
    }

    private void UpdateOperationProgress(Guid operationId, float progress)
    {
        var operation = GetFullOperation(operationId);
        if (operation is null) return;

        // The cast truncates toward zero, so 99.7 is stored as 99. Only the Finished path stores
        // 100.
        operation.Progress = (int)progress;
    }

    public async Task NotifyProgramUpdated(ProgramDto programDto)
    {
        await _longRunningOperationsNotificator.NotifyProgramUpdated(programDto);
    }


    public async Task OperationStarted(OperationDto operationDto)
    {
        await UpdateOperationStatus(operationDto.Id, OperationStatus.Running);
    }

    /// <summary>
    /// This is a linear scan over every host and project list under the lock. It returns the stored
    /// object, which callers then change directly.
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
    /// Avid exports and other exports both get a unique path. Every other type returns an empty
    /// string, and that empty name is what appears in the unfinished-name check in `GetUniqueName`.
    /// </summary>
    private string GetFilenameForOperation(Operation operation)
    {
        switch (operation.Type)
        {
            case OperationType.ExportAvid:
                return GetZipFilename(
                    operation.ExportLocation?.Path, operation.ResolvedExportFileName);
            case OperationType.ExportSubtitle:
            case OperationType.ExportCaption:
            case OperationType.ExportMcc:
            case OperationType.ExportTtml:
            case OperationType.ExportSubtitleOverlay:
            case OperationType.ExportSubtitleBurnIn:
            case OperationType.ExportEmbedCC:
            case OperationType.ExportTeletext:
            case OperationType.ExportDvbTeletext:
                return GetStandardFilename(operation.ExportLocation?.Path,
                    operation.ResolvedExportFileName);
            case OperationType.SpeechToText:
            case OperationType.LocalTranslator:
            default:
                // The empty string means no file is made for this type.
                return string.Empty; // Not an error, just doesn't get a file made
        }
    }

    private string GetStandardFilename(string? exportFilePath, string? resolvedFileName)
    {
        // A blank export location falls back to the system temp folder, and a missing name falls
        // back to a generated temp name. `Path.GetFileName` strips any directory part from the
        // name.
        var path = string.IsNullOrWhiteSpace(exportFilePath) ? Path.GetTempPath() : exportFilePath;
        var unique = Path.GetFileName(
            string.IsNullOrEmpty(resolvedFileName) ? WflTools.GetTempName() : resolvedFileName);
        return GetUniqueName(Path.Combine(path, unique ?? WflTools.GetTempName()));
    }

    /// <summary>
    /// This is the same as `GetStandardFilename` except for the fallback when the file name is
    /// null. With a non-empty input `Path.GetFileName` does not return null, so both normally give
    /// the same path.
    /// </summary>
    private string GetZipFilename(string? exportFilePath, string? resolvedFileName)
    {
        var path = string.IsNullOrWhiteSpace(exportFilePath) ? Path.GetTempPath() : exportFilePath;
        var unique = Path.GetFileName(
            string.IsNullOrEmpty(resolvedFileName) ? WflTools.GetTempName() : resolvedFileName);
        return GetUniqueName(Path.Combine(path, unique ?? string.Empty));
    }

    /// <summary>
    /// This returns the first candidate path whose base name is not used by a file in the folder
    /// and that no unfinished job already uses. Folder names are compared without their last
    /// extension, so "show.zip" blocks "show".
    /// </summary>
    private string GetUniqueName(string path)
    {
        // One or more operations may be running. The directory is checked so
        // any partial export output will be in use - check the operations too.
        var nonFinished = GetAllOperations()
            .Where(x => x.Status != Operations.OperationStatus.Finished.ToString() &&
                        x.Status != Operations.OperationStatus.Cancelled.ToString())
            .Select(x => x.FileName).ToArray();
        var dir = Path.GetDirectoryName(path);
        var name = Path.GetFileNameWithoutExtension(path);
        try
        {
            // The loop has no upper bound. It ends only when a free candidate is found or the
            // folder check throws.
            for (var i = 1;; ++i)
            {
                // Eliminate zip extension if compound file
                var files = new DirectoryInfo(dir!).EnumerateFiles($"{name}*")
                    .Select(x => Path.GetFileNameWithoutExtension(x.Name)).ToArray();
                // Disk names are compared without extensions, but the unfinished-job names are
                // compared as full paths.
                if (!files.Contains(Path.GetFileNameWithoutExtension(path)) && !nonFinished.Contains(path))
                {
                    return path;
                }

                // Later candidates are built from the original base name plus a counter and carry
                // no extension. Example: "/out/show.srt" taken, then "/out/show(1)", then
                // "/out/show(2)".
                path = Path.Combine(dir ?? Path.GetTempPath(), $"{name}({i})");
            }
        }
        catch (Exception e)
        {
            // Could not access directory for some reason; too many directories, for example. Just return the exact name
            // it probably doesn't exist and everything will be okay.
            if (e is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(e, "can't check path {dir} for duplicate export filenames due to {exception}; export file name collisions may occur", dir, e.Message);
                return path;
            }

            // Only IOException (which includes a missing folder) and UnauthorizedAccessException
            // fall back to the current candidate. Any other error goes back to `EnqueueOperation`,
            // which fails the job.
            throw;
        }
    }

    /// <summary>
    /// This is called for a worker that dropped out. Its Running and Waiting jobs are failed,
    /// leftover slots for its resource-intensive jobs are freed, and the queue is retried. Ids are
    /// collected under the lock and the awaits run after it is released.
    /// </summary>
    public async Task ReleaseWorkerResources(string workerUri)
    {
        // Collect IDs, type, and resource IDs under lock
        List<(Guid Id, OperationType Type)> operationsIdsAndTypes;
        List<Guid> resourceIntensiveOps;
        // `workerUri` must match the full host key used in the map, while the slots below are
        // looked up by host name.
        lock (_syncObject)
        {
            if (_globalOperationsDictionary.TryGetValue(workerUri, out var hostOperations))
            {
                operationsIdsAndTypes = hostOperations.Values
                    .SelectMany(p => p)
                    .Where(op => op.Status == OperationStatus.Running || op.Status == OperationStatus.Waiting)
                    .Select(op => (op.Id, op.Type))
                    .ToList();

                // These ids cover every status. A slot already freed by `SetOperationError` above
                // is skipped by the `Contains` check, so nothing is released twice.
                resourceIntensiveOps = hostOperations.Values
                    .SelectMany(p => p)
                    .Where(op => IsResourceIntensiveOperation(op.Type))
                    .Select(op => op.Id)
                    .ToList();
            }
            else
            {
                operationsIdsAndTypes = new List<(Guid, OperationType)>();
                resourceIntensiveOps = new List<Guid>();
            }
        }

        // Error out running and waiting operations on the disconnected worker
        foreach (var (id, type) in operationsIdsAndTypes)
        {
            // On the manager, `SetOperationError` already frees the slot of each
            // resource-intensive job it fails.
            await SetOperationError(id, $"Operation {type} stopped due to a crash", null);
        }

        // Release leaked resource locks for resource-intensive operations on disconnected worker
        var host = GetHost(workerUri);
        var resourcesReleased = false;

        lock (_globalResourceLocks)
        {
            if (_globalResourceLocks.TryGetValue(host, out var resourceLock))
            {
                foreach (var opId in resourceIntensiveOps)
                {
                    if (resourceLock.Contains(opId))
                    {
                        _logger.LogDebug("ReleaseWorkerResources removing lock for operation {id} assigned to disconnected worker {uri}", opId, workerUri);
                        resourceLock.Remove(opId);
                        resourcesReleased = true;
                    }
                }
            }
        }

        // Trigger assignment of pending operations if we freed up resources
        if (resourcesReleased)
        {
            try
            {
                await TryAssignPendingOperations();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to assign pending operations after releasing worker resources for {uri}: {message}", workerUri, ex.Message);
            }
        }
    }

    /// <summary>
    /// A child process forwards the request. The manager only confirms a slot reserved earlier in
    /// `RequestNextOperation`; it never takes a new slot here. If no slot is held, the job is
    /// failed instead of being granted.
    /// </summary>
    public async Task RequestHostResources(OperationDto operationDto)
    {
        if (_isChildProcess)
        {
            await _longRunningOperationsNotificator.NotifyRequestHostResources(operationDto);
            return;
        }

        // Resources must already be pre-reserved by RequestNextOperation.
        // This method is just a confirmation - validates the reservation exists.
        var host = GetHost(operationDto.ProcessingHost);

        Operation? operation = null;

        // The job is looked up while the slot lock is held, so a release between the check and the
        // lookup cannot hand out a grant for a freed slot.
        lock (_globalResourceLocks)
        {
            if (!_globalResourceLocks.TryGetValue(host, out var resourceLock))
            {
                _logger.LogError("Host {host} requested resources for operation {id} but no lock set exists",
                    host, operationDto.Id);
                // An empty set is created so later requests for this host find one, but no slot is
                // added, so this request still fails.
                resourceLock = new HashSet<Guid>();
                _globalResourceLocks[host] = resourceLock;
            }

            // Validate that this operation is actually holding a slot
            if (!resourceLock.Contains(operationDto.Id))
            {
                _logger.LogError("Operation {id} on {host} requested resources but was not pre-reserved",
                    operationDto.Id, host);
                operation = null;
            }
            else
            {
                operation = GetFullOperation(operationDto.Id);
            }

            _logger.LogDebug("{host} confirming pre-reserved resources for {uri} ({count}/{max} slots used)",
                host, operationDto.ProcessingHost, resourceLock.Count, GetMaxConcurrentJobsForNode(operationDto.ProcessingHost));
        }

        // Send grant confirmation
        if (operation is not null)
        {
            await _longRunningOperationsNotificator.NotifyResourcesGranted(operation);
        }
        else
        {
            _logger.LogError("Failed to grant resources to operation {id}, marking as failed", operationDto.Id);
            // A job without a reserved slot is never started; it is reported as failed to clients.
            await SetOperationError(operationDto.Id, "Resource reservation validation failed", null);
        }
    }

    /// <summary>
    /// This is the release sent by a worker when a job no longer needs its slot. A child process
    /// forwards it, and the manager removes the slot and retries the queue.
    /// </summary>
    public async Task ReleaseHostResources(OperationDto operationDto)
    {
        if (_isChildProcess)
        {
            await _longRunningOperationsNotificator.NotifyReleaseHostResources(operationDto);
            return;
        }

        // Skip releasing if operation is already cancelled - the cancel flow already released resources
        // This avoids race condition where we try to remove a slot that was already removed
        if (operationDto.Status == OperationStatus.Cancelled.ToString())
        {
            _logger.LogDebug("Operation {id} was cancelled, resources already released during cancellation", operationDto.Id);
            return;
        }

        // Slots are keyed by host name, so several node URIs on the same host share one set and
        // one limit count.
        var host = GetHost(operationDto.ProcessingHost);
        var resourcesReleased = false;

        lock (_globalResourceLocks)
        {
            if (_globalResourceLocks.TryGetValue(host, out var resourceLock))
            {
                if (!resourceLock.Contains(operationDto.Id))
                {
                    // A missing id with an empty set usually means the slot was already freed by a
                    // result, error or cancel, so only the case with other slots still held is
                    // logged as an error.
                    if (resourceLock.Count > 0)
                    {
                        // There are active operations but this specific one isn't tracked.
                        _logger.LogError(
                            "{host} resource lock released by {opHost} but it was not in the locked set. Current locks: {locks}",
                            host, operationDto.ProcessingHost, string.Join(", ", resourceLock));
                    }
                    // If count is 0, the lock was already released (race condition) - this is fine
                }
                else
                {
                    resourceLock.Remove(operationDto.Id);
                    _logger.LogInformation(
                        "{uri} released resources for operation {id} ({count}/{max} slots used)",
                        operationDto.ProcessingHost, operationDto.Id, resourceLock.Count, GetMaxConcurrentJobsForNode(operationDto.ProcessingHost));
                    resourcesReleased = true;
                }
            }
            else
            {
                _logger.LogError(
                    "{host} resource lock released by {opHost} but no locks exist for this host",
                    host, operationDto.ProcessingHost);
            }
        }

        // Trigger checking pending queue now that resources are available
        if (resourcesReleased)
        {
            try
            {
                await TryAssignPendingOperations();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to assign pending operations after releasing host resources for {uri}: {message}", operationDto.ProcessingHost, ex.Message);
            }
        }
    }

    /// <summary>
    /// On the worker side, this passes the manager's grant to the local gateway so the waiting job
    /// can start. The gateway is not checked for null.
    /// </summary>
    public void ResourceGranted(Guid operationId)
    {
        using var scope = _serviceProvider.CreateScope();

        var gateway = scope.ServiceProvider.GetService<ILongRunningOperationsGateway>();
        var operation = GetFullOperation(operationId);
        if (operation is null)
        {
            _logger.LogError("Couldn't convert {id} to Operation", operationId);
            return;
        }

        gateway!.ResourceGranted(operation);
    }

    /// <summary>
    /// Loopback nodes use the local worker setting, and remote nodes use the limit they registered
    /// with. Example: a remote node that is not among the active nodes gets a limit of 1.
    /// </summary>
    private int GetMaxConcurrentJobsForNode(string nodeUri)
    {
        if (IsLocalhost(nodeUri))
        {
            return _workersSettings.MaxConcurrentJobs;
        }

        var activeNodes = _loadBalanceNodes.GetActiveNodes();
        if (activeNodes.TryGetValue(nodeUri, out var node))
        {
            return node.MaxConcurrentJobs;
        }

        return 1; // Default to 1 if node not found
    }

    private string GetHost(string uriString)
    {
        try
        {
            var uri = new Uri(uriString);
            return uri.Host;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to parse URI {uri}: {message}. Using original string as host.",
                uriString, ex.Message);
            // For strings `Uri` cannot parse, the scheme prefix is stripped and the text before
            // the first slash is kept, which may include a port.
            return uriString.Replace("http://", "").Replace("https://", "").Split('/')[0];
        }
    }

    /// <summary>
    /// This takes the first queued job the node may run and moves it into the node's map entry. A
    /// resource-intensive job also gets a slot reserved first. Returns null when nothing fits or
    /// the move fails.
    /// </summary>
    public async Task<Operation?> RequestNextOperation(string nodeUri)
    {
        Operation? assignedOperation = null;
        var operationsToKeep = new List<Operation>();

        // Try to assign one operation to this node
        while (_globalPendingQueue.TryDequeue(out var operation))
        {
            // A job is skipped when it needs local media and the node is remote, when a local node
            // has MaxCount 0 and the job does not need local media, or when the host has no free
            // slot.
            bool canAssign = true;

            // Check network topology constraint - media must be LOCAL to processor
            var requiresLocalhost = RequiresLocalhost(operation);
            if (requiresLocalhost && !IsLocalhost(nodeUri))
            {
                _logger.LogInformation(
                    "Operation {id} requires localhost but node {uri} is not localhost, skipping",
                    operation.Id, nodeUri);
                canAssign = false;
            }

            // Check capacity on localhost workers
            if (_workersSettings.MaxCount == 0 && IsLocalhost(nodeUri))
            {
                // With MaxCount 0, a loopback node takes only jobs that must run locally. That
                // overrides the earlier outcome, but for a loopback node that outcome was already
                // true.
                canAssign = requiresLocalhost;
                if (canAssign)
                {
                    _logger.LogInformation(
                        "Node {uri} MaxCount = 0, but allowing operation {id} which requires localhost.",
                        nodeUri, operation.Id);
                }
                else
                {
                    _logger.LogInformation("Node {uri} MaxCount = 0, skipping for operation {id}", nodeUri,
                        operation.Id);
                }
            }

            // Pre-reserve a resource slot for resource-intensive operations
            if (canAssign && IsResourceIntensiveOperation(operation.Type))
            {
                // The limit is read per node URI, but the slot set is shared by every URI with the
                // same host name.
                var host = GetHost(nodeUri);
                var maxConcurrentJobs = GetMaxConcurrentJobsForNode(nodeUri);

                lock (_globalResourceLocks)
                {
                    if (!_globalResourceLocks.TryGetValue(host, out var resourceLock))
                    {
                        resourceLock = [];
                        _globalResourceLocks[host] = resourceLock;
                    }

                    // Check if there's room - count includes both confirmed and pre-reserved
                    if (resourceLock.Count >= maxConcurrentJobs)
                    {
                        // Reserved slots count toward the limit whether or not they have been
                        // confirmed. Example: with a limit of 2 and two ids already in the set, a
                        // third job is skipped and waits.
                        canAssign = false;
                        _logger.LogInformation(
                            "Host {host} has {count}/{max} resource slots used, can't assign resource-intensive operation {id}",
                            host, resourceLock.Count, maxConcurrentJobs, operation.Id);
                    }
                    else
                    {
                        // Reserve a slot before sending to node
                        resourceLock.Add(operation.Id);
                        _logger.LogInformation("{host} reserved resources for operation {id} ({count}/{max} slots used)",
                            host, operation.Id, resourceLock.Count, maxConcurrentJobs);
                    }
                }
            }

            // At most one job is taken per call; `TryAssignPendingOperations` calls again for each
            // node.
            if (canAssign)
            {
                assignedOperation = operation;
                break;
            }

            operationsToKeep.Add(operation);
        }

        // Re-enqueue operations we couldn't assign
        foreach (var op in operationsToKeep)
        {
            // Skipped jobs go back behind any jobs not yet dequeued. Example: with [A, B, C], A
            // skipped and B taken, the queue becomes [C, A].
            _globalPendingQueue.Enqueue(op);
        }

        if (assignedOperation != null)
        {
            try
            {
                // Successfully assigned - update dictionaries
                lock (_syncObject)
                {
                    // The job is removed from the unassigned bucket before it is filed under the
                    // node, because `AddOrUpdateOperation` does not remove entries under the old
                    // host.
                    if (_globalOperationsDictionary.TryGetValue(string.Empty, out var projectDict) &&
                        projectDict.TryGetValue(assignedOperation.ProjectId, out var projectOps))
                    {
                        projectDict[assignedOperation.ProjectId] = projectOps
                            .Where(op => op.Id != assignedOperation.Id)
                            .ToList();
                    }
                }

                // The job's host is now the full node URI, so later map lookups by this job's host
                // use that key.
                assignedOperation.UpdateProcessingHost(nodeUri);
                await AddOrUpdateOperation(assignedOperation);

                _logger.LogInformation("Assigned operation {OperationId} ({type}) to node {uri}",
                    assignedOperation.Id, assignedOperation.Type, nodeUri);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Failed to complete assignment of operation {OperationId} to node {uri}: {message}. Rolling back.",
                    assignedOperation.Id, nodeUri, ex.Message);

                // Put back in queue
                _globalPendingQueue.Enqueue(assignedOperation);

                // Release reserved resources if any
                if (IsResourceIntensiveOperation(assignedOperation.Type))
                {
                    // Rolling back also frees the reserved slot. Otherwise the host would stay at
                    // its limit with no job holding the slot.
                    var host = GetHost(nodeUri);
                    lock (_globalResourceLocks)
                    {
                        if (_globalResourceLocks.TryGetValue(host, out var resourceLock))
                        {
                            resourceLock.Remove(assignedOperation.Id);
                            _logger.LogInformation(
                                "RequestNextOperation rollback: released reserved resources for operation {id} on {host}",
                                assignedOperation.Id, host);
                        }
                    }
                }

                // The job is back at the end of the queue, and the caller sees null, as if no job
                // fitted.
                return null;
            }
        }

        return assignedOperation;
    }

    /// <summary>
    /// Reverts an operation assignment when the send to remote node fails.
    /// Releases any reserved resources and re-adds the operation to the pending queue.
    /// </summary>
    private async Task RevertOperationAssignment(Operation operation, string nodeUri)
    {
        // This undoes an assignment whose send to the node failed. It frees the slot, moves the
        // job from the node's map entry back to the unassigned bucket, clears its host and puts it
        // at the front of the queue so it is tried first.
        var host = GetHost(nodeUri);

        // Release reserved resources for resource-intensive operations
        if (IsResourceIntensiveOperation(operation.Type))
        {
            lock (_globalResourceLocks)
            {
                if (_globalResourceLocks.TryGetValue(host, out var resourceLock))
                {
                    if (resourceLock.Remove(operation.Id))
                    {
                        _logger.LogInformation(
                            "Reverted resource reservation for operation {id} on {host} ({count}/{max} slots used)",
                            operation.Id, host, resourceLock.Count, GetMaxConcurrentJobsForNode(nodeUri));
                    }
                }
            }
        }

        // Remove from the node's operation list and re-add to pending queue
        lock (_syncObject)
        {
            // Remove from the specific node's list
            if (_globalOperationsDictionary.TryGetValue(nodeUri, out var nodeDict) &&
                nodeDict.TryGetValue(operation.ProjectId, out var nodeOps))
            {
                // The job is removed by id from the node's list, reversing the insert made by
                // `AddOrUpdateOperation` during assignment.
                nodeDict[operation.ProjectId] = nodeOps.Where(op => op.Id != operation.Id).ToList();
            }

            // Update processing host back to empty (unassigned)
            operation.UpdateProcessingHost(string.Empty);

            // Add back to pending list
            if (!_globalOperationsDictionary.TryGetValue(string.Empty, out var pendingDict))
            {
                // The unassigned bucket may not exist yet, because the map is seeded only with
                // "localhost".
                pendingDict = new Dictionary<Guid, List<Operation>>();
                _globalOperationsDictionary[string.Empty] = pendingDict;
            }

            if (!pendingDict.TryGetValue(operation.ProjectId, out var pendingOps))
            {
                pendingOps = new List<Operation>();
                pendingDict[operation.ProjectId] = pendingOps;
            }

            // The job has to be in the map as well as the queue, since lookups by id read only the
            // map.
            pendingOps.Add(operation);

            // Re-enqueue the operation
            var itemsToKeep = new List<Operation> { operation };
            // The reverted job is placed first and the whole queue is drained behind it. Example:
            // with [C, D] queued, reverting B gives [B, C, D].
            while (_globalPendingQueue.TryDequeue(out var item))
            {
                itemsToKeep.Add(item);
            }

            // Re-enqueue in the original order
            foreach (var item in itemsToKeep)
            {
                _globalPendingQueue.Enqueue(item);
            }
        }

        // Notify clients that the operation is back in the pending list
        await _longRunningOperationsNotificator.UpdateOperationsList(GetAllOperations());

        _logger.LogInformation("Operation {OperationId} reverted to pending queue after failed send to {uri}",
            operation.Id, nodeUri);
    }

    /// <summary>
    /// This offers each connected node one queued job per pass and sends that job to the node. It
    /// waits first for the process manager to be ready and for at least one node to appear. A
    /// failed send reverts that one assignment and the loop moves on to the next node.
    /// </summary>
    private async Task TryAssignPendingOperations()
    {
        if (_globalPendingQueue.IsEmpty) return;

        // Node entries pair a node URI with the connection it is reached on; the URI picks the job
        // and the connection receives it.
        var availableNodes = _loadBalanceNodes.GetNodesConnectionIds();

        using var scope = _serviceProvider.CreateScope();
        var processManager = scope.ServiceProvider.GetService<IProcessIsolationManager>();
        if (processManager != null)
        {
            await processManager.WaitForReady();
        }

        // Wait for nodes to be available (up to 30 seconds)
        var startTime = Stopwatch.GetTimestamp();
        // The wait polls once per second for up to 30 seconds. With no node after that, the loop
        // below does nothing and jobs stay queued.
        while (Stopwatch.GetElapsedTime(startTime) < TimeSpan.FromSeconds(30) && availableNodes.Count == 0)
        {
            await Task.Delay(1000);
            availableNodes = _loadBalanceNodes.GetNodesConnectionIds();
        }

        _logger.LogInformation("TryAssignPendingOperations: {pending} pending, {count} available nodes: [{nodes}]",
            _globalPendingQueue.Count, availableNodes.Count, string.Join(", ", availableNodes.Keys));

        // Try to assign operations to nodes with capacity
        foreach (var node in availableNodes)
        {
            if (_globalPendingQueue.IsEmpty) break;

            // The active-node filter applies only when there is more than one node, so a lone node
            // is always offered work.
            if (availableNodes.Count > 1 && processManager != null)
            {
                if (!processManager.IsActiveNode(node.Key))
                {
                    _logger.LogInformation("Ignore {node} - not active", node.Key);
                    continue;
                }
            }

            if (_loadBalanceSettings.Role == LoadBalanceSettings.RoleType.Worker)
            {
                // A worker does not send jobs back to the main node it redirects to.
                if (node.Key == _loadBalanceSettings.MainNode.RedirectUri)
                    continue;
            }

            // Each node gets at most one job per pass. More jobs are assigned when later releases,
            // node additions or enqueues call this again.
            var operation = await RequestNextOperation(node.Key);
            if (operation != null)
            {
                try
                {
                    await _longRunningOperationsNotificator.EnqueueOperationRemote(operation, node.Value);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex,
                        "Failed to send operation {OperationId} to node {uri}: {message}. Reverting assignment.",
                        operation.Id, node.Key, ex.Message);
                    // Release reservation and revert dictionary move
                    await RevertOperationAssignment(operation, node.Key);
                }
            }
        }
    }

    /// <summary>
    /// The name is parsed case-insensitively, so "autotimestamp" works. An unknown name makes
    /// `Enum.Parse` throw ArgumentException.
    /// </summary>
    public bool IsResourceIntensiveOperation(string ot)
    {
        var operationType = (OperationType)Enum.Parse(typeof(OperationType), ot, true);
        return IsResourceIntensiveOperation(operationType);
    }

    /// <summary>
    /// The true entries mark jobs that must hold a host slot. An enum value not listed here throws,
    /// so a new type needs an entry.
    /// </summary>
    public bool IsResourceIntensiveOperation(OperationType ot) => ot switch
    {
        OperationType.SpeechToText => false,
        OperationType.ExportSubtitle => false,
        OperationType.ExportCaption => false,
        OperationType.ExportAvid => false,
        OperationType.ExportMcc => false,
        OperationType.ExportTtml => false,
        OperationType.ExtractEmbedCC => false,
        OperationType.ExportEmbedCC => false,
        OperationType.ExportTeletext => false,
        OperationType.ExportDvbTeletext => false,
        OperationType.ExportSubtitleOverlay => true,
        OperationType.ExportSubtitleBurnIn => true,
        OperationType.AutoTimeStamp => true,
        OperationType.LocalSpeechToText => true,
        OperationType.LocalTranslator => true,
        _ => throw new ArgumentException($"unknown operation type {ot}")
    };

    /// <summary>
    /// This moves a Waiting job to the head of the queue and retries assignment. It fails when the
    /// job is unknown, not Waiting or not in the queue.
    /// </summary>
    public async Task<Result> PrioritizeOperation(Guid operationId)
    {
        var operation = GetFullOperation(operationId);
        if (operation is null)
        {
            return new NotFound<Operation>(operationId.ToString());
        }

        // Can only prioritize waiting operations
        if (operation.Status != OperationStatus.Waiting)
        {
            return new Failure($"Cannot prioritize operation {operationId}: operation is not in waiting state");
        }

        // The queue is drained to find the job. If it is not there, everything is put back in the
        // same order with nothing changed.
        bool found = false;
        var remainingOperations = new List<Operation>();

        // Find and remove the operation from pending queue
        while (_globalPendingQueue.TryDequeue(out var pendingOp))
        {
            if (pendingOp.Id == operationId)
            {
                found = true;
            }
            else
            {
                remainingOperations.Add(pendingOp);
            }
        }

        if (!found)
        {
            // Re-add remaining operations
            foreach (var op in remainingOperations)
            {
                _globalPendingQueue.Enqueue(op);
            }
            // A job can be Waiting without being queued, for example after `RequestNextOperation`
            // gave it to a node that has not started it yet.
            return new Failure($"Operation {operationId} not found in pending queue");
        }

        // Re-add operation at front of queue
        _globalPendingQueue.Enqueue(operation);

        // Re-add remaining operations after it
        foreach (var op in remainingOperations)
        {
            _globalPendingQueue.Enqueue(op);
        }

        _logger.LogInformation("Operation {OperationId} prioritized and moved to front of queue", operationId);

        // Notify clients of the queue change
        await _longRunningOperationsNotificator.UpdateOperationsList(GetAllOperations());

        // Try to assign the prioritized operation immediately
        try
        {
            // The job is at the head of the queue, so the next node with room takes it first.
            await TryAssignPendingOperations();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to assign prioritized operation {OperationId}: {message}",
                operationId, ex.Message);
        }

        return new Success();
    }

    /// <summary>
    /// Handles the failure of an EnqueueOperationRemote call to a worker node.
    /// Reverts the operation assignment and re-adds it to the pending queue.
    /// </summary>
    public async Task HandleOperationEnqueueFailure(Guid operationId, string workerUri, string errorMessage)
    {
        // This is called when a worker reports that it could not accept a job sent to it. The
        // assignment is reverted so the job goes back to the head of the queue.
        var operation = GetFullOperation(operationId);
        if (operation is null)
        {
            _logger.LogWarning("HandleOperationEnqueueFailure: Operation {id} not found", operationId);
            return;
        }

        _logger.LogError(
            "Operation {id} failed to enqueue on worker {uri}: {error}. Reverting assignment.",
            operationId, workerUri, errorMessage);

        await RevertOperationAssignment(operation, workerUri);
    }
}
