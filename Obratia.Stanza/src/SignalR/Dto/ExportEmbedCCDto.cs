/*
 * Builds an immutable snapshot of a closed-caption embed export job for web clients. It carries
 * the TTML strings, the source video path, an output format and text type, an offset, the
 * drop-frame flag and two settings strings. The mapping constructor copies the shared job fields
 * first and the embed inputs after, each as a single assignment, so the order of the lines does
 * not matter. The empty constructor lets serializers create and fill an instance.
 */
using System.ComponentModel;
using Obratia.Glimpse.Core;
using Obratia.Stanza.LongRunningOperations.Operations;

namespace Obratia.Stanza.SignalR.Dto
{
    public class ExportEmbedCCDto : SpecificOperationDto
    {
        /// <summary>
        /// Get-only, so Type is always ExportEmbedCC.
        /// </summary>
        [DefaultValue(OperationType.ExportEmbedCC)]
        public OperationType Type => OperationType.ExportEmbedCC;
        public string ProjectName { get; init; }
        public string[] Ttmls { get; init; }
        public GlimPath Video { get; init; }
        public string Format { get; init; }
        public string TextType { get; init; }
        public double Offset { get; init; }
        public bool DropFrame { get; init; }
        public string Settings { get; init; }
        public string XdsSettings { get; init; }
        public bool DemoMode { get; init; }
        public string FileName { get; init; }

        public ExportEmbedCCDto()
        {
        }

        public ExportEmbedCCDto(ExportEmbedCC operation)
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
            Format = operation.Format;
            TextType = operation.TextType;
            Offset = operation.Offset;
            DropFrame = operation.DropFrame;
            // Settings and XdsSettings are separate strings, and both pass through without being
            // parsed here.
            Settings = operation.Settings;
            DemoMode = operation.DemoMode;
            FileName = operation.FileNameFullWithoutExtension;
            XdsSettings = operation.XdsSettings;
            WorkflowSettings = operation.WorkflowSettings;
        }
    }
}
