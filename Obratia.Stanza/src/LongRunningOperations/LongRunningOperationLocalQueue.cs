/*
 * Holds operations in per-project concurrent queues keyed by project id, with a lock guarding the
 * dictionary and a semaphore counting wake-ups for a consumer. EnqueueOperationLocally appends an
 * operation and releases the semaphore. GetQueuesAsync waits on the semaphore, then returns the
 * non-empty queue objects themselves. CancelWaitingOperation rebuilds every queue without the
 * given id.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using Obratia.Stanza.LongRunningOperations.Operations;
using Obratia.Stanza.Settings;

namespace Obratia.Stanza.LongRunningOperations;

public class LongRunningOperationLocalQueue : ILongRunningOperationLocalQueue
{
    private readonly ILogger<LongRunningOperationLocalQueue> _logger;

    public LongRunningOperationLocalQueue(ILogger<LongRunningOperationLocalQueue> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Replaced wholesale by CancelWaitingOperation, so it is only read or written under
    /// _syncObject.
    /// </summary>
    Dictionary<Guid, ConcurrentQueue<Operation>> _localLongRunningOperationsQueues = new();
    readonly object _syncObject = new();
    
    /// <summary>
    /// Starts at zero, so GetQueuesAsync blocks until a release. One count is added per enqueue, so
    /// a consumer can wake after the queues are drained and get an empty array.
    /// </summary>
    readonly SemaphoreSlim _semaphore = new(0);

    public IEnumerable<Operation> GetWaitingOperations()
    {
        lock (_syncObject)
        {
            // ToArray runs the query inside the lock rather than after it is released.
            return _localLongRunningOperationsQueues
                .SelectMany(kv => kv.Value)
                .Where(operation => operation.Status == OperationStatus.Waiting)
                .ToArray();
        }
    }

    public bool HasOperation(Guid id)
    {
        lock (_syncObject)
        {
            return _localLongRunningOperationsQueues
                .SelectMany(kv => kv.Value)
                .Any(operation => operation.Id == id);
        }
    }

    public async Task<IEnumerable<ConcurrentQueue<Operation>>> GetQueuesAsync(CancellationToken cancellationToken)
    {
        // Waits outside the lock so enqueuers are not blocked while the consumer sleeps.
        await _semaphore.WaitAsync(cancellationToken);
        
        // fetch queued operations
        lock (_syncObject)
        {
            return _localLongRunningOperationsQueues
                .Values
                .Where(queue => !queue.IsEmpty)
                .ToArray();
        }
    }

    public void CancelWaitingOperation(Guid operationId)
    {
        lock (_syncObject)
        {
            // Keeps every key, including queues left empty. Queues returned earlier by
            // GetQueuesAsync are no longer in the dictionary.
            _localLongRunningOperationsQueues = _localLongRunningOperationsQueues
                .ToDictionary(kv => kv.Key, kv => new ConcurrentQueue<Operation>(kv.Value.Where(operation => operation.Id != operationId)));
        }
    }

    string sha256(string s)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s)));
    }

    public void EnqueueOperationLocally(Operation operation)
    {
        // For UNC locations, a failed write test is only logged; the operation is still queued.
        if (operation.ExportLocation is { IsUncPath: true })
        {
            ExportLocation.AuthenticateUncExportLocation(operation.ExportLocation);
            
            try
            {
                // Logs the username as the uppercase hex SHA-256 of its UTF-8 bytes, not in plain
                // text.
                _logger.LogDebug("Hashed credentials: {username}", sha256(operation.ExportLocation.Username));
                ExportLocation.TestExportLocation(operation.ExportLocation);
                _logger.LogDebug("Authenticated UNC export location {name}: {path}", operation.ExportLocation.Name, operation.ExportLocation.Path);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Couldn't write to UNC export location {name}: {path}, {message}", operation.ExportLocation.Name, operation.ExportLocation.Path, ex.Message);
            }
        }
        
        lock (_syncObject)
        {
            if (_localLongRunningOperationsQueues.TryGetValue(operation.ProjectId, out var _))
            {
                _localLongRunningOperationsQueues[operation.ProjectId].Enqueue(operation);
            }
            else
            {
                _localLongRunningOperationsQueues.Add(operation.ProjectId, new ConcurrentQueue<Operation>(new List<Operation> {operation}));
            }
        }

        _semaphore.Release();
    }
    
    public void TryGetNextOperations()
    {
        // Wakes a waiting consumer without adding work.
        _semaphore.Release();
    }
}
