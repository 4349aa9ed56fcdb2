/*
 * Builds an immutable snapshot of a subtitle overlay export job for web clients. It carries one
 * TTML string, a frame rate, a frame size, an offset, the demo flag and the file name. Unlike the
 * burn-in DTO, it has no source video or output format. The mapping constructor copies the shared
 * job fields, then these inputs, with one assignment each.
 */
using System.ComponentModel;
using Obratia.Stanza.LongRunningOperations.Operations;

namespace Obratia.Stanza.SignalR.Dto
{
    public class ExportSubtitleOverlayDto : SpecificOperationDto
    {
        /// <summary>
        /// Computed get-only property; always ExportSubtitleOverlay.
        /// </summary>
        [DefaultValue(OperationType.ExportSubtitleOverlay)]
        public OperationType Type => OperationType.ExportSubtitleOverlay;
        public string Ttml { get; init; }
        public string ProjectName { get; init; }
        public double Framerate { get; init; }
        public int Width { get; init; }
        public int Height { get; init; }
        public double Offset { get; init; }
        public bool DemoMode { get; init; }
        public string FileName { get; init; }

        public ExportSubtitleOverlayDto()
        {
        }

        public ExportSubtitleOverlayDto(ExportSubtitleOverlay operation)
        {
            Id = operation.Id;
            ProcessingHost = operation.ProcessingHost;
            ProjectId = operation.ProjectId;
            CallerId = operation.CallerId;
            ProgramsNames = operation.ProgramsNames;
            // Status is sent as its ToString text.
            Status = operation.Status.ToString();
            DateModified = operation.DateModified;
            Batch = operation.Batch;
            Scheduled = operation.Scheduled;
            Error = operation.Error;
            OperationResult = operation.OperationResult;
            ExportLocation = operation.ExportLocation;
            Ttml = operation.Ttml;
            ProjectName = operation.ProjectName;
            // Framerate stays a double, so fractional rates such as 29.97 pass through intact.
            Framerate = operation.Framerate;
            Width = operation.Width;
            Height = operation.Height;
            Offset = operation.Offset;
            DemoMode = operation.DemoMode;
            FileName = operation.FileNameFullWithoutExtension;
            WorkflowSettings = operation.WorkflowSettings;
        }
    }
}
