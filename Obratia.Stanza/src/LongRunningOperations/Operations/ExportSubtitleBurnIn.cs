/*
 * Defines the export that burns subtitles into a program's video at a chosen size, format and
 * bitrate. Start resolves the source video through a DI scope and external storage to a local path
 * that may be a temporary copy. It runs a BurnInConverter and deletes any temporary copy once the
 * converter ends, whatever the outcome. It returns the converter's output with a download name
 * using that file's extension and details giving the format and dimensions.
 */
using Microsoft.Extensions.Logging;
using Obratia.Glimpse.Core;
using Obratia.Stanza.Converters;
using Obratia.Stanza.Settings;

namespace Obratia.Stanza.LongRunningOperations.Operations
{
    public class ExportSubtitleBurnIn : Operation
    {
        private readonly ILogger<BurnInConverter> _logger;
        private readonly ILongRunningOperationsNotificator _longRunningOperationsNotificator;
        private readonly IServiceProvider _serviceProvider;
        public override OperationType Type => OperationType.ExportSubtitleBurnIn;
        public override bool IsExportOperation => true;
        public string ProjectName { get; init; }
        public GlimPath SourceVideo { get; init; }
        public string Ttml { get; init; }
        public int Width { get; init; }
        public int Height { get; init; }
        public string Format { get; init; }
        public int Bitrate { get; init; }
        public double Offset { get; init; }
        public bool DemoMode { get; init; }

        public ExportSubtitleBurnIn(
            Guid? operationId,
            ILogger<BurnInConverter> logger,
            IServiceProvider serviceProvider,
            Guid projectId,
            string projectName,
            string programName,
            string ttml,
            GlimPath sourceVideo,
            int width,
            int height,
            string format,
            int bitrate,
            double offset,
            bool demoMode,
            ExportLocation exportLocation,
            string workflowSettings,
            ILongRunningOperationsNotificator longRunningOperationsNotificator,
            string callerId,
            string resolvedFileName,
            bool batch = false) : base(projectId, callerId, resolvedFileName, batch, operationId)
        {
            _logger = logger;
            ProjectName = projectName;
            // Burn-in always works on one program, so ProgramsNames has one entry.
            ProgramsNames = new [] { programName };
            SourceVideo = sourceVideo;
            Ttml = ttml;
            Width = width;
            Height = height;
            Format = format;
            Bitrate = bitrate;
            Offset = offset;
            DemoMode = demoMode;
            ExportLocation = exportLocation;
            _longRunningOperationsNotificator = longRunningOperationsNotificator;
            _serviceProvider = serviceProvider;
            WorkflowSettings = workflowSettings;
        }

        public override async Task<OperationResult> Start()
        {
            // The scope is used only for the path resolver and is disposed when Start ends.
            using var scope = _serviceProvider.CreateScope();
            var physPathResolver = scope.ServiceProvider.GetRequiredService<Obratia.Glimpse.Core.IPhysicalPathResolver>();
            var (videoPath, isTempFile) = await ExternalStorageProvider.GetMediaPath(physPathResolver.ResolvePath(SourceVideo.OriginalPath));
            // The converter is given the provider from the constructor, not the short-lived
            // scope's provider, so it does not depend on services that end with this scope.
            var converter = new BurnInConverter(_logger, _serviceProvider, Id, Ttml, videoPath, Width, Height, Format, Bitrate, Offset, DemoMode, ExportLocation, _longRunningOperationsNotificator, FileNameFullWithoutExtension, CancellationToken);

            try
            {
                await converter.Start();
            }
            finally
            {
                // The video is deleted only when it is a temporary copy, and even if the converter
                // throws or is cancelled, so the source file is kept.
                if (isTempFile && File.Exists(videoPath))
                {
                    File.Delete(videoPath);
                }
            }

            return new ExportOperationResult(
                converter.FilePath,
                Path.GetFileName(FileNameFullWithoutExtension) + Path.GetExtension(converter.FilePath),
                new[] { $"Format: {Format}", $"Dimension: {Width}x{Height}" }
                );
        }
    }
}
