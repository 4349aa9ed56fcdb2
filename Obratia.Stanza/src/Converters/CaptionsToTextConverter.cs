/*
 * Extracts the closed captions carried in a video's first video track into TTML and returns them
 * as a TtmlWrapper. The constructor normalizes the caption channel. That channel then picks both
 * the caption filter's output format and the channel set on the subtitle converter. Convert builds
 * a workflow script, runs it through RunScriptAsync while ShowProgress reports progress, reads the
 * written TTML, and then starts removing that temporary file.
 */
using static System.Convert;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Obratia.Stanza.Converters.Workflow;
using Obratia.Stanza.LongRunningOperations;
using Obratia.Stanza.Ttml;
using static Obratia.Stanza.Converters.Workflow.WflTools;

namespace Obratia.Stanza.Converters
{
    
    public class CaptionsToTextConverter
    {
        private readonly CancellationToken _cancellationToken;
        private readonly ILongRunningOperationsNotificator _longRunningOperationsNotificator;
        private readonly System.Guid _projectId;
        private readonly System.Guid _operationId;
        private readonly string _videoFile;
        private readonly bool _isTempFile;
        private readonly int _channel;
        private readonly bool _demoMode;

        // skipVideoData - when we already have WAV, we can skip reading video
        private readonly bool _skipVideoData;

        public CaptionsToTextConverter(string videoFile, bool
                isTempFile, int channel, bool skipVideoData, bool demoMode,
            ILongRunningOperationsNotificator longRunningOperationsNotificator,
            System.Guid projectId, System.Guid operationId, CancellationToken cancellationToken)
        {
            _cancellationToken = cancellationToken;
            _videoFile = videoFile;
            _isTempFile = isTempFile;
            _channel = channel;
            _skipVideoData = skipVideoData;
            // Channel numbers from 100 to 899 are reread as hexadecimal digits, so 801 becomes
            // 0x801 = 2049 and 100 becomes 256. Any other value, including -1, is kept as given.
            if (_channel >= 100 && channel <= 899)
            {
                _channel = ToInt32($"0x{_channel}", 16); // convert existing 100 - 899 to 256+
            }

            _demoMode = demoMode;
            _longRunningOperationsNotificator = longRunningOperationsNotificator;
            _projectId = projectId;
            _operationId = operationId;
        }

        private string OutputFormat()
        {
            // Channel -1 and the range 256 to 2303 select 'ttxt', so every value produced by the
            // constructor's hex rewrite (at most 0x899 = 2201) lands here. All other channels get
            // 'c708'.
            if (_channel == -1 || _channel >= 256 && _channel <= 2303)
            {
                return "ttxt";
            }

            return "c708";
        }

        public async Task<TtmlWrapper> Convert()
        {
            string ttmlPath = Path.ChangeExtension(GetTempName(), "ttml");
            // Emitted as a bare script literal, which is why a lowercase string is used instead of
            // a C# bool.
            var readVideoData = _skipVideoData  ? "false" : "true";

            // Doubled braces are escapes for literal braces in the interpolated string. The final
            // chain sends video track 0 through the caption filter, then the converter set to the
            // chosen channel, then the TTML writer at ttmlPath.
            string ciemScript =
            $@"
            var reader = new ContainerReader({GetScriptPath(_videoFile)}, '', {{ 'ReadVideoData': {readVideoData}, 'ReadAudioData': false }} );

            var ccsc = new MediaFilter('ccsc');
            ccsc.OutputFormat = '{OutputFormat()}';

            var ciem = new SubtitleConverter('ciem');
            ciem.SubtitleCaptionChannel = {_channel};
            ciem.OutputFormat = 'ttml';
            ciem.TtmlTimeExpressionMode = 2;
            ciem.SubtitleTtmlProfile = 5;
            ciem.NormalizeRegions = true;
            ciem.CaptionReformatRollUpToPopOn = -1;
            ciem.CaptionOutputFrameRate = 29.97;
            ciem.CaptionOutputDropFrame = true;
            ciem.StartingTimecodeMode = 0;
            ciem.StartFrame = 0;
            ciem.SubtitleApplyWatermark = {(_demoMode ? "true" : "false")};

            var writer = new ContainerWriter ({GetScriptPath(ttmlPath)}, 'ttml');

            reader.tracks.video[0]->ccsc->ciem->writer;";

            // Progress spans the full 0 to 100 range because this script is the only step. The
            // video path is passed in the file array only when it is a temp file.
            await RunScriptAsync(ciemScript, (current) => { ShowProgress(0, 100, current); } , _cancellationToken, 100, _isTempFile ? new[] { _videoFile } : new string[] { });

            var text = await File.ReadAllTextAsync(ttmlPath);

            // The deletion task is discarded rather than awaited, so Convert returns without
            // waiting for cleanup. The text has already been read by then.
            _ = DeleteTempFilesAsync(new[] { ttmlPath });

            return new TtmlWrapper(text);
        }

        private void ShowProgress(uint start, uint end, float current)
        {
            var progress = Progress.MapProgress(start, end, current);
            // Each update is sent twice: once with the 'extracting_captions' key and a
            // project-specific channel name, and once as plain operation progress.
            _longRunningOperationsNotificator.ReportOperationProgress("extracting_captions", progress, _operationId, $"file-updates-{_projectId}");
            _longRunningOperationsNotificator.ReportOperationProgress(progress, _operationId);
        }
    }
}
