/*
 * Snapshot of an embedded-caption extraction job for the web client. It carries the program id,
 * channel, skip-video flag and the job's program and project DTOs. Only the common fields are
 * copied into inherited members.
 */
using Obratia.Stanza.LongRunningOperations.Operations;

namespace Obratia.Stanza.SignalR.Dto;

public class ExtractEmbeddedCaptionsDto : SpecificOperationDto
{
    /// <summary>
    /// Constant ExtractEmbedCC marker.
    /// </summary>
    public OperationType Type => OperationType.ExtractEmbedCC;

    public Guid ProgramId { get; init; }
    public int Channel { get; init; }
    public bool SkipVideoData { get; init; }
    public bool DemoMode { get; init; }
    public ProgramDto ProgramDto { get; init; }
    public ProjectFullDto ProjectDto { get; init; }

    public ExtractEmbeddedCaptionsDto()
    {
    }

    /// <summary>
    /// ExportLocation and WorkflowSettings are never assigned here, so they keep whatever the base
    /// type starts them with.
    /// </summary>
    public ExtractEmbeddedCaptionsDto(ExtractEmbededCaptions operation)
    {
        Id = operation.Id;
        ProcessingHost = operation.ProcessingHost;
        ProjectId = operation.ProjectId;
        CallerId = operation.CallerId;
        ProgramsNames = operation.ProgramsNames;
        Status = operation.Status.ToString();
        DateModified = operation.DateModified;
        Batch = operation.Batch;
        Scheduled = operation.Scheduled;
        Error = operation.Error;
        OperationResult = operation.OperationResult;

        ProgramId = operation.ProgramId;
        Channel = operation.Channel;
        SkipVideoData = operation.SkipVideoData;
        DemoMode = operation.DemoMode;
        // ProjectDto and ProgramDto are assigned from the job as they stand; no new objects are
        // built.
        ProjectDto = operation.ProjectDto;
        ProgramDto = operation.ProgramDto;
    }
}
