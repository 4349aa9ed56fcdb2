/*
 * Runs speech-to-text on a project's video as a long-running, non-export operation. The
 * constructor only stores the channels, credentials, DTOs and services. Start checks that channels
 * were chosen, opens a service scope and gets the manager model for the project's video file. It
 * keeps that model's idle-timer loop running while a SpeechToTextConverter does the work. On
 * success it reports the project and program as a non-export result; an exception from the
 * converter propagates after the converter, loop and scope are disposed.
 */
using Serilog.Context;
using Obratia.Glimpse;
using Obratia.Glimpse.Core;
using Obratia.Stanza.Avid;
using Obratia.Stanza.Converters;
using Obratia.Stanza.Settings;
using Obratia.Stanza.SignalR.Dto;


namespace Obratia.Stanza.LongRunningOperations.Operations;

public class SpeechToText : Operation
{
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Typed for SpeechToTextConverter because it is passed straight to the converter.
    /// </summary>
    private readonly ILogger<SpeechToTextConverter> _logger;
    private readonly ILongRunningOperationsNotificator _longRunningOperationsNotificator;
    
    public Guid ProgramId { get; init; } = Guid.Empty;
    public TtsSettings TtsCredentials { get; init; } = null!;
    public AvidCredentials AvidCredentials { get; init; } = null!;
    public IEnumerable<int> SelectedChannels { get; init; } = Enumerable.Empty<int>();
    public bool IsOffsetted { get; init; }
    public int TrackNumber { get; init; }
    public string SelectedSttProjectId { get; init; } = null!;
    public ProgramDto ProgramDto { get; init; } = null!;
    public ProjectFullDto ProjectDto { get; init; } = null!;
    public override OperationType Type => OperationType.SpeechToText;
    public override bool IsExportOperation => false;
    public SpeechmaticsSettings SpeechmaticsSettings { get; init; }
    public SpeechmaticsJob SpeechmaticsJob { get; init; }

    public SpeechToText(
        Guid? operationId,
        Guid projectId,
        Guid programId,
        string programName,
        IServiceProvider serviceProvider,
        ILogger<SpeechToTextConverter> logger,
        ILongRunningOperationsNotificator longRunningOperationsNotificator,
        TtsSettings ttsCredentials,
        AvidCredentials avidCredentials,
        IEnumerable<int> selectedChannels,
        string selectedSttProjectId,
        bool isOffsetted,
        string callerId,
        int trackNumber,
        ProjectFullDto projectDto,
        ProgramDto programDto,
        SpeechmaticsSettings speechmaticsSettings = null!,
        SpeechmaticsJob speechmaticsJob = null!) 
        : base(projectId, callerId, string.Empty, false, operationId)
    {
        ProgramId = programId;
        _serviceProvider = serviceProvider;
        _logger = logger;
        _longRunningOperationsNotificator = longRunningOperationsNotificator;
        TtsCredentials = ttsCredentials;
        AvidCredentials = avidCredentials;
        SelectedChannels = selectedChannels;
        IsOffsetted = isOffsetted;
        TrackNumber = trackNumber;
        // The operation lists exactly one program, the one being transcribed.
        ProgramsNames = new[] { programName };
        SelectedSttProjectId = selectedSttProjectId;
        ProjectDto = projectDto;
        ProgramDto = programDto;
        // Both Speechmatics values default to null, so callers that don't use them can omit them.
        SpeechmaticsSettings = speechmaticsSettings;
        SpeechmaticsJob = speechmaticsJob;
    }
    
    public override async Task<OperationResult> Start()
    {
        // Checked before any scope or model is created, so a null or empty channel list fails with
        // no side effects.
        if (SelectedChannels == null ||
            !SelectedChannels.Any())
        {
            throw new Exception("Cannot run operation. Speech to Text processing was aborted. There is no selected channels for processing.");
        }
        
        // Services resolved from this scope live until Start returns, which is after the converter
        // has been disposed.
        using var scope = _serviceProvider.CreateScope();

        var managerModelProvider = scope.ServiceProvider.GetRequiredService<IManagerModelProvider>();
        var file = new FileIdentifier(ProjectDto.VideoFile, false);
        var managerModel = managerModelProvider.GetManagerModelForFile(file);
        // The handle from the idle-timer loop is disposed only after the inner converter block
        // ends, so the loop covers the whole conversion. It shares the operation's cancellation
        // token.
        using ( managerModel.ManagerModelResetIdleTimerLoop(CancellationToken) )
        {
            // SelectedChannels is copied to an array once here. The converter also gets this
            // operation's Id and the same cancellation token.
            using var converter = new SpeechToTextConverter(
                _logger,
                ProjectDto,
                ProgramDto,
                Id,
                ProjectDto.AvidMobId,
                managerModel,
                _longRunningOperationsNotificator,
                TtsCredentials,
                AvidCredentials,
                SelectedChannels.ToArray(),
                IsOffsetted,
                TrackNumber,
                SelectedSttProjectId,
                CancellationToken,
                SpeechmaticsSettings,
                SpeechmaticsJob);
            await converter.Start();
        }

         // Built from ProjectDto.Id and the ProgramDto supplied at construction.
         return new NonExportOperationResult(ProjectDto.Id, ProgramDto);
    }
}
