/*
 * Keeps the central record of operations: it enqueues them, tracks status, results, errors,
 * progress and host resources, and answers queries and counts.
 */
using Microsoft.AspNetCore.Mvc;

using Obratia.Stanza.LongRunningOperations;
using Obratia.Stanza.LongRunningOperations.Operations;
using Obratia.Stanza.SignalR.Dto;

namespace Obratia.Stanza.LongRunningOperations;

public interface ILongRunningOperationsScheduler
{
    Task EnqueueOperation(Operation operation);

    Task OtherOperationIsRunning(string type, string callerId);

    Task UpdateOperationStatus(Guid operationId, OperationStatus operationStatus);

    /// <summary>
    /// clientsGroup defaults to an empty string when the caller does not pass one.
    /// </summary>
    Task SetOperationError(Guid operationId, string errorMessage, string clientsGroup = "");

    Task OperationCompleted(Guid operationId);

    /// <summary>
    /// forwarded defaults to false; UpdateDbNonExportOperationResult below takes the
    /// NonExportOperationResult form instead.
    /// </summary>
    Task UpdateOperationResult(Guid operationId, OperationResult operationResult, bool forwarded = false);

    Task UpdateDbNonExportOperationResult(Guid operationId, NonExportOperationResult operationResult);

    Task RecreateOperation(SpecificOperationDto operationDto);

    FileStreamResult GetResultStreamForOperation(Guid operationId);

    IEnumerable<OperationDto> GetAllOperations();
        
    IEnumerable<OperationDto> GetOperationsForProject(Guid projectId);

    Task<Result> DeleteOperationResult(Guid operationId, Guid projectId);

    Task ReportOperationProgress(Guid operationId, float progress);

    Task ReportOperationProgress(string taskName, float progress, Guid baseTaskId, string clientsGroup);
        
    Task NotifyProgramUpdated(ProgramDto programDto);

    Task OperationStarted(OperationDto operationDto);
        
    Operation GetFullOperation(Guid operationId);

    Task<Result> CancelOperation(Guid operationId);

    Task FinishRemoteCancel(Guid operationId);

    Task RequestHostResources(OperationDto operationDto);

    Task ReleaseHostResources(OperationDto operationDto);

    /// <summary>
    /// Synchronous and keyed by Guid, while the gateway's version takes the whole Operation.
    /// </summary>
    void ResourceGranted(Guid operationId);

    bool IsResourceIntensiveOperation(OperationType op);

    Task ReleaseWorkerResources(string host);

    Task AppendProgram(Guid programId, string ttml, bool first, bool last);

    /// <summary>
    /// Five counters, one per OperationStatus member (Finished, Running, Waiting, Failed and
    /// Cancelled), each returning an int.
    /// </summary>
    int FinishedOperations();

    int RunningOperations();

    int WaitingOperations();

    int FailedOperations();

    int CancelledOperations();
}
