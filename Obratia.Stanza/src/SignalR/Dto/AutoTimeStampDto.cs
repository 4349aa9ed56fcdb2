/*
 * Builds a snapshot of an automatic time-stamping job for web clients. It carries the program id,
 * the selected channels and caption ids, an offset flag, a language, a track number, nested
 * program and project DTOs, and a video file path. The constructor copies each value across and
 * leaves ExportLocation and WorkflowSettings unassigned.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Obratia.Stanza.LongRunningOperations.Operations;
using Obratia.Stanza.Ttml;

namespace Obratia.Stanza.SignalR.Dto
{
    public class AutoTimeStampDto : SpecificOperationDto
    {
        /// <summary>
        /// Get-only; always AutoTimeStamp.
        /// </summary>
        [DefaultValue(OperationType.AutoTimeStamp)]
        public OperationType Type => OperationType.AutoTimeStamp;
        /// <summary>
        /// These six properties can be set after construction, while the DTOs and VideoFile below
        /// are init-only.
        /// </summary>
        public Guid ProgramId { get; set; }
        public IEnumerable<int> SelectedChannels { get; set; }
        /// <summary>
        /// Stored as the given sequence, not materialized; a lazy sequence is walked when the DTO
        /// is serialized.
        /// </summary>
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

        public AutoTimeStampDto(LongRunningOperations.Operations.AutoTimeStamp operation)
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
        }
    }
}
