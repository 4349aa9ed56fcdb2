/*
 * Builds an immutable snapshot of a caption file export job for web clients. Unlike the teletext
 * and MCC DTOs, it carries a single TTML string rather than an array, with Format and Options
 * strings describing the output. The mapping constructor copies the shared job fields, then the
 * caption inputs. Export location and workflow settings come last, which changes nothing, since
 * every step is an independent assignment.
 */
using System.ComponentModel;
using Obratia.Stanza.LongRunningOperations.Operations;

namespace Obratia.Stanza.SignalR.Dto
{
    public class ExportCaptionFileDto : SpecificOperationDto
    {
        /// <summary>
        /// Constant ExportCaption; because it is get-only, it is never taken from input.
        /// </summary>
        [DefaultValue(OperationType.ExportCaption)]
        public OperationType Type => OperationType.ExportCaption;
        public string ProjectName { get; init; }
        public string Ttml { get; init; }
        public string Format { get; init; }
        public double Framerate { get; init; }
        public bool DropFrame { get; init; }
        public bool DemoMode { get; init; }
        public string FileName { get; init; }
        public string Options { get; init; }

        public ExportCaptionFileDto()
        {
        }

        public ExportCaptionFileDto(ExportCaptionFile operation)
        {
            Id = operation.Id;
            ProcessingHost = operation.ProcessingHost;
            ProjectId = operation.ProjectId;
            CallerId = operation.CallerId;
            ProgramsNames = operation.ProgramsNames;
            // Status travels as its ToString text.
            Status = operation.Status.ToString();
            DateModified = operation.DateModified;
            Batch = operation.Batch;
            Scheduled = operation.Scheduled;
            Error = operation.Error;
            OperationResult = operation.OperationResult;
            ProjectName = operation.ProjectName;
            Ttml = operation.Ttml;
            Format = operation.Format;
            Framerate = operation.Framerate;
            DropFrame = operation.DropFrame;
            DemoMode = operation.DemoMode;
            FileName = operation.FileNameFullWithoutExtension;
            Options = operation.Options;
            ExportLocation = operation.ExportLocation;
            WorkflowSettings = operation.WorkflowSettings;
        }
    }
}
