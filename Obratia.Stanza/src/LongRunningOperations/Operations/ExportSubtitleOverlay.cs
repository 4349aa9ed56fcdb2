/*
 * Renders one program's TTML captions as a video overlay with a given width, height, frame rate
 * and offset. The constructor stores these settings together with the injected logger and
 * notificator. Start passes all of them to OverlayExporter, adding the operation Id, the export
 * location, the output path and the cancellation token. It waits for the export and reports the
 * produced file.
 */
using Microsoft.Extensions.Logging;
using Obratia.Stanza.Converters;
using Obratia.Stanza.Settings;

namespace Obratia.Stanza.LongRunningOperations.Operations;

public class ExportSubtitleOverlay : Operation
{
    public override OperationType Type => OperationType.ExportSubtitleOverlay;
    public override bool IsExportOperation => true;
    public string Ttml { get; init; }
    public string ProjectName { get; init; }
    public double Framerate { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public double Offset { get; init; }
    public bool DemoMode { get; init; }
    
    /// <summary>
    /// Used only to hand to OverlayExporter, whose logger category it matches.
    /// </summary>
    private readonly ILogger<OverlayExporter> _overlayLogger;
    private readonly ILongRunningOperationsNotificator _longRunningOperationsNotificator;

    public ExportSubtitleOverlay(Guid? operationId,
        ILogger<OverlayExporter> overlayLogger,
        Guid projectId,
        string projectName,
        string programName,
        string ttml,
        double framerate,
        int width,
        int height,
        double offset,
        bool demoMode, ExportLocation exportLocation,
        string workflowSettings,
        ILongRunningOperationsNotificator longRunningOperationsNotificator,
        string callerId,
        string resolvedFileName,
        bool batch = false) : base(projectId, callerId, resolvedFileName, batch, operationId)
    {
        _overlayLogger = overlayLogger;
        Ttml = ttml;
        ProgramsNames = [ programName ];
        ProjectName = projectName;
        Framerate = framerate;
        Width = width;
        Height = height;
        Offset = offset;
        DemoMode = demoMode;
        ExportLocation = exportLocation;
        _longRunningOperationsNotificator = longRunningOperationsNotificator;
        WorkflowSettings = workflowSettings;
    }

    public override async Task<OperationResult> Start()
    {
        // The exporter gets the cancellation token created by the base constructor, so it shares
        // this operation's token source.
        var converter = new OverlayExporter(_overlayLogger, Id, Ttml, Framerate, Width, Height, Offset, DemoMode, ExportLocation ,_longRunningOperationsNotificator, FileNameFullWithoutExtension, CancellationToken);
        await converter.Start();

        // The reported extension is always mov, whatever path the exporter produced. So "/out/ep1"
        // is shown as "ep1.mov", and the metadata line reads like "Dimension: 1920x1080".
        var format = "mov";
        return new ExportOperationResult(converter.FilePath, Path.GetFileName(FileNameFullWithoutExtension) + "." + format.Trim(), [ $"Dimension: {Width}x{Height}" ]);
    }
}
