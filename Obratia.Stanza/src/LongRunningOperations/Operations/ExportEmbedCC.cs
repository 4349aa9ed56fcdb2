/*
 * Defines the export that embeds closed captions into a program's video. Start resolves the source
 * video to a local path through a DI scope and external storage, which may yield a temporary copy.
 * It runs a TextMuxer with the format, caption type, offset, drop-frame flag, settings, XDS
 * settings and demo mode. Any temporary copy is deleted once the muxer ends, even on failure or
 * cancel. The result reports the muxer's output file and a download name built from the base name
 * and that file's extension.
 */
using Microsoft.Extensions.Logging;
using Obratia.Glimpse.Core;
using Obratia.Stanza.Converters;
using Obratia.Stanza.Converters.Workflow;
using Obratia.Stanza.Settings;

namespace Obratia.Stanza.LongRunningOperations.Operations
{
    public class ExportEmbedCC : Operation
    {
        private readonly ILogger<TextMuxer> _logger;
        private readonly ILongRunningOperationsNotificator _longRunningOperationsNotificator;
        private readonly IServiceProvider _serviceProvider;
        public override OperationType Type => OperationType.ExportEmbedCC;
        public override bool IsExportOperation => true;
        public string ProjectName { get; init; }
        public string[] Ttmls { get; init; }
        public GlimPath Video { get; init; }
        public string Format { get; init; }
        public string TextType { get; init; }
        public double Offset { get; init; }
        public bool DropFrame { get; init; }
        public string Settings { get; init; }
        public bool DemoMode { get; init; }
        public string XdsSettings { get; init; }

        public ExportEmbedCC(
            Guid? operationId,
            ILogger<TextMuxer> logger,
            IServiceProvider serviceProvider,
            Guid projectId,
            string[] programNames, 
            string projectName,
            string[] ttmls, 
            GlimPath video,
            string format,
            string textType,
            double offset,
            bool dropFrame,
            string settings,
            string xdsSettings,
            bool demoMode,
            ExportLocation exportLocation,
            string workflowSettings,
            ILongRunningOperationsNotificator longRunningOperationsNotificator,
            string callerId,
            string resolvedFileName) : base(projectId, callerId, resolvedFileName, false, operationId)
        {
            _logger = logger; 
            ProgramsNames = programNames;
            ProjectName = projectName;
            Ttmls = ttmls; 
            Video = video;
            Format = format;
            TextType = textType;
            Offset = offset;
            DropFrame = dropFrame;
            Settings = settings;
            XdsSettings = xdsSettings;
            DemoMode = demoMode;
            ExportLocation = exportLocation;
            _longRunningOperationsNotificator = longRunningOperationsNotificator;
            _serviceProvider = serviceProvider;
            WorkflowSettings = workflowSettings;
        }

        public override async Task<OperationResult> Start()
        {
            // Settings and the path resolver are resolved per run; the scope ends when Start
            // returns or throws.
            using var scope = _serviceProvider.CreateScope();
            var dibProperties = scope.ServiceProvider.GetRequiredService<DibProperties>();
            var physPathResolver = scope.ServiceProvider.GetRequiredService<Obratia.Glimpse.Core.IPhysicalPathResolver>();
            
            // Paths follow the same sequence as the other video exports: first virtual to
            // physical, then a local media path plus a temporary-copy flag.
            var (videoPath, isTempFile) = await ExternalStorageProvider.GetMediaPath(physPathResolver.ResolvePath(Video.OriginalPath));
            // Format and TextType reach the muxer unchanged; unlike the caption file export,
            // Format is not URL-decoded here.
            var converter = new TextMuxer(_logger, dibProperties, Id, Ttmls, videoPath, Format, TextType, Offset, DropFrame, Settings, XdsSettings, DemoMode, ExportLocation,
                _longRunningOperationsNotificator, FileNameFullWithoutExtension, CancellationToken);

            try
            {
                await converter.Start();
            }
            finally
            {
                // The finally block deletes only a temporary copy, so the source media is
                // untouched, and the copy is removed even when the muxer throws or is cancelled.
                if (isTempFile && File.Exists(videoPath))
                {
                    File.Delete(videoPath);
                }
            }

            return new ExportOperationResult(
                converter.FilePath,
                Path.GetFileName(FileNameFullWithoutExtension) + Path.GetExtension(converter.FilePath),
                new[] { $"Format: {Format}", $"Caption type: {TextType}" }
                );
        }
    }
}
