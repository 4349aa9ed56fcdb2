/*
 * Asynchronous message contract for export work, grouped by its inline comments into connection
 * setup, the operation queue, host resource management and operation history. Operations are
 * identified by Guid throughout, so progress, results, cancellation and resource grants can be
 * matched to an operation that was started or enqueued earlier. Some calls also carry a clients
 * group or a version string.
 */
using System;
using System.Threading.Tasks;
using Obratia.Stanza.LongRunningOperations.Operations;
using Obratia.Stanza.SignalR.Dto;

namespace Obratia.Stanza.SignalR
{
    public interface IExportClient
    {
        Task UpdateNodeExportConnectionId(string connectionId, string version);
        Task ReceivedExportConnectionId();
        Task RegisterWorkerConnection(string version);
        // operation queue
        Task EnqueueOperationRemotely(SpecificOperationDto operationDto);
        Task ReportOperationProgress(Guid operationId, float progress);
        Task UpdateProgram(ProgramDto programDto);
        Task SetProjectException(string error, string clientsGroup, Guid operationId);
        Task ReportOperationProgressWithName(string taskName, float progress, Guid baseOperationId, string clientsGroup);
        Task NotifyOperationStarted(OperationDto operationDto);
        Task NotifyOperationCompleted(Guid operationId);
        Task NotifyOtherOperationIsRunning(string operationType, string client);
        Task SendExportOperationResult(Guid operationId, ExportOperationResult operationResult);
        Task SendNonExportOperationResult(Guid operationId, NonExportOperationResult operationResult);
        Task CancelRemoteOperation(Guid operationId);
        Task FinishRemoteCancel(Guid operationId);
        // resource management
        Task NotifyRequestHostResources(OperationDto operationDto);
        Task NotifyReleaseHostResources(OperationDto operationDto);
        Task NotifyResourcesGranted(Guid operationId);
        // operation history
        Task DeleteOperationResult(OperationDto operationDto);
        /// <summary>
        /// Sends a program's TTML in pieces, where first and last mark the opening and closing
        /// piece for that program ID.
        /// </summary>
        Task AppendProgram(Guid programId, string ttml, bool first, bool last);
    }
}
