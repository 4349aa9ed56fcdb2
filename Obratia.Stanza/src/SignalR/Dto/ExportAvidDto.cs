/*
 * Builds an immutable snapshot of an Avid export job for web clients. All of its own properties
 * are init-only, so they are fixed once the mapping constructor or an object initializer has run.
 * The mapping constructor copies the job fields common to every operation DTO. It then copies the
 * Avid inputs: TTML strings, frame rate, drop-frame flag, offset, demo flag, file name, and the
 * XDS and channel settings strings.
 */
using System.ComponentModel;
using Obratia.Stanza.LongRunningOperations.Operations;

namespace Obratia.Stanza.SignalR.Dto
{
    public class ExportAvidDto : SpecificOperationDto
    {
        /// <summary>
        /// Computed and get-only, so Type stays ExportAvid whatever a payload holds.
        /// </summary>
        [DefaultValue(OperationType.ExportAvid)]
        public OperationType Type => OperationType.ExportAvid;
        public string ProjectName { get; init; }
        public string[] Ttmls { get; init; }
        public double Framerate { get; init; }
        public bool DropFrame { get; init; }
        public double Offset { get; init; }
        public bool DemoMode { get; init; }
        public string FileName { get; init; }
        public string XdsSettings { get; init; }
        public string ChannelSettings { get; init; }

        public ExportAvidDto()
        {
        }

        public ExportAvidDto(ExportAvid operation)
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
            Framerate = operation.Framerate;
            DropFrame = operation.DropFrame;
            Offset = operation.Offset;
            DemoMode = operation.DemoMode;
            // Taken unchanged from FileNameFullWithoutExtension; nothing is added to it here.
            FileName = operation.FileNameFullWithoutExtension;
            XdsSettings = operation.XdsSettings;
            ChannelSettings = operation.ChannelSettings;
            WorkflowSettings = operation.WorkflowSettings;
        }
    }
}
