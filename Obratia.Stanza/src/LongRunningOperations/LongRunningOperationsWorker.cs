/*
 * Runs long-running operations in the background and tracks them until they finish. ExecuteAsync
 * loops until shutdown. Each pass marks newly waiting operations as Waiting, then starts one task
 * per queue returned by the local queue. Each task takes one operation: a resource-intensive one
 * is handed to the scheduler as a resource request, and any other runs at once through
 * ProcessOperationNow. _scheduledOperations is shared with CancelOperation and IsRunningOperation,
 * and every access to it goes through _syncObject. That set is how a cancel request finds the
 * operation, so an operation must be added before its status can change.
 */
using System.Collections.Concurrent;
using Obratia.Stanza.LongRunningOperations.Operations;
using Obratia.Stanza.SignalR.Dto;

namespace Obratia.Stanza.LongRunningOperations;

public class LongRunningOperationsWorker : BackgroundService
{
    private readonly ILongRunningOperationsScheduler _longRunningOperationsScheduler;
    private readonly ILongRunningOperationLocalQueue _operationsLocalQueue;
    private readonly ILogger<LongRunningOperationsWorker> _logger;
    /// <summary>
    /// Guards _scheduledOperations, which ExecuteAsync, the queue tasks and outside callers of
    /// CancelOperation and IsRunningOperation all touch at the same time.
    /// </summary>
    private readonly object _syncObject = new();
    /// <summary>
    /// Holds every operation this worker knows to be waiting or running, as judged by Operation's
    /// own equality; an entry is removed only in ProcessOperationNow's finally block.
    /// </summary>
    private readonly HashSet<Operation> _scheduledOperations = [];
    
    public LongRunningOperationsWorker(
        ILongRunningOperationsScheduler longRunningOperationsScheduler,
        ILogger<LongRunningOperationsWorker> logger,
        ILongRunningOperationLocalQueue operationsLocalQueue)
    {
        _longRunningOperationsScheduler = longRunningOperationsScheduler;
        _logger = logger;
        _operationsLocalQueue = operationsLocalQueue;
    }
    
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            // Waiting operations are reported to the scheduler and tracked here, so
            // CancelOperation can find them before they start and route them to
            // CancelWaitingOperation.
            var waitingOperations = _operationsLocalQueue.GetWaitingOperations();
            foreach (var operation in waitingOperations)
            {
                await _longRunningOperationsScheduler.UpdateOperationStatus(operation.Id, OperationStatus.Waiting);
                AddOperationScheduledOperationsList(operation);
            }
            
            var operationQueues = await _operationsLocalQueue.GetQueuesAsync(stoppingToken);
            foreach (var queue in operationQueues)
            {
                // The task is not awaited, so the loop goes on to the next queue and pass while
                // earlier operations are still running.
                _ = ProcessOperationQueue(queue);
            }
        }
    }

    private async Task ProcessOperationQueue(ConcurrentQueue<Operation> queue)
    {
        // An empty queue is skipped; each call takes at most one operation from its queue.
        if (!queue.TryDequeue(out var operation))
        {
            return;
        }
        
        if (_longRunningOperationsScheduler.IsResourceIntensiveOperation(operation.Type))
        {
            // The operation does not start here; it runs only when ProcessOperationNow is later
            // called for it, and that method's finally block releases the resources requested
            // here.
            await _longRunningOperationsScheduler.RequestHostResources(OperationDto.ToDto(operation));
        }
        else
        {
            await ProcessOperationNow(operation);
        }
    }

    public async Task ProcessOperationNow(Operation operation)
    {
        // Added first, so an operation that bypassed the waiting list can still be found by
        // UpdateScheduledOperationStatus and CancelOperation.
        AddOperationScheduledOperationsList(operation);
        
        try
        {
            _logger.LogInformation("Starting {OperationType} operation Id: {OperationId} for project: {ProjectId}", operation.Type, operation.Id, operation.ProjectId);
            // The in-memory status is set before the scheduler is told, so IsRunningOperation and
            // CancelOperation see Running as soon as Start can begin.
            UpdateScheduledOperationStatus(operation.Id, OperationStatus.Running);
            await _longRunningOperationsScheduler.UpdateOperationStatus(operation.Id, OperationStatus.Running);

            var result = await operation.Start();
            await _longRunningOperationsScheduler.UpdateOperationResult(operation.Id, result);
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Operation id: {OperationId} has been canceled by user", operation.Id);
            // A cancelled run records a result listing "Cancelled by user" and reports the cancel
            // to the scheduler as an error, not as a normal result.
            operation.UpdateOperationResult(new ExportOperationResult(string.Empty, string.Empty, ["Cancelled by user"]));
            await _longRunningOperationsScheduler.SetOperationError(operation.Id, "Operation cancelled by user");
        }
        catch (Exception ex)
        {
            _logger.LogError("Operation id: {OperationId} failed. Error: {error}, {StackTrace}", operation.Id, ex.Message, ex.StackTrace);
            await _longRunningOperationsScheduler.SetOperationError(operation.Id, ex.Message);
        }
        finally
        {
            // Runs on success, failure and cancel alike, so resources requested in
            // ProcessOperationQueue are always released for resource-intensive types.
            if (_longRunningOperationsScheduler.IsResourceIntensiveOperation(operation.Type))
            {
                await _longRunningOperationsScheduler.ReleaseHostResources(OperationDto.ToDto(operation));
            }

            await _longRunningOperationsScheduler.OperationCompleted(operation.Id);
            RemoveOperationFromScheduledOperationsList(operation);
            // Frees the way for the next queued work only after the finished operation has left
            // the tracking set.
            _operationsLocalQueue.TryGetNextOperations();
        }
    }

    private void RemoveOperationFromScheduledOperationsList(Operation operation)
    {
        lock (_syncObject)
        {
            _scheduledOperations.Remove(operation);
        }
    }

    private void AddOperationScheduledOperationsList(Operation operation)
    {
        lock (_syncObject)
        {
            if (!_scheduledOperations.Contains(operation))
            {
                _scheduledOperations.Add(operation);
            }
        }
    }

    private void UpdateScheduledOperationStatus(Guid operationId, OperationStatus status)
    {
        Operation? operation;
        lock (_syncObject)
        {
            // Callers add the operation before updating it, as ProcessOperationNow does, so the id
            // is expected to be present.
            operation = _scheduledOperations.First(x => x.Id == operationId);
        }

        operation?.UpdateOperationStatus(status);
    }

    public Result CancelOperation(Guid operationId)
    {
        lock (_syncObject)
        {
            var operation = _scheduledOperations.FirstOrDefault(operation => operation.Id == operationId);
            if (operation == null)
            {
                return new Failure("Cannot find operation to cancel");
            }
            
            // A running operation is stopped through its token, which Start passes to its
            // converter; one not yet running is removed from the local queue instead.
            if (operation.Status == OperationStatus.Running)
            {
                operation.CancellationTokenSource.Cancel();
            }
            else
            {
                _operationsLocalQueue.CancelWaitingOperation(operationId);
            }

            // The stored result is deleted in both cases while the lock is still held.
            _longRunningOperationsScheduler.DeleteOperationResult(operation.Id, operation.ProjectId);
        }

        return new Success();
    }

    public bool IsRunningOperation(Guid operationId)
    {
        lock (_syncObject)
        {
            // True only for a tracked operation whose in-memory status is Running; waiting or
            // unknown ids give false.
            return _scheduledOperations.Any(operation => operation.Id == operationId && operation.Status == OperationStatus.Running);
        }
    }
}
