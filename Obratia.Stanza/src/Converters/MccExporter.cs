/*
 * Produces one MCC file from several TTML sources by generating a workflow script. Each saved
 * source gets its own reader and a converter to CEA-708 with a shared frame rate, offset and
 * drop-frame setting. All converters feed one fan-in converter, whose output passes a filter into
 * the MCC writer. Start maps the script's progress onto 0 to 100 for the operation, and failures
 * other than cancellation are reported to the project and rethrown.
 */
using System.Globalization;
using Obratia.Stanza.LongRunningOperations;
using Obratia.Stanza.Settings;
using static Obratia.Stanza.Converters.Workflow.WflTools;
using static Obratia.Stanza.Converters.Workflow.Progress;

namespace Obratia.Stanza.Converters
{
    /// <summary>
    /// Writes the programs' captions as one MacCaption (MCC) file, CEA-708 with the channel and XDS
    /// settings, as the first stage of AvidExporter does, but straight to the export location.
    /// </summary>
    public class MccExporter
    {
        private readonly ILongRunningOperationsNotificator _longRunningOperationsNotificator;
        private readonly CancellationToken _cancellationToken;
        private readonly Guid _operationId;
        private readonly int _delay;
        /// <summary>
        /// One entry per input; each is saved through SaveTtml and becomes its own reader in the
        /// script.
        /// </summary>
        private readonly string[] _sourceTtmls;
        private readonly string _mccPath;
        private readonly double _framerate;
        private readonly bool _dropFrame;
        /// <summary>
        /// Written negated into each converter's CaptionOffsetTime.
        /// </summary>
        private readonly double _offset;
        /// <summary>
        /// This and _channelSettings go through GetXdsSettings and MapChannels, whose output is
        /// pasted into the script after the fan-in converter is created.
        /// </summary>
        private readonly string _xdsSettings;
        private readonly string _channelSettings;
        /// <summary>
        /// When set, every per-input converter gets SubtitleApplyWatermark.
        /// </summary>
        private readonly bool _demoMode;

        public MccExporter(Guid operationId, string[] ttmls, string fullFileNameWithoutExtension,
            ExportLocation exportLocation, double framerate, bool dropFrame, double offset, bool demoMode, string xdsSettings, string channelSettings,
            ILongRunningOperationsNotificator longRunningOperationsNotificator, CancellationToken cancellationToken)
        {
            _cancellationToken = cancellationToken;
            _operationId = operationId;
            _longRunningOperationsNotificator = longRunningOperationsNotificator;
            _framerate = framerate;
            _dropFrame = dropFrame;
            _offset = offset;
            // Passed to RunScriptAsync; zero or negative intervals fall back to 100.
            _delay = exportLocation.UpdateInterval;
            if (_delay < 1) _delay = 100;
            _demoMode = demoMode;
            _xdsSettings = xdsSettings;
            _channelSettings = channelSettings;
            _sourceTtmls = ttmls;
            // The extension is appended here, so the caller passes a name without one.
            _mccPath = fullFileNameWithoutExtension + ".mcc";
        }

        public string FilePath => _mccPath;

        public async Task Start()
        {
            try
            {
                // WhenAll keeps the source order, so script inputs follow the caller's array.
                var ttmls = await Task.WhenAll(_sourceTtmls.Select(SaveTtml));

                // The offset is negated and printed with en-US rules, so the decimal separator is
                // always a dot; an offset of 3600.5 becomes -3600.5. Drop frame is written both to
                // each converter and as a writer option.
                var script = $@"
            var inputs = [{string.Join(",", ttmls.Select(a => GetScriptPath(a)))}];
            var outputFrameRate = {GetFramerate()};
            var cfic = new SubtitleFanInConverter ('cfic');
            cfic.OutputFormat = 'c708';
            {MapChannels(_channelSettings)}
            {GetXdsSettings(_xdsSettings)}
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

            var writer = new ContainerWriter ({GetScriptPath(_mccPath)}, 'mcc ', {{ ""DropFrame"": ""{(_dropFrame ? "true" : "false")}""}});

            cfic->sccc->writer;";

                // The saved paths are also handed to RunScriptAsync, along with the update
                // interval.
                await RunScriptAsync(script, x => _longRunningOperationsNotificator.ReportOperationProgress(MapProgress(0, 100, x), _operationId),
                    _cancellationToken, _delay, ttmls);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown without reporting a project exception.
                throw;
            }
            catch (Exception e)
            {
                // The message is reported under the operation id, then the exception is rethrown
                // so the caller still sees it.
                await _longRunningOperationsNotificator.SetProjectException(e.Message, _operationId);
                throw;
            }
        }

        private string GetFramerate()
        {
            // Each known rate matches within 0.01 and maps to an exact ratio. 30 with drop frame
            // gives 30000/1001, the same as 29.97. An unlisted rate such as 48 falls back to
            // 30000/1000.
            var (numerator, denominator) = _framerate switch
            {
                _ when Math.Abs(_framerate - 23.976) < 0.01 => (24000, 1001),
                _ when Math.Abs(_framerate - 24) < 0.01 => (24000, 1000),
                _ when Math.Abs(_framerate - 25) < 0.01 => (25000, 1000),
                _ when Math.Abs(_framerate - 29.97) < 0.01 => (30000, 1001),
                _ when Math.Abs(_framerate - 30) < 0.01 => (30000, _dropFrame ? 1001 : 1000),
                _ when Math.Abs(_framerate - 50) < 0.01 => (50000, 1000),
                _ when Math.Abs(_framerate - 59.94) < 0.01 => (60000, 1001),
                _ when Math.Abs(_framerate - 60) < 0.01 => (60000, 1000),
                _ => (30000, 1000)
            };

            // The script receives the expression text, for example "30000.0 / 1001.0", rather than
            // a rounded number.
            return $"{numerator}.0 / {denominator}.0";
        }
    }
}
