/*
 * Runs speech-to-text locally over a program's media and writes the outcome into that program. The
 * constructor stores the recognition options: channels, selected captions, language, model,
 * prompt, translation, timing refinement, mark-in and mark-out times, music and non-verbal
 * normalization, and track. Start gathers a logger, DibProperties, the speech-to-text settings and
 * the path resolver from a dependency-injection scope. It resolves VideoFile to a local media path
 * and runs LocalSpeechToTextConverter with everything plus the cancellation token.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Obratia.Glimpse.Core;
using Obratia.Stanza.Converters;
using Obratia.Stanza.Converters.Workflow;
using Obratia.Stanza.Settings;
using Obratia.Stanza.SignalR.Dto;
using Obratia.Stanza.Ttml;

namespace Obratia.Stanza.LongRunningOperations.Operations;

public class LocalSpeechToText : Operation
{
    public Guid ProgramId { get; init; }
    /// <summary>
    /// This stays an IEnumerable until Start calls ToArray. A deferred query is therefore evaluated
    /// there, exactly once.
    /// </summary>
    public IEnumerable<int> SelectedChannels { get; init; }
    public IEnumerable<ParagraphId> SelectedCaptionIds { get; init; }
    public bool IsOffsetted { get; init; }
    public string Language { get; init; }
    public int Track { get; init; }
    public ProgramDto ProgramDto { get; init; }
    public ProjectFullDto ProjectDto { get; init; }

    public override OperationType Type => OperationType.LocalSpeechToText;
    public override bool IsExportOperation => false;
    public string VideoFile { get; init; }
    public string Model { get; init; }
    public bool Translate { get; init; }
    public string Prompt { get; init; }
    public bool RefineTiming { get; init; }
    public bool DemoMode { get; init; }
    /// <summary>
    /// Both mark times stay null when not given, and null is forwarded to the converter as is.
    /// </summary>
    public double? MarkInTime { get; init; }
    public double? MarkOutTime { get; init; }

    private readonly IServiceProvider _serviceProvider;
    private readonly ILongRunningOperationsNotificator _longRunningOperationsNotificator;
    
    public string NormalizeMusic { get; init; }
    public NormalizeNonVerbal? NormalizeNonVerbal { get; init; }

    public LocalSpeechToText(Guid? operationId, Guid projectId, Guid programId, bool demoMode, string programName, IServiceProvider serviceProvider, string videoFile, ILongRunningOperationsNotificator longRunningOperationsNotificator, IEnumerable<int> selectedChannels, IEnumerable<ParagraphId> selectedCaptionIds, string language, bool isOffsetted, string model, bool translate, string prompt, bool refineTiming, double? markInTime, double? markOutTime, string normalizeMusic, NormalizeNonVerbal? normalizeNonVerbal, string callerId, int trackNumber, ProjectFullDto projectDto, ProgramDto programDto) : base(projectId, callerId, string.Empty, false, operationId)
    {
        ProgramId = programId;
        _serviceProvider = serviceProvider;
        _longRunningOperationsNotificator = longRunningOperationsNotificator;
        SelectedChannels = selectedChannels;
        SelectedCaptionIds = selectedCaptionIds;
        Language = language;
        IsOffsetted = isOffsetted;
        ProgramsNames = [ programName ];
        Track = trackNumber;
        ProjectDto = projectDto;
        ProgramDto = programDto;
        VideoFile = videoFile;
        Model = model;
        Translate = translate;
        Prompt = prompt;
        RefineTiming = refineTiming;
        DemoMode = demoMode;
        MarkInTime = markInTime;
        MarkOutTime = markOutTime;
        NormalizeMusic = normalizeMusic;
        NormalizeNonVerbal = normalizeNonVerbal;
    }

    public override async Task<OperationResult> Start()
    {
        using var scope = _serviceProvider.CreateScope();
        var logger = scope.ServiceProvider.GetRequiredService<ILogger<LocalSpeechToTextConverter>>();
        var dibProperties = scope.ServiceProvider.GetRequiredService<DibProperties>();
        var sttSettings = scope.ServiceProvider.GetRequiredService<SpeechToTextSettings>();
        
        var physicalPathResolver = scope.ServiceProvider.GetRequiredService<IPhysicalPathResolver>();
        // The video comes from the VideoFile string given to the constructor, not from ProjectDto.
        // isVideoTemp is handed to the converter rather than acted on here.
        var (videoPath, isVideoTemp) = await ExternalStorageProvider.GetMediaPath(physicalPathResolver.ResolvePath(VideoFile));
        
        // The converter is declared after the scope, so it is disposed first. The scoped logger
        // and DibProperties are still alive during its Dispose. GPU use comes from
        // SpeechToTextSettings, not from the operation's own fields.
        using var converter = new LocalSpeechToTextConverter(logger, dibProperties, ProjectDto, Id, ProgramDto, DemoMode, videoPath, _longRunningOperationsNotificator, Track, SelectedChannels.ToArray(), SelectedCaptionIds, Language, IsOffsetted, Model, Translate, Prompt, RefineTiming, isVideoTemp, sttSettings.UseGpu, MarkInTime, MarkOutTime, NormalizeMusic, NormalizeNonVerbal, CancellationToken);

        await converter.Start();

        // The result holds the same ProgramDto instance the converter received, so whatever the
        // converter changed in it is what the caller gets back.
        return new NonExportOperationResult(ProjectDto.Id, ProgramDto);
    }
}
