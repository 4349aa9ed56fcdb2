/*
 * Turns one or more TTML caption documents into an Avid AAF package delivered as a zip archive.
 * Start runs three steps in a fixed order. CreateMcc saves the TTMLs and runs a media script that
 * merges them into a single CEA-708 MCC file. CreateAAF reads that MCC and writes Avid output into
 * a temporary directory. Zip then packs that directory next to the requested file name. Progress
 * is reported in the ranges 0–40 and 30–90. Any failure other than cancellation is sent to the
 * notificator and rethrown, and End always removes the temporary directory.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Obratia.Stanza.LongRunningOperations;
using Obratia.Stanza.Settings;
using static Obratia.Stanza.Converters.Workflow.WflTools;
using static Obratia.Stanza.Converters.Workflow.Progress;
using System.Globalization;

namespace Obratia.Stanza.Converters
{
    public class AvidExporter
    {
        private readonly ILongRunningOperationsNotificator _longRunningOperationsNotificator;
        private readonly CancellationToken _cancellationToken;
        private readonly Guid _operationId;
        private readonly int _delay;
        private readonly string[] _sourceTtmls;
        private readonly string _mccPath;
        private readonly string _outPath;
        private readonly double _framerate;
        private readonly bool _dropFrame;
        private readonly double _offset;
        private readonly string _zipPath;
        private readonly string _baseName;
        private readonly string _xdsSettings;
        private readonly string _channelSettings;
        private readonly bool _demoMode;

        public AvidExporter(Guid operationId, String[] ttmls, string fullFileNameWithoutExtension,
            ExportLocation exportLocation, double framerate, bool dropFrame, double offset, bool demoMode, string xdsSettings, string channelSettings,
            ILongRunningOperationsNotificator longRunningOperationsNotificator, CancellationToken cancellationToken)
        {
            _cancellationToken = cancellationToken;
            _operationId = operationId;
            _longRunningOperationsNotificator = longRunningOperationsNotificator;
            _framerate = framerate;
            _dropFrame = dropFrame;
            _offset = offset;
            // This interval is passed to RunScriptAsync; values below 1 are replaced by 100.
            _delay = exportLocation.UpdateInterval;
            if (_delay < 1) _delay = 100;
            _demoMode = demoMode;
            _xdsSettings = xdsSettings;
            _channelSettings = channelSettings;
            _sourceTtmls = ttmls;

            // A temporary MCC path that links the two script stages.
            _mccPath = Path.ChangeExtension(GetTempName(), ".mcc");

            _baseName = Path.GetFileName(fullFileNameWithoutExtension);
            var zipName = Path.ChangeExtension(_baseName, "zip");
            // The zip sits in the same directory as the requested name; for example,
            // "/exports/show" gives "/exports/show.zip".
            _zipPath = Path.Combine(Path.GetDirectoryName(fullFileNameWithoutExtension), zipName);

            var tempName = GetTempName();
            // The trailing separator lets CreateAAF append _baseName directly to form a
            // subdirectory.
            _outPath = Path.Combine(Path.GetDirectoryName(tempName) ?? Path.GetTempPath(), Path.GetFileNameWithoutExtension(tempName)) + Path.DirectorySeparatorChar;
            
            // Clears any leftover directory so the zip contains only this export's output.
            if (Directory.Exists(_outPath))
            {
                Directory.Delete(_outPath, true);
            }
        }

        public string FilePath => _zipPath;

        public async Task Start()
        {
            try
            {
                // The order is required: CreateAAF reads the MCC written by CreateMcc, and Zip
                // archives what CreateAAF wrote.
                await CreateMcc();
                await CreateAAF();
                Zip();
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception e)
            {
                // SetError notifies the operation and then throws a new exception carrying only
                // the message.
                await SetError(e.Message);
            }
            finally
            {
                End();
            }
        }

        private async Task CreateMcc()
        {
            // Saves each TTML concurrently; the returned paths become the script inputs and are
            // also passed to RunScriptAsync.
            var ttmls = await Task.WhenAll(_sourceTtmls.Select(SaveTtml));

            // Each input's first subtitle track flows through its own 'ciem' converter into the
            // shared 'cfic' fan-in, then through 'sccc' into the MCC writer. The offset is negated
            // and formatted with en-US culture so the decimal mark is always '.'; an offset of
            // 3600 becomes -3600.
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
                ciem.CaptionOffsetTime = {(-1*_offset).ToString("G", CultureInfo.CreateSpecificCulture("en-US"))};
                ciem.CaptionOutputDropFrame = {(_dropFrame ? "true" : "false")};
                ciem.StartingTimecodeMode = 0;
                ciem.StartFrame = 0;
                reader.tracks.subtitle[0]->ciem->cfic;
            }}

            var sccc = new MediaFilter ('sccc');
            sccc.OutputFormat = 'c708';

            var writer = new ContainerWriter ({GetScriptPath(_mccPath)}, 'mcc ', {{ ""DropFrame"": ""{(_dropFrame ? "true" : "false")}""}});

            cfic->sccc->writer;";

            await RunScriptAsync(script, x => ShowProgress(0, 40, x), _cancellationToken, _delay, ttmls);
        }

        /// <summary>
        /// Builds a rational rate string, matching known rates within 0.01. For example, 23.976
        /// gives "24000.0 / 1001.0", and 30 with drop frame gives 30000/1001, the same as 29.97.
        /// Unmatched rates keep the default 30000/1000.
        /// </summary>
        private string GetFramerate()
        {
            int numerator = 30000;
            int denominator = 1000;

            if (Math.Abs(_framerate - 23.976) < 0.01)
            {
                numerator = 24000;
                denominator = 1001;
            }
            else
                if (Math.Abs(_framerate - 24) < 0.01)
            {
                numerator = 24000;
            }
            else
                if (Math.Abs(_framerate - 25) < 0.01)
            {
                numerator = 25000;
            }
            else
                if (Math.Abs(_framerate - 29.97) < 0.01)
            {
                denominator = 1001;
            }
            else
                if (Math.Abs(_framerate - 30) < 0.01)
            {
                denominator = _dropFrame ? 1001 : 1000;
            }
            else
                if (Math.Abs(_framerate - 50) < 0.01)
            {
                numerator = 50000;
            }
            else
                if (Math.Abs(_framerate - 59.94) < 0.01)
            {
                numerator = 60000;
                denominator = 1001;
            }
            else
                if (Math.Abs(_framerate - 60) < 0.01)
            {
                numerator = 60000;
            }

            return $"{numerator}.0 / {denominator}.0";
        }

        private async Task CreateAAF()
        {
            // The writer targets _outPath/_baseName/, so the archive's entries sit under a folder
            // named after the base name. Video output is disabled, so only caption ancillary data
            // is written.
            var script = $@"
            var reader = new ContainerReader ({GetScriptPath(_mccPath)});
            var writer = new ContainerWriter ({GetScriptPath(_outPath + _baseName + Path.DirectorySeparatorChar)}, 'avid');
            writer.AncillaryDataType = 'anc ';
            writer.VideoTrackOutputDisable = true;
            var sccc = new MediaFilter ('sccc');
            sccc.OutputFormat = 'c708';
            reader.tracks.subtitle[0]->sccc->writer;";

            // Only the MCC path is passed as an input file here; progress for this stage is mapped
            // into 30–90.
            await RunScriptAsync(script, x => ShowProgress(30, 90, x), _cancellationToken, _delay, new[] { _mccPath });
        }

        private void Zip()
        {
            // CreateFromDirectory fails if a file already exists at _zipPath; Start then routes
            // that failure through SetError.
            ZipFile.CreateFromDirectory(_outPath, _zipPath);
        }

        private void ShowProgress(uint start, uint end, float current)
        {
            // Passes the stage range and the raw script progress to MapProgress before reporting.
            _longRunningOperationsNotificator.ReportOperationProgress(MapProgress(start, end, current), _operationId);
        }

        private async Task SetError(string error)
        {
            await _longRunningOperationsNotificator.SetProjectException(error, _operationId);
            throw new Exception(error);
        }

        private void End()
        {
            // Cleanup errors are printed rather than thrown, so they cannot replace the outcome of
            // Start.
            try
            {
                if (Directory.Exists(_outPath))
                {
                    Directory.Delete(_outPath, true);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }
    }
}
