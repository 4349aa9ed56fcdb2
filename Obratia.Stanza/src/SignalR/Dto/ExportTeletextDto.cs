/*
 * Builds a serializable snapshot of a teletext export job to push to web clients. The mapping
 * constructor first copies the fields every operation DTO shares: identity, host, caller, status,
 * timestamps, batch and schedule data, error, result, export location and workflow settings. It
 * then copies the teletext inputs: TTML strings, video path, offset, drop-frame flag, settings
 * string and demo flag. The empty constructor lets a serializer create an instance and then fill
 * the settable properties one by one.
 */
using System.ComponentModel;
using Obratia.Glimpse.Core;
using Obratia.Stanza.LongRunningOperations.Operations;

namespace Obratia.Stanza.SignalR.Dto
{
    public class ExportTeletextDto : SpecificOperationDto
    {
        /// <summary>
        /// Get-only, so this always reports ExportTeletext and is never read back from incoming
        /// data.
        /// </summary>
        [DefaultValue(OperationType.ExportTeletext)]
        public OperationType Type => OperationType.ExportTeletext;
        public double Offset { get; set; }
        public string ProjectName { get; set; }
        public string[] Ttmls { get; set; }
        public GlimPath Video { get; set; }
        public bool DropFrame { get; set; }
        public string Settings { get; set; }
        public bool DemoMode { get; set; }

        public string FileName { get; set; }

        public ExportTeletextDto()
        {
        }

        public ExportTeletextDto(ExportTeletext operation)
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
