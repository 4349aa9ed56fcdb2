/*
 * Pushes program, operation and resource events to clients and remote hosts. Every member returns
 * Task, and the one member with a body chains program appends so that each waits for the one
 * before it.
 */
using Obratia.Stanza.LongRunningOperations.Operations;
using Obratia.Stanza.SignalR.Dto;

namespace Obratia.Stanza.LongRunningOperations;

public interface ILongRunningOperationsNotificator
{
    Task UpdateProgram(ProgramDto programDto);

    Task NotifyProgramUpdated(ProgramDto programDto);

    Task NotifyProgramPatched(ProgramPatchDto programPatchDto, Guid projectId);

    /// <summary>
    /// last defaults to false, so callers that omit it send a non-final chunk.
    /// </summary>
    Task NotifyProgramAppended(Guid programId, string ttml, bool first, bool last = false);

    /// <summary>
    /// Sends the append once the previous one has gone, so a converter's chunks arrive in order.
    /// </summary>
    async Task NotifyProgramAppendedAfter(Task previous, Guid programId, string ttml, bool first)
    {
        // Awaiting previous first keeps the order; if previous faults or is cancelled, its
        // exception is rethrown here and this append is never sent.
        await previous;
        // last is not passed, so appends sent this way always carry last = false; a true last flag
        // needs a direct NotifyProgramAppended call.
        await NotifyProgramAppended(programId, ttml, first);
    }

    Task SetProjectException(string error, Guid operationId, string clientsGroup = "");

    /// <summary>
    /// Two progress overloads: one is keyed by task name, base operation id and client group, the
    /// other by operation id alone.
    /// </summary>
    Task ReportOperationProgress(string taskName, float progress, Guid baseOperationId, string clientsGroup);

    Task ReportOperationProgress(float progress, Guid operationId);

    Task NotifyOperationStarted(OperationDto operationDto);

    Task NotifyOperationCompleted(Guid operationId);

    Task NotifyOtherOperationIsRunning(string operationType, string client);

    Task UpdateOperationsList(IEnumerable<OperationDto> operationDtos);

    Task EnqueueOperationRemote(Operation operation, string hostConnectionId);

    Task SendOperationResult(Guid operationId, OperationResult operationResult);

    Task CancelOperationRemote(Operation operation);

    Task NotifyRequestHostResources(OperationDto operationDto);

    Task NotifyReleaseHostResources(OperationDto operationDto);

    Task NotifyResourcesGranted(Operation operation);

    Task DeleteOperationResult(OperationDto operationDto);
}
