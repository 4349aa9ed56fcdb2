/*
 * Snapshot of a LocalTranslator job for the web client. It carries the program id and chosen
 * caption ids, the target program and project DTOs, and a separate source program. It also carries
 * the source and target languages, model, validate and think flags, and a prompt. Common job
 * fields go into inherited members; ExportLocation and WorkflowSettings are not assigned.
 */
using Obratia.Llm;
using Obratia.Stanza.LongRunningOperations.Operations;
using Obratia.Stanza.Ttml;

namespace Obratia.Stanza.SignalR.Dto;

public class LocalTranslatorDto : SpecificOperationDto
{
    /// <summary>
    /// Constant LocalTranslator marker.
    /// </summary>
    public OperationType Type => OperationType.LocalTranslator;

    public Guid ProgramId { get; set; }
    public IEnumerable<ParagraphId> SelectedCaptionIds { get; set; }
    public ProgramDto ProgramDto { get; init; }
    public ProjectFullDto ProjectDto { get; init; }
    public bool DemoMode { get; init; }
    /// <summary>
    /// A second ProgramDto, kept apart from ProgramDto.
    /// </summary>
    public ProgramDto SourceProgram { get; init; }
    public string SourceLanguage { get; init; }
    /// <summary>
    /// TargetLanguage and Model are nullable, so null on the job reaches the client as null.
    /// </summary>
    public string? TargetLanguage { get; init; }
    public LlmModels? Model { get; init; }
    public bool Validate { get; init; }
    public bool Think { get; init; }
    public string Prompt { get; init; }

    public LocalTranslatorDto()
    {
    }

    public LocalTranslatorDto(LocalTranslator operation)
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
        SelectedCaptionIds = operation.SelectedCaptionIds;
        ProjectDto = operation.ProjectDto;
        ProgramDto = operation.ProgramDto;
        DemoMode = operation.DemoMode;
        SourceProgram = operation.SourceProgram;
        // The DTO's SourceLanguage is filled from the job's SrcLanguage.
        SourceLanguage = operation.SrcLanguage;
        TargetLanguage = operation.TargetLanguage;
        Model = operation.Model;
        Validate = operation.Validate;
        Think = operation.Think;
        Prompt = operation.Prompt;
    }
}
