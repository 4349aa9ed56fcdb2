/*
 * Builds an immutable snapshot of a subtitle file export job for web clients. It is the leanest of
 * the export DTOs. Beside the shared job fields it holds only one TTML string, a format name, the
 * demo flag and the file name. It has no frame rate, drop-frame flag or offset, so none are
 * copied.
 */
using System.ComponentModel;
using Obratia.Stanza.LongRunningOperations.Operations;

namespace Obratia.Stanza.SignalR.Dto
{
    public class ExportSubtitleFileDto : SpecificOperationDto
    {
        /// <summary>
        /// Fixed at ExportSubtitle by a get-only property.
        /// </summary>
        [DefaultValue(OperationType.ExportSubtitle)]
        public OperationType Type => OperationType.ExportSubtitle;
        public string ProjectName { get; init; }
        public string Ttml { get; init; }
        public string Format { get; init; }
        public bool DemoMode { get; init; }
        public string FileName { get; init; }

        public ExportSubtitleFileDto()
        {
        }

        public ExportSubtitleFileDto(ExportSubtitleFile operation)
        {
            Id = operation.Id;
            ProcessingHost = operation.ProcessingHost;
            ProjectId = operation.ProjectId;
            CallerId = operation.CallerId;
            ProgramsNames = operation.ProgramsNames;
            // Sent as text.
            Status = operation.Status.ToString();
            DateModified = operation.DateModified;
            Batch = operation.Batch;
            Scheduled = operation.Scheduled;
            Error = operation.Error;
            OperationResult = operation.OperationResult;
            ProjectName = operation.ProjectName;
            Ttml = operation.Ttml;
            Format = operation.Format;
            DemoMode = operation.DemoMode;
            // Comes from FileNameFullWithoutExtension and is passed through unchanged.
            FileName = operation.FileNameFullWithoutExtension;
            ExportLocation = operation.ExportLocation;
            WorkflowSettings = operation.WorkflowSettings;
        }
    }
}
