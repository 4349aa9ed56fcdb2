/*
 * Builds a teletext output from several programs' TTML documents and a source video. Start opens a
 * dependency-injection scope to get DibProperties and the physical path resolver. It turns the
 * video's original path into a physical path and obtains a local media path, which may be a
 * temporary copy. TeletextMuxer then runs with every setting and the cancellation token, and any
 * temporary copy is removed afterwards. The result carries the muxer's file path and page count.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Obratia.Glimpse.Core;
using Obratia.Stanza.Converters;
using Obratia.Stanza.Converters.Workflow;
using Obratia.Stanza.Settings;

namespace Obratia.Stanza.LongRunningOperations.Operations;

public class ExportTeletext : Operation
{
    public override OperationType Type => OperationType.ExportTeletext;
    public override bool IsExportOperation => true;
    private readonly ILogger<TeletextMuxer> _logger;
    public string ProjectName { get; init; }
    public string[] Ttmls { get; init; }
    public GlimPath Video { get; init; }
    public double Offset { get; init; }
    public bool DropFrame { get; init; }
    public string Settings { get; init; }
    public bool DemoMode { get; init; }
    
    private readonly ILongRunningOperationsNotificator _longRunningOperationsNotificator;
    private readonly IServiceProvider _serviceProvider;

    /// <summary>
    /// Unlike the single-program exports, this takes program names and TTML documents as arrays. It
    /// never runs as a batch, because the base call always passes false.
    /// </summary>
    public ExportTeletext(Guid? operationId,
        ILogger<TeletextMuxer> logger,
        IServiceProvider serviceProvider,
        Guid projectId,
        string[] programNames,
        string projectName,
        string[] ttmls,
        GlimPath video,
        double offset,
        bool dropFrame,
        string settings,
        bool demoMode, 
        ExportLocation exportLocation,
        string workflowSettings,
        string callerId,
        ILongRunningOperationsNotificator longRunningOperationsNotificator,
        string resolvedFileName
    ) : base(projectId, callerId, resolvedFileName, false, operationId)
    {
        _logger = logger;
        _longRunningOperationsNotificator = longRunningOperationsNotificator;
        ProgramsNames = programNames;
        ProjectName = projectName;
        Ttmls = ttmls;
        Video = video;
        Offset = offset;
        DropFrame = dropFrame;
        Settings = settings;
        DemoMode = demoMode;
        ExportLocation = exportLocation;
        _serviceProvider = serviceProvider;
        WorkflowSettings = workflowSettings;
    }

    public override async Task<OperationResult> Start()
    {
        // The scope lives until Start returns, so the scoped services stay valid for the whole
        // muxing run.
        using var scope = _serviceProvider.CreateScope();
        var dibProperties = scope.ServiceProvider.GetRequiredService<DibProperties>();
        var physicalPathResolver = scope.ServiceProvider.GetRequiredService<IPhysicalPathResolver>();
        // isTempFile says whether GetMediaPath produced a copy that this method has to remove.
        var (videoPath, isTempFile) = await ExternalStorageProvider.GetMediaPath(physicalPathResolver.ResolvePath(Video.OriginalPath));
        var converter = new TeletextMuxer(_logger, dibProperties, Id, Ttmls, videoPath, Offset, DropFrame, Settings, DemoMode, ExportLocation, _longRunningOperationsNotificator, FileNameFullWithoutExtension, CancellationToken);
        try
        {
            await converter.Start();
        }
        finally
        {
            // This block runs whether muxing succeeds, throws or is cancelled. It deletes the
            // video only when GetMediaPath flagged it as a temporary copy.
            if (isTempFile && File.Exists(videoPath))
            {
                File.Delete(videoPath);
            }
        }
        
        // Here the extension comes from the muxer's actual file, so "/tmp/x.ts" with "/out/ep1"
        // gives "ep1.ts". The page count is read only after Start has completed.
        return new ExportOperationResult(converter.FilePath, Path.GetFileName(FileNameFullWithoutExtension) + Path.GetExtension(converter.FilePath), [ $"Teletext Project: {ProjectName}", $"Teletext pages: {converter.Pages}" ]);
    }
}
