/*
 * Snapshot of a LocalSpeechToText job for the web client. It carries what the run needs: program
 * id, channels, caption ids, language, track and video file. It also carries the model, the
 * translate and refine-timing flags, a prompt, optional mark-in and mark-out times, and the music
 * and non-verbal normalization choices. The constructor copies the common job fields into members
 * inherited from SpecificOperationDto, then all of these. ExportLocation and WorkflowSettings are
 * not assigned.
 */
using Obratia.Llm;
using Obratia.Stanza.Converters;
using Obratia.Stanza.LongRunningOperations.Operations;
using Obratia.Stanza.Ttml;

namespace Obratia.Stanza.SignalR.Dto;

public class LocalSpeechToTextDto : SpecificOperationDto
{
    /// <summary>
    /// Always LocalSpeechToText.
    /// </summary>
    public OperationType Type => OperationType.LocalSpeechToText;

    /// <summary>
    /// Settable after construction, unlike the init-only members below.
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
    public string Model { get; init; }
    public bool Translate { get; init; }
    public string Prompt { get; init; }
    public bool RefineTiming { get; init; }
    public bool DemoMode { get; init; }
    /// <summary>
    /// Nullable, so a job without mark points passes null through rather than 0.
    /// </summary>
    public double? MarkInTime { get; init; }
    public double? MarkOutTime { get; init; }
    public string NormalizeMusic { get; init; }
    /// <summary>
    /// Nullable, so null is kept distinct from any NormalizeNonVerbal value.
    /// </summary>
    public NormalizeNonVerbal? NormalizeNonVerbal { get; init; }

    /// <summary>
    /// Empty instance; members keep their defaults until set.
    /// </summary>
    public LocalSpeechToTextDto()
    {
    }

    public LocalSpeechToTextDto(LocalSpeechToText operation)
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
        SelectedCaptionIds = operation.SelectedCaptionIds;
        IsOffsetted = operation.IsOffsetted;
        Language = operation.Language;
        Track = operation.Track;
        ProjectDto = operation.ProjectDto;
        ProgramDto = operation.ProgramDto;
        VideoFile = operation.VideoFile;
        Model = operation.Model;
        Translate = operation.Translate;
        Prompt = operation.Prompt;
        RefineTiming = operation.RefineTiming;
        DemoMode = operation.DemoMode;
        MarkInTime = operation.MarkInTime;
        // Both mark times are copied independently, so either can be null while the other has a
        // value.
        MarkOutTime = operation.MarkOutTime;
        NormalizeMusic = operation.NormalizeMusic;
        NormalizeNonVerbal = operation.NormalizeNonVerbal;
    }
}
