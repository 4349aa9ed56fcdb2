/*
 * Translates a program's captions with a local language model. The constructor stores the source
 * program, the source and target languages, an optional model, the selected caption ids, and the
 * validation, thinking and prompt options. Start takes a logger and the speech-to-text settings
 * from a dependency-injection scope. It runs LocalTranslationConverter with them plus the
 * cancellation token, then returns the ProgramDto it handed to the converter.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Obratia.Llm;
using Obratia.Stanza.Converters;
using Obratia.Stanza.Settings;
using Obratia.Stanza.SignalR.Dto;
using Obratia.Stanza.Ttml;

namespace Obratia.Stanza.LongRunningOperations.Operations;

public class LocalTranslator : Operation
{
    public Guid ProgramId { get; init; }
    public IEnumerable<int> SelectedChannels { get; init; }
    public IEnumerable<ParagraphId> SelectedCaptionIds { get; init; }
    public ProgramDto ProgramDto { get; init; }
    public ProjectFullDto ProjectDto { get; init; }
    public bool DemoMode { get; init; }
    public ProgramDto SourceProgram { get; init; }
    public string SrcLanguage { get; init; }
    public string TargetLanguage { get; init; }
    /// <summary>
    /// Nullable, and forwarded as is when no model was chosen.
    /// </summary>
    public LlmModels? Model { get; init; }

    public override OperationType Type => OperationType.LocalTranslator;
    public override bool IsExportOperation => false;
    private readonly IServiceProvider _serviceProvider;
    private readonly ILongRunningOperationsNotificator _longRunningOperationsNotificator;
    public bool Validate { get; init; }
    public bool Think { get; init; }
    public string Prompt { get; init; }

    public LocalTranslator(Guid? operationId, Guid projectId, Guid programId, bool demoMode, string programName, IServiceProvider serviceProvider, ILongRunningOperationsNotificator longRunningOperationsNotificator, IEnumerable<ParagraphId> selectedCaptionIds, ProgramDto sourceProgram, string srcLanguage, string targetLanguage, LlmModels? model, bool validate, bool think, string prompt, string callerId, ProjectFullDto projectDto, ProgramDto programDto) : base(projectId, callerId, string.Empty, false, operationId)
    {
        ProgramId = programId;
        _serviceProvider = serviceProvider;
        _longRunningOperationsNotificator = longRunningOperationsNotificator;
        SelectedCaptionIds = selectedCaptionIds;
        ProgramsNames = [ programName ];
        ProjectDto = projectDto;
        ProgramDto = programDto;
        DemoMode = demoMode;
        SourceProgram = sourceProgram;
        SrcLanguage = srcLanguage;
        TargetLanguage = targetLanguage;
        Model = model;
        Validate = validate;
        Think = think;
        Prompt = prompt;
    }

    public override async Task<OperationResult> Start()
    {
        using var scope = _serviceProvider.CreateScope();
        var logger = scope.ServiceProvider.GetRequiredService<ILogger<LocalTranslationConverter>>();
        // Only UseGpu is read from these settings, so one GPU setting governs both translation and
        // transcription.
        var sttSettings = scope.ServiceProvider.GetRequiredService<SpeechToTextSettings>();
        
        // useGpu is named but sits in its positional slot, so the arguments after it still bind by
        // position. The converter is disposed before the scope that supplied its logger.
        using var converter = new LocalTranslationConverter(logger, ProjectDto, Id, ProgramDto, DemoMode, _longRunningOperationsNotificator, SelectedCaptionIds, SourceProgram, SrcLanguage, TargetLanguage, Model, useGpu: sttSettings.UseGpu, Validate, Think, Prompt, CancellationToken);

        await converter.Start();

        // The caller receives the same ProgramDto object the converter worked on, so any edits it
        // made are in the result.
        return new NonExportOperationResult(ProjectDto.Id, ProgramDto);
    }
}
