/*
 * Pushes long-running-operation events to two SignalR hubs: a project hub whose clients get
 * progress, start, finish, list and error notices, and an export hub whose clients get most of the
 * same events plus work commands for processing hosts. Most methods broadcast to every client of
 * one or both hubs. Some target a group, either "file-updates-{projectId}" or a group given by the
 * caller, and others target a single connection. Connection ids for processing hosts are looked up
 * on each call through a load-balancer service. A host that cannot be resolved makes the send
 * quietly do nothing.
 */
using Microsoft.AspNetCore.SignalR;
using Obratia.Stanza.LongRunningOperations.Operations;
using Obratia.Stanza.ManagerModel;
using Obratia.Stanza.SignalR;
using Obratia.Stanza.SignalR.Dto;

namespace Obratia.Stanza.LongRunningOperations
{
    public class LongRunningOperationsNotificator : ILongRunningOperationsNotificator
    {
        private IHubContext<ProjectHub, IUpdatesClient> _projectHubContext;
        private IHubContext<ExportHub, IExportClient> _exportHubContext;
        private readonly ILogger<LongRunningOperationsNotificator> _logger;
        /// <summary>
        /// Kept so the load balancer is resolved inside a fresh scope on every lookup rather than
        /// captured once at construction.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;
        public LongRunningOperationsNotificator(IServiceProvider serviceProvider, IHubContext<ProjectHub, IUpdatesClient> projectHubContext, IHubContext<ExportHub, IExportClient> exportHubContext, ILogger<LongRunningOperationsNotificator> logger)
        {
            _serviceProvider = serviceProvider;
            _projectHubContext = projectHubContext;
            _exportHubContext = exportHubContext;
            _logger = logger;
        }

        public async Task UpdateProgram(ProgramDto programDto)
        {
            await _exportHubContext.Clients.All.UpdateProgram(programDto);
        }

        public async Task NotifyProgramUpdated(ProgramDto programDto)
        {
            // Only clients joined to the group for this DTO's ProjectId receive it. For ProjectId
            // 42 the group is "file-updates-42".
            await _projectHubContext.Clients.Group($"file-updates-{programDto.ProjectId}").NotifyProgramUpdated(programDto);
        }

        public async Task NotifyProgramPatched(ProgramPatchDto programPatchDto, Guid projectId)
        {
            // The group comes from the separate projectId argument, so it must match the group the
            // interested clients joined.
            await _projectHubContext.Clients.Group($"file-updates-{projectId}").NotifyProgramPatched(programPatchDto);
        }

        public async Task NotifyProgramAppended(Guid programId, string ttml, bool first, bool last)
        {
            // The first and last flags are forwarded unchanged to every export client; nothing
            // here checks their order or consistency.
            await _exportHubContext.Clients.All.AppendProgram(programId, ttml, first, last);
        }

        public async Task SetProjectException(string error, Guid operationId, string clientsGroup = "")
        {
            // A null or empty group widens the project-hub notice to all clients instead of one
            // group.
            if (string.IsNullOrEmpty(clientsGroup))
            {
                await _projectHubContext.Clients.All.NotifyProjectException(error);
            }
            else
            {
                await _projectHubContext.Clients.Group(clientsGroup).NotifyProjectException(error);
            }
            // The export hub is always told, whatever the group, and receives the group string as
            // given, even when it is empty.
            await _exportHubContext.Clients.All.SetProjectException(error, clientsGroup, operationId);
        }

        public async Task ReportOperationProgress(string taskName, float progress, Guid baseOperationId, string clientsGroup)
        {
            // Same routing as SetProjectException: no group means all project clients, otherwise
            // only that group.
            if (string.IsNullOrEmpty(clientsGroup))
            {
                await _projectHubContext.Clients.All.NotifyImportProgress(taskName, progress, baseOperationId);
            }
            else
            {
                await _projectHubContext.Clients.Group(clientsGroup).NotifyImportProgress(taskName, progress, baseOperationId);
            }
            await _exportHubContext.Clients.All.ReportOperationProgressWithName(taskName, progress, baseOperationId, clientsGroup);
        }

        public async Task ReportOperationProgress(float progress, Guid operationId)
        {
            // The sends are awaited in turn, so if the project-hub send throws, the export hub is
            // never told.
            await _projectHubContext.Clients.All.NotifyProjectLongRunningOperationsProgress(operationId, progress);
            await _exportHubContext.Clients.All.ReportOperationProgress(operationId, progress);
        }

        public async Task NotifyOperationStarted(OperationDto operationDto)
        {
            await _projectHubContext.Clients.All.NotifyLongRunningOperationStart(operationDto);
            await _exportHubContext.Clients.All.NotifyOperationStarted(operationDto);
        }

        public async Task NotifyOperationCompleted(Guid operationId)
        {
            await _projectHubContext.Clients.All.NotifyLongRunningOperationFinished(operationId);
            await _exportHubContext.Clients.All.NotifyOperationCompleted(operationId);
        }

        public async Task NotifyOtherOperationIsRunning(string operationType, string client)
        {
            // Only the requesting connection on the project hub hears that another operation
            // blocks it, while every export client learns both the operation type and that
            // connection id.
            await _projectHubContext.Clients.Client(client).NotifyOtherLongOperationIsRunning(operationType);
            await _exportHubContext.Clients.All.NotifyOtherOperationIsRunning(operationType, client);
        }

