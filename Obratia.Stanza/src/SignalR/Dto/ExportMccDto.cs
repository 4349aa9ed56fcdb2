/*
 * Builds an immutable snapshot of an MCC export job for web clients. Its properties and mapping
 * match the Avid export DTO one for one; only the operation type it reads and the Type it reports
 * differ. Its own properties are init-only and are fixed after the constructor or an object
 * initializer runs. The mapping constructor copies the shared job fields first, then the MCC
 * inputs such as frame rate, drop-frame flag, offset, and the XDS and channel settings.
 */
using System.ComponentModel;
using Obratia.Stanza.LongRunningOperations.Operations;

namespace Obratia.Stanza.SignalR.Dto
{
    public class ExportMccDto : SpecificOperationDto
    {
        /// <summary>
        /// Always ExportMcc, through a get-only property with a matching DefaultValue attribute.
        /// </summary>
        [DefaultValue(OperationType.ExportMcc)]
        public OperationType Type => OperationType.ExportMcc;
        public string ProjectName { get; init; }
        public string[] Ttmls { get; init; }
        public double Framerate { get; init; }
        public bool DropFrame { get; init; }
        public double Offset { get; init; }
        public bool DemoMode { get; init; }
        public string FileName { get; init; }
        public string XdsSettings { get; init; }
        public string ChannelSettings { get; init; }

        public ExportMccDto()
        {
        }

        public ExportMccDto(ExportMcc operation)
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
            // The array reference is assigned; it is not cloned here.
            Ttmls = operation.Ttmls;
            Framerate = operation.Framerate;
            DropFrame = operation.DropFrame;
            Offset = operation.Offset;
            DemoMode = operation.DemoMode;
            FileName = operation.FileNameFullWithoutExtension;
            XdsSettings = operation.XdsSettings;
            ChannelSettings = operation.ChannelSettings;
            WorkflowSettings = operation.WorkflowSettings;
        }
    }
}
