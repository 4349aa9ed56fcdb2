/*
 * Contract for pushing project and program changes to clients: additions, updates, patches and
 * removals, long-running operation lists with their start, progress and finish, errors, undo/redo
 * availability, caption validation results and import progress. Long-running operations are
 * matched by Guid from start through progress to finish.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Obratia.Stanza.SignalR.Dto;
using Obratia.Stanza.UndoRedo;
using Obratia.Stanza.Validation;

namespace Obratia.Stanza.SignalR
{
    public interface IUpdatesClient
    {
        Task NotifyProjectAdded(ProjectFullDto fileAdded);
        Task NotifyProjectUpdated(ProjectFullDto fileUpdated);
        Task NotifyProjectRemoved(ProjectFullDto fileRemoved);
        Task NotifyProjectLongRunningOperations(IEnumerable<OperationDto> operationsList);
        Task NotifyProjectLongRunningOperationsProgress(Guid operationId, float progressValue);
        Task NotifyOtherLongOperationIsRunning(string type);
        Task NotifyLongRunningOperationStart(OperationDto operation);
        Task NotifyLongRunningOperationFinished(Guid operationId);
        Task NotifyProjectException(string errorMessage);
        Task DisconnectedByAdmin(Guid projectId);
        Task NotifyProgramAdded(ProgramDto programAdded);
        Task NotifyProgramUpdated(ProgramDto programUpdated);
        /// <summary>
        /// Patched carries a ProgramPatchDto instead of a full ProgramDto.
        /// </summary>
        Task NotifyProgramPatched(ProgramPatchDto patchDto);
        Task NotifyProgramRemoved(ProgramDto programRemoved);
        Task NotifyUndoRedo(CanUndoRedo undoRedoInfo);
        Task NotifyCaptionValidated(ValidationErrors errors);
        Task NotifyCaptionBatchValidated(IEnumerable<ValidationErrors> errors);
        /// <summary>
        /// Import progress is reported per named process and context Guid.
        /// </summary>
        Task NotifyImportProgress(string process, float progress, Guid context);
    }
}
