/*
 * Builds a snapshot of a local speech-to-text job for web clients. Beyond the auto-timing fields
 * (program, channels, caption ids, offset flag, language, track, nested DTOs and video file), it
 * carries a model name, translate and refine-timing flags, a prompt, and the demo flag. It also
 * holds optional mark-in and mark-out times and two optional normalization settings. The
 * constructor copies every value straight across and leaves ExportLocation and WorkflowSettings
 * unassigned.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Obratia.Stanza.LongRunningOperations.Operations;
using Obratia.Stanza.Ttml;
using Obratia.Stanza.Converters;

namespace Obratia.Stanza.SignalR.Dto
{
    public class LocalSpeechToTextDto : SpecificOperationDto
    {
        /// <summary>
        /// Get-only; always LocalSpeechToText.
        /// </summary>
        [DefaultValue(OperationType.LocalSpeechToText)]
        public OperationType Type => OperationType.LocalSpeechToText;
        /// <summary>
        /// The first six properties can be changed after construction; the rest are init-only.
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
        /// Nullable, so an absent mark stays null and remains distinct from a mark at 0.
        /// </summary>
        public double? MarkInTime { get; init; }
        public double? MarkOutTime { get; init; }
        /// <summary>
        /// NormalizeMusic and NormalizeNonVerbal are optional as well; null passes through when the
        /// operation holds null.
        /// </summary>
        public string? NormalizeMusic { get; init; }
        public NormalizeNonVerbal? NormalizeNonVerbal { get; init; }

        public LocalSpeechToTextDto()
        {
        }

        /// <summary>
        /// Each assignment is independent of the others, so their order has no effect.
        /// </summary>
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
            // Both sequences are assigned as given, not copied.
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
            MarkOutTime = operation.MarkOutTime;
            NormalizeMusic = operation.NormalizeMusic;
            NormalizeNonVerbal = operation.NormalizeNonVerbal;
        }
    }
}
