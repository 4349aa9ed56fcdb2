/*
 * Embeds closed captions from TTML documents into a video container using two media scripts. Start
 * first settles the container code and the target path. CreateMcc then merges every TTML input
 * into one temporary MCC caption file, and MuxMcc combines that file with the source video's video
 * and audio tracks into the target. Progress from the two scripts is mapped onto one overall
 * range, 0 to 40 and then 40 to 100, and reported under the operation id. Failures other than
 * cancellation are recorded on the operation and raised again.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Obratia.Stanza.Converters.Workflow;
using Obratia.Stanza.LongRunningOperations;
using Obratia.Stanza.Settings;
using Path = System.IO.Path;

namespace Obratia.Stanza.Converters
{
    public class TextMuxer
    {
        private readonly ILogger<TextMuxer> _logger;
        private readonly ILongRunningOperationsNotificator _longRunningOperationsNotificator;

        /// <summary>
        /// Update interval passed to both script runs; a configured value below 1 falls back to
        /// 100.
        /// </summary>
        private readonly int _delay;
        private readonly CancellationToken _cancellationToken;
        private readonly Guid _operationId;

        private readonly string[] _sourceTtmls;
        private readonly string _sourceVideo;

        /// <summary>
        /// Temporary caption file that CreateMcc writes and MuxMcc reads back, so the two must run
        /// in that order.
        /// </summary>
        private readonly string _mccPath;

        /// <summary>
        /// Not readonly because Start replaces the requested format with the resolved container
        /// code before the target name and the mux script use it.
        /// </summary>
        private string _format;
        private readonly string _type;
        private readonly double _offset;
        private readonly bool _dropFrame;

        private readonly string _settings;
        /// <summary>
        /// Assigned only in Start, so FilePath is null until Start has resolved the format.
        /// </summary>
        private string _target;
        private readonly string _xdsSettings;

        private readonly DibProperties _dibProperties;
        private readonly string _fullFileNameWithoutExtension;

        private readonly bool _demoMode;

        public TextMuxer(ILogger<TextMuxer> logger, DibProperties dibProperties, Guid operationId, string[] ttmls, string video, string format, string type, double offset, bool dropFrame, string settings, string xdsSettings, bool demoMode, ExportLocation exportSettings, ILongRunningOperationsNotificator longRunningOperationsNotificator, string fullFileNameWithoutExtension, CancellationToken cancellationToken)
        {
            _cancellationToken = cancellationToken;
            _logger = logger;
            _operationId = operationId;
            _longRunningOperationsNotificator = longRunningOperationsNotificator;
            _dibProperties = dibProperties;
            _format = format;
            _fullFileNameWithoutExtension = fullFileNameWithoutExtension;
            _sourceVideo = video;
            _mccPath = Path.ChangeExtension(WflTools.GetTempName(), ".mcc");
            // Only the exact, case-sensitive string "c608" selects 608 captions; null, empty or
            // any other value gives "c708".
            _type = !string.IsNullOrEmpty(type) && type.Equals("c608") ? "c608" : "c708";
            _offset = offset;
            _dropFrame = dropFrame;
            _settings = settings;
            _xdsSettings = xdsSettings;
            _sourceTtmls = ttmls;
            
            _logger.LogInformation("Export settings: {settings}", settings);
            _logger.LogInformation("XDS settings: {xdsSettings}", xdsSettings);
            
            _delay = exportSettings.UpdateInterval;
            if (_delay < 1)
            {
                _delay = 100;
            }
            _demoMode = demoMode;
        }

        public string FilePath => _target;

        /// <summary>
        /// The format must be resolved before the target name is built, and the MCC file must exist
        /// before MuxMcc reads it.
        /// </summary>
        public async Task Start()
        {
            _format = await GetFormat(_format);
            
            // Elementary-stream codes, which only the "same" branch of GetFormat can return, are
            // refused with a plain exception that is not recorded on the operation.
            if(_format is "h264" or "h265" or "hevc")
            {
                throw new Exception($"Container format '{_format}' not supported");
            }
            
            _target = _fullFileNameWithoutExtension + "." + GetExtension(_format);
            _logger.LogInformation("Export file: {target}", _target);

            // SetError records the error and then throws, and this check sits outside the try
            // below, so the exception leaves Start directly.
            if (string.IsNullOrWhiteSpace(_sourceVideo))
            {
                await SetError("Video file not found");
                return;
            }

            try
            {
                await CreateMcc();
                await MuxMcc();
            }
            catch (OperationCanceledException)
            {
                // Cancellation propagates unchanged and is never recorded as a project error.
                throw;
            }
            catch (Exception e)
            {
                _logger.LogError(e, nameof(TextMuxer));
                // SetError rethrows a new Exception that carries only the message, so the original
                // exception type and stack are kept only in the log.
                await SetError(e.Message);
            }
        }

        /// <summary>
        /// Saves each TTML string to a file, then builds a script that sends each file's first
        /// subtitle track through its own converter into a shared fan-in converter, and writes the
        /// merged c708 stream to the MCC path.
        /// </summary>
        private async Task CreateMcc()
        {
            // Task.WhenAll keeps results in input order, so inputs[index] in the script lines up
            // with _sourceTtmls.
            var paths = await Task.WhenAll(_sourceTtmls.Select(WflTools.SaveTtml));
            var inputs = string.Join(",", paths.Select((a) => WflTools.GetScriptPath(a)));
            var framerate = await GetFramerate();
            // The offset is negated and formatted with en-US rules so the script always gets a dot
            // as the decimal separator; for example, an offset of 1.5 becomes CaptionOffsetTime =
            // -1.5 on any machine culture. Demo mode adds the watermark line to each per-input
            // converter.
            var mccScript = $@"
            var inputs = [{inputs}];
            var outputFrameRate = {framerate};
            var cfic = new SubtitleFanInConverter ('cfic');
            cfic.OutputFormat = 'c708';
            {WflTools.MapChannels(_settings)}
            {WflTools.GetXdsSettings(_xdsSettings)}
            for (var index in inputs)
            {{
                var reader = new ContainerReader (inputs[index]);
                var ciem = new SubtitleConverter ('ciem');
                {(_demoMode ? "ciem.SubtitleApplyWatermark = true;" : "")}
                ciem.OutputFormat = 'c708';
                ciem.CaptionOutputFrameRate = outputFrameRate;
                ciem.CaptionOffsetTime = {(-1 * _offset).ToString("G", CultureInfo.CreateSpecificCulture("en-US"))};
                ciem.CaptionOutputDropFrame = {(_dropFrame ? "true" : "false")};
                ciem.StartingTimecodeMode = 0;
                ciem.StartFrame = 0;
                reader.tracks.subtitle[0]->ciem->cfic;
            }}

            var sccc = new MediaFilter ('sccc');
            sccc.OutputFormat = 'c708';

            var writer = new ContainerWriter ({WflTools.GetScriptPath(_mccPath)}, 'mcc ', {{ ""DropFrame"": ""{(_dropFrame ? "true" : "false")}""}});

            cfic->sccc->writer;";
            // This pass fills the 0 to 40 slice of the overall progress.
            await WflTools.RunScriptAsync(
                mccScript,
                (current) => { ShowProgress(0, 40, current); },
                _cancellationToken,
                _delay,
                _sourceTtmls);
        }

        /// <summary>
        /// The caption timecode is copied from the source video; a semicolon marks drop-frame
        /// timecode, so "01:00:00;00" sets isDropFrame true and "01:00:00:00" sets it false.
        /// </summary>
        private async Task MuxMcc()
        {
            var timecode = await _dibProperties.GetVideoTimeCode(_sourceVideo);
            var caption = timecode;
            var isDropFrame = caption.Contains(';');

            // An empty timecode leaves the writer properties empty. Captions are retimed to the
            // video's time scale and frame duration, then merged with the video. For "mov " they
            // are converted to c608 or through cdp to movc depending on caption type, "op1a"
            // receives the merged data directly, and other formats pass through a c708 attacher.
            // Every audio track is copied.
            var muxerScript = $@"
            var video = new ContainerReader ({WflTools.GetScriptPath(_sourceVideo)});
            var captions = new ContainerReader ({WflTools.GetScriptPath(_mccPath)});
            var output_format = '{_format}';
            var caption_type = '{_type}';

            var properties = {{ }};
            if ('{caption}' != '')
            {{
                properties['TimeCode'] = '{caption}';
            }}

            var writer = new ContainerWriter ({WflTools.GetScriptPath(_target)}, output_format, properties);

            if (output_format == 'op1a')
            {{
                writer.DataContainer = 'anc ';
            }}
            else if (output_format == 'mov ')
            {{
                writer.CaptionType = caption_type ?? 'c708';
                if ('{caption}' != '')
                {{
                    writer.TimeCodeMode = 3;    //  Present | Enabled
                    writer.TimeCode = '{caption}';
                    writer.TimeCodeDropFrame = {isDropFrame.ToString().ToLower()};
                }}
            }}

            var mpl = new MediaFilter ('mplm');
            mpl.DeformatMxfAncToAnc = true;
            mpl.DisableFormatter = true;

            video.tracks.video[0]->mpl;

            var merge = new MediaFilter ('meta');

            mpl->merge;

            var spc = new MediaFilter('spc ');
            spc.TimeScale = video.tracks.video[0].timeScale;
            spc.FrameDuration = video.tracks.video[0].frameDuration;

            captions.tracks.subtitle[0]->spc->merge;

            if (output_format == 'mov ')
            {{
                var mpl2 = new MediaFilter ('mplm');
                if (caption_type == 'c608')
                {{
                    mpl2.Deformatters = [ {{ ""From"": ""anc "", ""To"": ""c708"" }} ];
                    mpl2.SourceTranslators = [ {{ ""From"": ""c708"", ""To"": ""c608"" }} ];
                    mpl2.Formatters = [];
                }}
                else
                {{
                    mpl2.Deformatters = [ {{ ""From"": ""anc "", ""To"": ""cdp "" }} ];
                    mpl2.Formatters = [ {{ ""From"": ""cdp "", ""To"": ""movc"" }} ];
                }}
                merge->mpl2->writer;
            }}
            else if (output_format == 'op1a')
            {{
                merge->writer;
            }}
            else
            {{
                var mpl2 = new MediaFilter ('mplm');
                mpl2.DeformatAncToC708 = true;
                mpl2.FormatA53ToC708 = true;
                mpl2.FormatSeiToC708 = true;
                mpl2.InsertAttacher = true;
                merge->mpl2->writer;
            }}

            for (var i in video.tracks.audio)
            {{
                video.tracks.audio[i]->writer;
            }}";
            // This pass fills the 40 to 100 slice, so the two passes together cover the whole
            // range.
            await WflTools.RunScriptAsync(
                muxerScript,
                (current) => { ShowProgress(40, 100, current); },
                _cancellationToken,
                _delay,
                new[] { _mccPath });
        }

        /// <summary>
        /// Rescales a script's own progress into the slice between start and end of the overall
        /// operation.
        /// </summary>
        private void ShowProgress(uint start, uint end, float current)
        {
            _longRunningOperationsNotificator.ReportOperationProgress(Progress.MapProgress(start, end, current), _operationId);
        }

        /// <summary>
        /// Always ends by throwing, after the message has been stored on the operation.
        /// </summary>
        private async Task SetError(string error)
        {
            await _longRunningOperationsNotificator.SetProjectException(error, _operationId);
            throw new Exception(error);
        }
        
        /// <summary>
        /// Returns the rate as a script expression such as "30000.0 / 1001.0", so the script
        /// divides in floating point; a non-empty probe error is raised through SetError instead.
        /// </summary>
        private async Task<string> GetFramerate()
        {
            var result = await _dibProperties.GetFramerate(_sourceVideo);
            if (!string.IsNullOrWhiteSpace(result.Error))
            {
                await SetError(result.Error);
            }

            return $"{result.Numerator}.0 / {result.Denominator}.0";
        }

        /// <summary>
        /// Known codes pass through unchanged, "mp4" gains its trailing space, "same" asks the
        /// probe for the source video's format, and anything else, including null, becomes "mov ".
        /// </summary>
        private async Task<string> GetFormat(string origFormat)
        {
            switch (origFormat)
            {
                case "op1a":
                case "m2ps":
                case "m2ts":
                case "mp4 ":
                    return origFormat;
                case "mp4":
                    return "mp4 ";
                case "same":
                    return await _dibProperties.GetFormat(_sourceVideo);
                default:
                    return "mov ";
            }
        }

        /// <summary>
        /// Codes not listed here, such as a probed format other than the four known ones, get the
        /// "mov" extension.
        /// </summary>
        private static string GetExtension(string format)
        {
            switch (format)
            {
                case "op1a":
                    return "mxf";
                case "m2ps":
                    return "mpg";
                case "m2ts":
                    return "ts";
                case "mp4 ":
                    return "mp4";
                default:
                    return "mov";
            }
        }
    }
}
