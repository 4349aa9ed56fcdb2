/*
 * Builds an immutable snapshot of an embedded-caption extraction job for web clients. It carries
 * the target program id, a channel number, a flag to skip video data, the demo flag, and nested
 * program and project DTOs. Unlike the export DTOs, it has no file name. The constructor leaves
 * ExportLocation and WorkflowSettings unassigned, so they keep their defaults.
 */
using System;
using System.ComponentModel;
using Obratia.Stanza.LongRunningOperations.Operations;

namespace Obratia.Stanza.SignalR.Dto
{
    public class ExtractEmbeddedCaptionsDto : SpecificOperationDto
    {
        /// <summary>
        /// Get-only; always ExtractEmbedCC.
        /// </summary>
        [DefaultValue(OperationType.ExtractEmbedCC)]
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
            // The nested ProjectDto and ProgramDto are serialized as part of this object.
            ProjectDto = operation.ProjectDto;
            ProgramDto = operation.ProgramDto;
        }
    }
}
