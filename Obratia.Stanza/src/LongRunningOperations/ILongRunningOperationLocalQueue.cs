/*
 * Keeps a local store of operations: it enqueues them, lists or cancels waiting ones, tests for
 * one by id and tries to take the next ones. GetQueuesAsync exposes the underlying
 * ConcurrentQueue<Operation> collections.
 */
using System.Collections.Concurrent;
using Obratia.Stanza.LongRunningOperations.Operations;

namespace Obratia.Stanza.LongRunningOperations;

public interface ILongRunningOperationLocalQueue
{
    void EnqueueOperationLocally(Operation operation);

    IEnumerable<Operation> GetWaitingOperations();

    Task<IEnumerable<ConcurrentQueue<Operation>>> GetQueuesAsync(CancellationToken cancellationToken);

    void CancelWaitingOperation(Guid operationId);

    void TryGetNextOperations();

    bool HasOperation(Guid operationId);
}
