/*
 * Builds a serializable snapshot of a DVB teletext export job for web clients. Its shape matches
 * the plain teletext DTO field for field; only the class, the source operation type and the
 * reported Type differ. The mapping constructor copies the shared job fields first and the export
 * inputs after. Each line is a plain assignment, so their order carries no meaning. The empty
 * constructor serves serializers, which then set the mutable properties.
 */
using System.ComponentModel;
using Obratia.Glimpse.Core;
using Obratia.Stanza.LongRunningOperations.Operations;

namespace Obratia.Stanza.SignalR.Dto
{
    public class ExportDvbTeletextDto : SpecificOperationDto
    {
        [DefaultValue(OperationType.ExportDvbTeletext)]
        public OperationType Type => OperationType.ExportDvbTeletext;
        public double Offset { get; set; }
        public string ProjectName { get; set; }
        public string[] Ttmls { get; set; }
        public GlimPath Video { get; set; }
        public bool DropFrame { get; set; }
        public string Settings { get; set; }
        public bool DemoMode { get; set; }

        public string FileName { get; set; }

        public ExportDvbTeletextDto()
        {
        }

        public ExportDvbTeletextDto(ExportDvbTeletext operation)
        {
            Id = operation.Id;
            ProcessingHost = operation.ProcessingHost;
            ProjectId = operation.ProjectId;
            CallerId = operation.CallerId;
            ProgramsNames = operation.ProgramsNames;
            // Sent as the text ToString returns, not as the typed status value.
            Status = operation.Status.ToString();
            DateModified = operation.DateModified;
            Batch = operation.Batch;
            Scheduled = operation.Scheduled;
            Error = operation.Error;
            OperationResult = operation.OperationResult;
            ExportLocation = operation.ExportLocation;
            ProjectName = operation.ProjectName;
            Ttmls = operation.Ttmls;
            Video = operation.Video;
            DropFrame = operation.DropFrame;
            Settings = operation.Settings;
            DemoMode = operation.DemoMode;
            FileName = operation.FileNameFullWithoutExtension;
            Offset = operation.Offset;
            WorkflowSettings = operation.WorkflowSettings;
        }
    }
}
