/*
 * Builds a snapshot of a local translation job for web clients. It carries the program id, the
 * selected caption ids, nested program and project DTOs, a separate source program DTO, source and
 * target languages, an optional model, validate and think flags, an optional prompt and the demo
 * flag. The constructor copies each value across and leaves ExportLocation and WorkflowSettings
 * unassigned.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Obratia.Stanza.LongRunningOperations.Operations;
using Obratia.Stanza.Ttml;
using Obratia.Llm;

namespace Obratia.Stanza.SignalR.Dto
{
    public class LocalTranslatorDto : SpecificOperationDto
    {
        /// <summary>
        /// Get-only; always LocalTranslator.
        /// </summary>
        [DefaultValue(OperationType.LocalTranslator)]
        public OperationType Type => OperationType.LocalTranslator;
        public Guid ProgramId { get; set; }
        public IEnumerable<ParagraphId> SelectedCaptionIds { get; set; }
        public ProgramDto ProgramDto { get; init; }
        public ProjectFullDto ProjectDto { get; init; }
        public bool DemoMode { get; init; }
        /// <summary>
        /// A second ProgramDto, distinct from ProgramDto above, filled from the operation's
        /// SourceProgram.
        /// </summary>
        public ProgramDto SourceProgram { get; init; }
        public string SourceLanguage { get; init; }
        public string TargetLanguage { get; init; }
        /// <summary>
        /// Nullable, so a null value stays null instead of falling back to a default model value.
        /// </summary>
        public LlmModels? Model { get; init; }
        public bool Validate { get; init; }
        public bool Think { get; init; }
        public string? Prompt { get; init; }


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
            // The operation's SrcLanguage is published here under the name SourceLanguage.
            SourceLanguage = operation.SrcLanguage;
            TargetLanguage = operation.TargetLanguage;
            Model = operation.Model;
            Validate = operation.Validate;
            Think = operation.Think;
            Prompt = operation.Prompt;
        }
    }
}
