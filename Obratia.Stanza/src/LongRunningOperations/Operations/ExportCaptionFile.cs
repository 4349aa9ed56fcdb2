/*
 * Defines the operation that exports one program's timed text to a caption file format. The
 * constructor URL-decodes the format name. Start runs a CaptionConverter with the text, format,
 * frame rate, drop-frame flag, options and demo mode. It returns the written file and a download
 * name whose extension the converter picks for that format.
 */
using Obratia.Stanza.Converters;
using Obratia.Stanza.Settings;

namespace Obratia.Stanza.LongRunningOperations.Operations
{
    public class ExportCaptionFile : Operation
    {
        public string ProjectName { get; init; }
        public string Ttml { get; init; }
        public string Format { get; init; }
        public double Framerate { get; init; }
        public bool DropFrame { get; init; }
        public bool DemoMode { get; init; }
        public string Options { get; init; }

        public override OperationType Type => OperationType.ExportCaption;
        public override bool IsExportOperation => true;

        public ExportCaptionFile(
            Guid? operationId,
            Guid projectId,
            string projectName, 
            string programName, 
            string ttml, 
            string format, 
            double framerate, 
            bool dropFrame, 
            bool demoMode,
            string options,
            string callerId,
            string resolvedFileName, 
            ExportLocation exportLocation, 
            string workflowSettings,
            bool batch = false) : base(projectId, callerId, resolvedFileName, batch, operationId)
        {
            ProjectName = projectName;
            // Always one program per caption file export.
            ProgramsNames = new[] { programName };
            Ttml = ttml;
            Framerate = framerate;
            DropFrame = dropFrame;
            DemoMode = demoMode;
            Options = options;
            // The format name may arrive URL-encoded; for example "%20" becomes a space, and later
            // steps use only the decoded value.
            Format = Uri.UnescapeDataString(format);
            ExportLocation = exportLocation;
            WorkflowSettings = workflowSettings;
        }

        public override async Task<OperationResult> Start()
        {
            // The operation's cancellation token is passed on so a user cancel can stop the
            // conversion.
            var converter = new CaptionConverter(Ttml, Format, Framerate, DropFrame, Options, DemoMode, FileNameFullWithoutExtension, CancellationToken);
            await converter.Start();

            return new ExportOperationResult(converter.FilePath,
                System.IO.Path.GetFileName(FileNameFullWithoutExtension) + "." + converter.GetDefaultExtension(Format),
                new[] { $"Format: {Format.Trim()}" }
            );
        }
    }
}
