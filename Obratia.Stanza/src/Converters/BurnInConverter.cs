/*
 * Burns a TTML subtitle document into a new video file by generating a workflow script and running
 * it. The constructor stores the job parameters and works out the output path. Start checks the
 * source video path, then MergeOverlay does the work. It saves the TTML to a file, rewrites it if
 * an offset or demo mode is set, picks an encoder, then builds and runs the script. Progress from
 * the TTML rewrite and from the script run goes through ShowProgress under the one operation id.
 * Failures other than cancellation are reported to the notificator and then rethrown as a plain
 * Exception.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Obratia.Stanza.Converters.Workflow;
using Obratia.Stanza.LongRunningOperations;
using Obratia.Stanza.Settings;
using Obratia.Stanza.Telemetry;

namespace Obratia.Stanza.Converters;

/// <summary>
/// Creates new video with inlaid subtitles
/// </summary>
public class BurnInConverter
{
    private readonly ILogger<BurnInConverter> _logger;
    private readonly ILongRunningOperationsNotificator _longRunningOperationsNotificator;
    private readonly CancellationToken _cancellationToken;
    private readonly Guid _operationId;
    /// <summary>
    /// Polling interval handed to both the TTML rewrite and the script runner.
    /// </summary>
    private readonly int _delay;

    private readonly string _sourceVideo;
    private readonly string _format;
    private readonly int _width;
    private readonly int _height;
    private readonly int _bitrate;
    private readonly double _offset;
    private readonly string _preTtml;
    private readonly string _outputPath;
    private readonly bool _demoMode;

    private readonly IServiceProvider _serviceProvider;

    public BurnInConverter(ILogger<BurnInConverter> logger, IServiceProvider serviceProvider, Guid operationId, string ttml, string sourceVideo,
        int width, int height, string format, int bitrate, double offset, bool demoMode, ExportLocation exportSettings, ILongRunningOperationsNotificator longRunningOperationsNotificator,
         string fullFileNameWithoutExtension, CancellationToken cancellationToken)
    {
        _logger = logger;
        _cancellationToken = cancellationToken;
        _operationId = operationId;
        _longRunningOperationsNotificator = longRunningOperationsNotificator;
        _serviceProvider = serviceProvider;
        _sourceVideo = sourceVideo;
        _width = width;
        _height = height;
        _bitrate = bitrate;
        _offset = offset;
        // Trimmed because it becomes the file extension: " mp4 " with "/out/clip" gives
        // "/out/clip.mp4".
        _format = format.Trim();
        _demoMode = demoMode;

        _delay = exportSettings.UpdateInterval;
        // Zero or negative intervals fall back to 100.
        if (_delay < 1)
        {
            _delay = 100;
        }
        _outputPath = fullFileNameWithoutExtension + "." + _format;
        _preTtml = ttml;

        _logger.LogInformation("Export file : {export}", _outputPath);
    }

    /// <summary>
    /// Known from construction, so callers can read it before Start runs.
    /// </summary>
    public string FilePath
    {
        get { return _outputPath; }
    }
    
    public async Task Start()
    {
        // Empty or whitespace-only paths are rejected before any file work; SetError throws, so
        // Start ends with an exception here as well.
        if (string.IsNullOrWhiteSpace(_sourceVideo))
        {
            await SetError("Video file not found");
            return;
        }
        
        try
        {
            await MergeOverlay();
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown untouched so it is not reported to the notificator as a
            // project error.
            throw;
        }
        catch (Exception e)
        {
            // SetError throws, so any failure still reaches the caller, but only with the message
            // text.
            await SetError(e.Message);
        }
    }

    /// <summary>
    /// Logs the error, records it on the operation with an empty third argument, then throws; it
    /// never returns normally.
    /// </summary>
    async Task SetError(string error)
    {
        _logger.LogError("Error: {error}", error);
        await _longRunningOperationsNotificator.SetProjectException(error, _operationId, "");
        throw new Exception(error);
    }

    async Task MergeOverlay()
    {
        string overlayFilePath = await WflTools.SaveTtml(_preTtml);
        
        string sourceTtml = overlayFilePath;

        // The saved file is used as it is unless demo mode or a nonzero offset needs a rewritten
        // copy in a separate temp .ttml; that rewrite reports into the 0 to 1 progress range.
        if (_demoMode || _offset != 0)
        {
            sourceTtml = Path.ChangeExtension(WflTools.GetTempName(), ".ttml");
            await OverlayCreator.UpdateTtml(overlayFilePath, sourceTtml, _offset, ShowProgress, 0,1, _delay, _cancellationToken, _demoMode);
        }
        
        // On macOS the value stays -1, but it is only put into the script for the nven codec.
        int? deviceId = -1;
        string codec = "h264";

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            codec = "vtbx";
        }
        else
        {
            //  Not on a mac, try Nvidia
            
            using var scope = _serviceProvider.CreateScope();
            // The provider comes from a scope that is disposed when the else block ends.
            var nvidiaTelemetryProvider = scope.ServiceProvider.GetRequiredService<NvidiaGpuTelemetryProvider>();

            deviceId = await nvidiaTelemetryProvider.GetBestNvEncDeviceId();
            // A null result means no device was returned, so the codec stays h264 with the profile
            // "main" and preset "veryfast".
            if (deviceId != null)
            {
                codec = "nven";
            }
        }
        
        // Builds the script pipeline. Video track 0 is resized only if its size differs from width
        // x height, then merged with subtitle bitmaps drawn at the same size and timed with the
        // video's timeScale and frameDuration. The result goes through the chosen compressor to
        // the writer, and every audio track is routed straight to the writer. For nven, the device
        // id is inserted and frames are converted to NV12 before compression. All file paths pass
        // through WflTools.GetScriptPath first.
        var script = $$"""
              var ttml_reader = new ContainerReader ({{WflTools.GetScriptPath(sourceTtml)}}, 'ttml', { 'SubtitleFragmentation': false });
              var video_reader = new ContainerReader ({{WflTools.GetScriptPath(_sourceVideo)}});

              //  Settings
              var width = {{_width}};
              var height = {{_height}};
              var codec = '{{codec}}';
              var format = (codec == 'vtbx') ? 'avc1' : 'h264';
              var bitrate = {{_bitrate}};

              var writer = new ContainerWriter ({{WflTools.GetScriptPath(_outputPath)}});

              //  Video input & optional resize
              var vcc = new VideoFanInConverter ('vcc ');
              vcc.OutputFormat = 'BGRA';

              if (video_reader.tracks.video[0].width != width || video_reader.tracks.video[0].height != height) {
                  var vrcv = new VideoConverter ('vrc ');
                  vrcv.Width = width;
                  vrcv.Height = height;
                  video_reader.tracks.video[0]->vrcv->vcc;
                  println("resize video from " + video_reader.tracks.video[0].width + "x" + video_reader.tracks.video[0].height + " to " + width + "x" + height);
              } else {
                  video_reader.tracks.video[0]->vcc;
                  println("no video resize");
              }

              //  Subtitle convert to video
              var ttbm = new SubtitleConverter ('ttbm');
              ttbm.BitmapWidth = width;
              ttbm.BitmapHeight = height;

              var bmvc = new MediaFilter ('bmvc');
              bmvc.VariableFrameDuration = false;
              bmvc.TimeScale = video_reader.tracks.video[0].timeScale;
              bmvc.FrameDuration = video_reader.tracks.video[0].frameDuration;

              ttml_reader.tracks.subtitle[0]->ttbm->bmvc->vcc;

              //  Video compressor & writer
              var vpc2 = new VideoConverter('vpc ');
              vpc2.FieldOrder = video_reader.tracks.video[0].fieldOrder;
              vcc->vpc2;

              var compressor = new VideoCompressor (codec);
              compressor.OutputFormat = format;
              compressor.BitRate = bitrate;

              if (codec == 'h264') {
                  //  MainConcept settings
                  compressor.Profile = "main";
                  compressor.Preset = "veryfast";
                  vpc2->compressor;
              } else if (codec == 'nven') {
                  //  Nvidia compressor settings
                  compressor.PreferredDeviceId = {{deviceId.GetValueOrDefault()}};
                  compressor.Preset = 5;
                  vpc2.FieldOrder = 1;
                  var vfc = new VideoConverter('vfc ');
                  vfc.OutputFormat = 'NV12';
                  vpc2->vfc->compressor;
              } else if (codec == 'vtbx') {
                  //  Video toolbox settings
                  compressor.Profile = 77;    //  main profile
                  vpc2->compressor;
              }

              compressor->writer;

              for (var i in video_reader.tracks.audio)
              {
                  video_reader.tracks.audio[i]->writer;
              }
              """;
        
        // Logs the full generated script at debug level.
        _logger.LogDebug("Burn-in script:\n{script}\n", script);
        
        // Script progress is mapped into 1 to 100, following the 0 to 1 range used by the TTML
        // rewrite.
        await WflTools.RunScriptAsync(script, x => ShowProgress(1, 100, x), _cancellationToken, _delay);
    }

    /// <summary>
    /// Maps current into the start to end range with Progress.MapProgress and reports it under
    /// _operationId.
    /// </summary>
    private void ShowProgress(uint start, uint end, float current)
    {
        var progress = Progress.MapProgress(start, end, current);
        _longRunningOperationsNotificator.ReportOperationProgress(progress, _operationId);
    }
}
