/*
 * Builds an immutable snapshot of a speech-to-text job for web clients. Beside the shared job
 * fields, it carries the program id, credential and settings objects, selected channels, a track
 * number, an offset flag, a selected project id, nested program and project DTOs, and the
 * Speechmatics settings and job. The constructor copies each value straight across. Like the other
 * transcription DTOs, it leaves ExportLocation and WorkflowSettings unassigned.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Obratia.Stanza.LongRunningOperations.Operations;
using Obratia.Stanza.Avid;
using Obratia.Stanza.Converters;
using Obratia.Stanza.Settings;

namespace Obratia.Stanza.SignalR.Dto
{
    public class SpeechToTextDto : SpecificOperationDto
    {
        /// <summary>
        /// Get-only; always reports SpeechToText.
        /// </summary>
        [DefaultValue(OperationType.SpeechToText)]
        public OperationType Type => OperationType.SpeechToText;
        public Guid ProgramId { get; init; }
        public TtsSettings TtsCredentials { get; init; }
        public AvidCredentials AvidCredentials { get; init; }
        /// <summary>
        /// Kept as the given IEnumerable; a lazy sequence is enumerated only when the DTO is
        /// serialized.
        /// </summary>
        public IEnumerable<int> SelectedChannels { get; init; }
        public bool IsOffsetted { get; init; }
        public int TrackNumber { get; init; }
        public string SelectedSttProjectId { get; init; }
        public ProgramDto ProgramDto { get; init; }
        public ProjectFullDto ProjectDto { get; init; }
        /// <summary>
        /// If set use Speechmatics as a engine provider
        /// </summary>
        public SpeechmaticsSettings SpeechmaticsSettings { get; init; }
        /// <summary>
        /// Copied alongside SpeechmaticsSettings; whatever the operation holds, null included,
        /// passes through, since the constructor assigns without checks.
        /// </summary>
        public SpeechmaticsJob SpeechmaticsJob { get; init; }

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
            // Status goes out as text.
            Status = operation.Status.ToString();
            DateModified = operation.DateModified;
            Batch = operation.Batch;
            Scheduled = operation.Scheduled;
            Error = operation.Error;
            OperationResult = operation.OperationResult;
            ProgramId = operation.ProgramId;
            TtsCredentials = operation.TtsCredentials;
            AvidCredentials = operation.AvidCredentials;
            SelectedChannels = operation.SelectedChannels;
            IsOffsetted = operation.IsOffsetted;
            TrackNumber = operation.TrackNumber;
            SelectedSttProjectId = operation.SelectedSttProjectId;
            ProjectDto = operation.ProjectDto;
            ProgramDto = operation.ProgramDto;
            SpeechmaticsSettings = operation.SpeechmaticsSettings;
            SpeechmaticsJob = operation.SpeechmaticsJob;
        }
    }
}