        public async Task NotifyRequestHostResources(OperationDto operationDto)
        {
            await _exportHubContext.Clients.All.NotifyRequestHostResources(operationDto);
        }

        public async Task NotifyReleaseHostResources(OperationDto operationDto)
        {
            await _exportHubContext.Clients.All.NotifyReleaseHostResources(operationDto);
        }

        public async Task NotifyResourcesGranted(Operation operation)
        {
            // A null id means the host could not be resolved, and then no grant is sent.
            string connectionId = GetConnectionId(operation.ProcessingHost);
            if (connectionId != null)
            {
                await _exportHubContext.Clients.Client(connectionId).NotifyResourcesGranted(operation.Id);
            }
        }

        public async Task DeleteOperationResult(OperationDto operationDto)
        {
            // Returns early on a missing host so no lookup is attempted for an operation that was
            // never placed on a host.
            if (string.IsNullOrEmpty(operationDto.ProcessingHost))
            {
                return;
            }
            string connectionId = GetConnectionId(operationDto.ProcessingHost);
            if (connectionId != null)
            {
                await _exportHubContext.Clients.Client(connectionId).DeleteOperationResult(operationDto);
            }
        }

        public async Task UpdateOperationsList(IEnumerable<OperationDto> operationDtos)
        {
            // Sends the whole list each time rather than a change, so receivers can replace their
            // view outright.
            await _projectHubContext.Clients.All.NotifyProjectLongRunningOperations(operationDtos);
        }

        public async Task SendOperationResult(Guid operationId, OperationResult operationResult)
        {
            // Results of any other type match neither case and are dropped without a message or
            // error.
            switch (operationResult)
            {
                case ExportOperationResult exportOperationResult:
                    await _exportHubContext.Clients.All.SendExportOperationResult(operationId, exportOperationResult);
                    break;
                case NonExportOperationResult result:
                    await _exportHubContext.Clients.All.SendNonExportOperationResult(operationId, result);
                    break;
            }
        }

        public async Task EnqueueOperationRemote(Operation operation, string hostConnectionId)
        {
            // Arms are tried top to bottom and the first match wins, so a type that matches
            // several arms takes the earliest one. An operation of an unlisted type throws here,
            // before anything is sent.
            SpecificOperationDto dto =
                operation switch
                {
                    Operations.AutoTimeStamp autotimestamp => new AutoTimeStampDto(autotimestamp),
                    LocalSpeechToText speechToText => new LocalSpeechToTextDto(speechToText),
                    LocalTranslator translator => new LocalTranslatorDto(translator),
                    ExportAvid exportAvid => new ExportAvidDto(exportAvid),
                    ExportMcc exportMcc => new ExportMccDto(exportMcc),
                    ExportCaptionFile exportFileCaption => new ExportCaptionFileDto(exportFileCaption),
                    ExportEmbedCC exportEmbedCC => new ExportEmbedCCDto(exportEmbedCC),
                    ExportSubtitleFile exportSubtitleFile => new ExportSubtitleFileDto(exportSubtitleFile),
                    ExportSubtitleBurnIn exportSubtitleBurnIn => new ExportSubtitleBurnInDto(exportSubtitleBurnIn),
                    ExportSubtitleOverlay exportSubtitleOverlay => new ExportSubtitleOverlayDto(exportSubtitleOverlay),
                    ExportTeletext exportTeletext => new ExportTeletextDto(exportTeletext),
                    ExportDvbTeletext exportDvbTeletext => new ExportDvbTeletextDto(exportDvbTeletext),
                    ExportTtml exportTtml => new ExportTtmlDto(exportTtml),
                    ExtractEmbededCaptions extractEmbededCaptions => new ExtractEmbeddedCaptionsDto(extractEmbededCaptions),
                    SpeechToText speechToText => new SpeechToTextDto(speechToText),
                    _ => throw new ArgumentOutOfRangeException("SpecificOperationDto", $"Failed to convert {nameof(Operation)} of unknown type: {operation}.")
                };
            // The DTO goes only to the given host connection; the id is used as passed and is not
            // checked against the load balancer.
            await _exportHubContext.Clients.Client(hostConnectionId).EnqueueOperationRemotely(dto);
        }

        /// <summary>
        /// Builds a new DI scope per call and disposes it on return, so scoped services used by the
        /// load balancer do not outlive the lookup.
        /// </summary>
        private string GetConnectionId(string processingHost)
        {
            try
            {
                using var scope = _serviceProvider.CreateScope();
                // GetService returns null when no implementation is registered; the call on the
                // next line then throws and is handled below.
                var loadBalancer = scope.ServiceProvider.GetService<ILoadBalanceNodes>();
                var nodesConnectionIds = loadBalancer.GetNodesConnectionIds();
                return nodesConnectionIds[processingHost];
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, nameof(GetConnectionId));
                return null;
            }
        }

        public async Task CancelOperationRemote(Operation operation)
        {
            // Cancellation is sent only to the host running the operation; if that host cannot be
            // resolved, nothing is sent and no error reaches the caller.
            string connectionId = GetConnectionId(operation.ProcessingHost);
            if (connectionId != null)
            {
                await _exportHubContext.Clients.Client(connectionId).CancelRemoteOperation(operation.Id);
            }
        }
    }
}
