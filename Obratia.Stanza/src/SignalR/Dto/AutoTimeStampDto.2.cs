/*
 * Snapshot of an AutoTimeStamp job for the web client. It carries the program id, chosen channels
 * and caption ids, offset flag, language, track and the video file. It also carries the job's
 * program and project DTOs. Common job fields go into inherited members; ExportLocation and
 * WorkflowSettings are not assigned.
 */
using Obratia.Stanza.LongRunningOperations.Operations;
using Obratia.Stanza.Ttml;

namespace Obratia.Stanza.SignalR.Dto;

public class AutoTimeStampDto : SpecificOperationDto
{
    /// <summary>
    /// Constant AutoTimeStamp marker.
    /// </summary>
    public OperationType Type => OperationType.AutoTimeStamp;

    /// <summary>
    /// These members have public setters and stay editable after construction. ProgramDto,
    /// ProjectDto and VideoFile are init-only.
    /// </summary>
    public Guid ProgramId { get; set; }
    public IEnumerable<int> SelectedChannels { get; set; }
    public IEnumerable<ParagraphId> SelectedCaptionIds { get; set; }
    public bool IsOffsetted { get; set; }
    public string Language { get; set; }
    public int Track { get; set; }
    public ProgramDto ProgramDto { get; init; }
    public ProjectFullDto ProjectDto { get; init; }
    public string VideoFile { get; init; }

    public AutoTimeStampDto()
    {
    }

    public AutoTimeStampDto(AutoTimeStamp operation)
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
        SelectedChannels = operation.SelectedChannels;
        // Caption ids are assigned as the job holds them, so an empty or null selection passes
        // through unchanged.
        SelectedCaptionIds = operation.SelectedCaptionIds;
        IsOffsetted = operation.IsOffsetted;
        Language = operation.Language;
        Track = operation.Track;
        ProjectDto = operation.ProjectDto;
        ProgramDto = operation.ProgramDto;
        VideoFile = operation.VideoFile;
    }
}
