/*
 * Snapshot of a SpeechToText job for the web client. The constructor copies the common job fields
 * into members inherited from SpecificOperationDto. In the same block, it copies the recognition
 * inputs: program id, selected channels, track, offset flag and project selection. It also copies
 * the credential and Speechmatics settings and job objects. Unlike the export DTOs, ExportLocation
 * and WorkflowSettings are not assigned. Init-only properties keep it fixed.
 */
using Obratia.Stanza.Avid;
using Obratia.Stanza.Converters;
using Obratia.Stanza.LongRunningOperations.Operations;
using Obratia.Stanza.Settings;

namespace Obratia.Stanza.SignalR.Dto;

public class SpeechToTextDto : SpecificOperationDto
{
    /// <summary>
    /// Get-only, always SpeechToText.
    /// </summary>
    public OperationType Type => OperationType.SpeechToText;

    public Guid ProgramId { get; init; }
    public TtsSettings TtsCredentials { get; init; }
    public AvidCredentials AvidCredentials { get; init; }
    /// <summary>
    /// Assigned straight from the job, so the DTO holds the job's own sequence.
    /// </summary>
    public IEnumerable<int> SelectedChannels { get; init; }
    public bool IsOffsetted { get; init; }
    public int TrackNumber { get; init; }
    public string SelectedSttProjectId { get; init; }
    public ProgramDto ProgramDto { get; init; }
    public ProjectFullDto ProjectDto { get; init; }
    public SpeechmaticsSettings SpeechmaticsSettings { get; init; }
    public SpeechmaticsJob SpeechmaticsJob { get; init; }

    /// <summary>
    /// Empty instance for object initializers; members stay at their defaults.
    /// </summary>
    public SpeechToTextDto()
    {
    }

    public SpeechToTextDto(SpeechToText operation)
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
        // The credential objects are assigned from the job as they are.
        TtsCredentials = operation.TtsCredentials;
        AvidCredentials = operation.AvidCredentials;
        SelectedChannels = operation.SelectedChannels;
        IsOffsetted = operation.IsOffsetted;
        TrackNumber = operation.TrackNumber;
        SelectedSttProjectId = operation.SelectedSttProjectId;
        ProjectDto = operation.ProjectDto;
        ProgramDto = operation.ProgramDto;
        SpeechmaticsSettings = operation.SpeechmaticsSettings;
        // SpeechmaticsJob is copied whether or not the job has filled it, so it can be null.
        SpeechmaticsJob = operation.SpeechmaticsJob;
    }
}
