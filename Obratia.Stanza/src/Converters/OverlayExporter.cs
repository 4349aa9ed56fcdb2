/*
 * Exports subtitles as a .mov video overlay. The constructor gathers the export parameters, starts
 * saving the TTML text in the background and builds the output path. Start waits for that save,
 * turns the framerate into a rate/scale pair and passes everything to OverlayCreator. It forwards
 * progress to the notificator under the operation id. Cancellation passes through unchanged, while
 * any other failure is logged, reported and rethrown.
 */
using System.Threading;
using Microsoft.Extensions.Logging;
using Obratia.Stanza.Converters.Workflow;
using Obratia.Stanza.LongRunningOperations;
using Obratia.Stanza.Settings;

namespace Obratia.Stanza.Converters;

public class OverlayExporter
{
    private readonly ILogger<OverlayExporter> _logger;
    private readonly double _framerate;
    private readonly int _height;
    private readonly ILongRunningOperationsNotificator _longRunningOperationsNotificator;
    private readonly CancellationToken _cancellationToken;
    private readonly Guid _operationId;
    private readonly int _delay;
    private readonly string _overlayPath;
    private readonly int _width;
    private readonly double _offset;
    private readonly bool _demoMode;
    private readonly Task<string> _saveTtmlTask;
    private readonly string _sourceTtml;

    public OverlayExporter(ILogger<OverlayExporter> logger, Guid operationId, string ttml, 
        double framerate, int width, int height, double offset, bool demoMode,  ExportLocation exportSettings,
        ILongRunningOperationsNotificator longRunningOperationsNotificator, string fullFileNameWithoutExtension, CancellationToken cancellationToken)
    {
        _logger = logger;
        _cancellationToken = cancellationToken;
        _operationId = operationId;
        _longRunningOperationsNotificator = longRunningOperationsNotificator;
        _framerate = framerate;
        _width = width;
        _height = height;
        _offset = offset;
        _delay = exportSettings.UpdateInterval;
        // An update interval of zero or less falls back to 100; the result becomes the delay
        // argument of CreateOverlay.
        if (_delay < 1)
        {
            _delay = 100;
        }
        _demoMode = demoMode;
        _overlayPath = fullFileNameWithoutExtension + ".mov";
        // The save starts here without being awaited, so any failure in it surfaces when Start
        // awaits the task and goes through SetError.
        _saveTtmlTask = WflTools.SaveTtml(ttml);
        // A fresh temporary name with a .ttml extension, passed to CreateOverlay as the second
        // path.
        _sourceTtml = Path.ChangeExtension(WflTools.GetTempName(), ".ttml");
        _logger.LogInformation("Export file: {path}", _overlayPath);
    }

    public string FilePath => _overlayPath;

    public async Task Start()
    {
        try
        {
            var (rate, scale) = FramerateConverter.FractionalRate(_framerate);

            var ttmlPath = await _saveTtmlTask;

            var overlayCreator = new OverlayCreator();
            // Passes 0 and 100 as the progress range; ShowProgress gets these back with the
            // current value.
            await overlayCreator.CreateOverlay(ttmlPath, _sourceTtml ,_overlayPath, rate, scale, _width, _height, _offset, ShowProgress, 0, 100, _delay, _cancellationToken, _demoMode);
        }
        catch (OperationCanceledException)
        {
            // Rethrows so that a cancelled export is not reported as a project error.
            throw;
        }
        catch (Exception e)
        {
            await SetError(e.Message);
        }
    }

    private void ShowProgress(uint start, uint end, float current)
    {
        _longRunningOperationsNotificator.ReportOperationProgress(Progress.MapProgress(start, end, current), _operationId);
    }

    private async Task SetError(string error)
    {
        _logger.LogError("Error {error}", error);
        await _longRunningOperationsNotificator.SetProjectException(error, _operationId, "");
        // Throws after reporting, so Start ends with an exception instead of completing.
        throw new Exception(error);
    }
}
