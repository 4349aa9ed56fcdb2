/*
 * Defines the Avid export operation. Its constructor stores the timed-text documents, frame rate,
 * drop-frame flag, offset, demo mode, XDS and channel settings, plus the base file name and export
 * location. Start runs an AvidExporter with these values and the operation's cancellation token.
 * It returns the exporter's output path together with a download name that ends in .zip.
 */
namespace Obratia.Stanza.LongRunningOperations.Operations
{
    using System;
    using System.IO;
    using System.Threading.Tasks;
    using Converters;
    using Obratia.Stanza.Settings;

    public class ExportAvid : Operation
    {
        private readonly ILongRunningOperationsNotificator _longRunningOperationsNotificator;
        
        public override OperationType Type => OperationType.ExportAvid;
        public override bool IsExportOperation => true;
        public string ProjectName { get; init; }
        public string[] Ttmls { get; init; }
        public double Framerate { get; init; }
        public bool DropFrame { get; init; }

        public double Offset { get; init; }
        public bool DemoMode { get; init; }
        public string XdsSettings { get; init; }
        public string ChannelSettings { get; init; }
        
        public ExportAvid(
            Guid? operationId,
            Guid projectId,
            string projectName, 
            string[] programNames,
            string[] ttmls, 
            double framerate, 
            bool dropFrame, 
            double offset,
            bool demoMode,
            string resolvedFileName,
            ExportLocation exportLocation,
            string xdsSettings,
            string channelSettings,
            string workflowSettings,
            ILongRunningOperationsNotificator longRunningOperationsNotificator,
            string callerId,
            bool batch = false) : base(projectId, callerId, resolvedFileName, batch, operationId)
        {
            ProjectName = projectName;
            ProgramsNames = programNames;
            Ttmls = ttmls;
            Framerate = framerate;
            DropFrame = dropFrame;
            Offset = offset;
            XdsSettings = xdsSettings;
            ChannelSettings = channelSettings;
            WorkflowSettings = workflowSettings;
            DemoMode = demoMode;
            ExportLocation = exportLocation;
            _longRunningOperationsNotificator = longRunningOperationsNotificator;
        }

        public override async Task<OperationResult> Start()
        {
            // The converter writes the output from FileNameFullWithoutExtension and ExportLocation
            // and reports progress through the notificator under this operation's Id.
            var converter = new AvidExporter(Id, Ttmls, FileNameFullWithoutExtension,
                ExportLocation, Framerate, DropFrame, Offset, DemoMode, XdsSettings, ChannelSettings, _longRunningOperationsNotificator, CancellationToken);
            await converter.Start();

            // The download name is the last path segment plus ".zip"; for example, "/exports/show"
            // gives "show.zip", whatever the exporter's own FilePath is.
            return new ExportOperationResult(converter.FilePath, Path.GetFileName(FileNameFullWithoutExtension) + ".zip",
                [$"Format: Avid AAF"]);
        }
    }
}
