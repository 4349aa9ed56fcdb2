/*
 * Builds a DVB transport stream that carries the source video, all of its audio tracks and one
 * teletext subtitle stream per input TTML. Start chooses the .ts target. CreateStls then turns
 * each TTML into a temporary STL file at the video's frame rate, and MuxStls combines those STLs
 * with the video in a second workflow script. Progress is mapped to 0–40 for the STL step and
 * 40–100 for muxing. SetError reports failures to the notificator and then throws, while
 * cancellation passes through without a report.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Obratia.Stanza.Settings;
using static Obratia.Stanza.Converters.Workflow.WflTools;
using Obratia.Stanza.LongRunningOperations;
using Obratia.Stanza.Converters.Workflow;
using System.IO;

namespace Obratia.Stanza.Converters
{
	public class DvbTeletextMuxer
	{
		private readonly ILogger<DvbTeletextMuxer> _logger;
		private readonly ILongRunningOperationsNotificator _longRunningOperationsNotificator;
		private readonly int _delay;
		private readonly CancellationToken _cancellationToken;
		private readonly Guid _operationId;
		private readonly string[] _sourceTtmls;
		/// <summary>
		/// Filled by CreateStls and read by MuxStls, so CreateStls must run first.
		/// </summary>
		private string[] _stls;
		private readonly string _sourceVideo;
		private readonly double _offset;
		private readonly bool _dropFrame;
		private readonly string _settings;
		/// <summary>
		/// Set only by Start, so FilePath returns null until Start has run.
		/// </summary>
		private string _target;
		private readonly DibProperties _dibProperties;
		private readonly string _fullFileNameWithoutExtension;
		private readonly bool _demoMode;

		public DvbTeletextMuxer(
			ILogger<DvbTeletextMuxer> logger,
			DibProperties dibProperties,
			Guid operationId,
			string[] ttmls,
			string video,
			double offset,
			bool dropFrame,
			string settings,
			bool demoMode,
			ExportLocation exportSettings,
			ILongRunningOperationsNotificator longRunningOperationsNotificator,
			string fullFileNameWithoutExtension,
			CancellationToken cancellationToken)
		{
			_cancellationToken = cancellationToken;
			_logger = logger;
			_operationId = operationId;
			_longRunningOperationsNotificator = longRunningOperationsNotificator;
			_dibProperties = dibProperties;
			_fullFileNameWithoutExtension = fullFileNameWithoutExtension;

			_sourceVideo = video;
			_offset = offset;
			_dropFrame = dropFrame;
			_settings = settings;
			_sourceTtmls = ttmls;
			_logger.LogInformation("Export settings: {settings}", settings);

			// Intervals below 1 fall back to 100. The value is passed to every RunScriptAsync
			// call.
			_delay = exportSettings.UpdateInterval;
			if (_delay < 1) {
				_delay = 100; // default value
			}

            _demoMode = demoMode; 
		}

		public string FilePath
		{
			get { return _target; }
		}

		public async Task Start()
		{
			_target = _fullFileNameWithoutExtension + ".ts";

			_logger.LogInformation("Export file: {target}", _target);
			if (string.IsNullOrWhiteSpace(_sourceVideo))
			{
				// SetError throws, so the return below is not reached, and this exception leaves
				// Start outside the try block.
				await SetError("Video file not found");
				return;
			}

			try
			{
				await CreateStls();
				await MuxStls();
			}
			catch (OperationCanceledException)
			{
				// Do not update progress, cancelation was requested by the user
				throw;
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, nameof(DvbTeletextMuxer));
				await SetError(ex.Message);
			}
		}

		private async Task CreateStls()
		{
			// SaveTtml runs for all sources at once. WhenAll keeps its results in input order, so
			// _stls[i] matches the i-th source.
			var tasks = _sourceTtmls.Select(x => SaveTtml(x));
			var ttmls = await Task.WhenAll(tasks);
			_stls = new string[ttmls.Length];

			var frameRate = await GetFramerate();

			// The conversions run one after another, and each reports across 0–40, so the progress
			// restarts for every TTML.
			for (var i = 0; i < ttmls.Length; i++)
			{
				_stls[i] = Path.ChangeExtension(GetTempName(), ".stl");
				var script = $@"
                var reader = new ContainerReader({GetScriptPath(ttmls[i])});
                var writer = new ContainerWriter({GetScriptPath(_stls[i])}, 'sdoc');

                var ciem = new SubtitleConverter('ciem');
                ciem.OutputFormat = 'stl ';
                ciem.SubtitleTeletextHeight = true;
                ciem.SubtitleTeletextDisplayStandard = 1;
                ciem.CaptionOutputFrameRate = {frameRate};

                reader.tracks.subtitle[0]->ciem->writer;";

				_logger.LogDebug("stl script:\n{script}", script);

				await RunScriptAsync(script, (current) => { ShowProgress(0, 40, current); }, _cancellationToken, _delay, new[] { ttmls[i] });
			}
		}

		private async Task MuxStls()
		{
			// Each STL becomes its own teletext stream, with a page number built from 801 and its
			// index in subs. All of these streams go into the same m2ts target along with video
			// track 0 and every audio track.
			var script = $@"
            var subs = [ {string.Join(',', _stls.Select(x => GetScriptPath(x)))} ];
            var video = new ContainerReader ({GetScriptPath(_sourceVideo)});
            var writer = new ContainerWriter ({GetScriptPath(_target)}, 'm2ts');

            for (var i in subs) {{
                var reader = new ContainerReader(subs[i]);
                var ciem = new SubtitleConverter('ciem');
                ciem.OutputFormat = 'dvbt';
                ciem.SubtitleTeletextPage = 801 + i;
                reader.tracks.subtitle[0]->ciem->writer;
            }}

            video.tracks.video[0]->writer;

            for (var i in video.tracks.audio)
            {{
                video.tracks.audio[i]->writer;
            }}";

			_logger.LogDebug("ts script:\n{script}", script);
			await RunScriptAsync(script, (current) => { ShowProgress(40, 100, current); }, _cancellationToken, _delay, _stls);
		}

		private void ShowProgress(uint start, uint end, float current)
		{
			var progress = Progress.MapProgress(start, end, current);
			_longRunningOperationsNotificator.ReportOperationProgress(progress, _operationId);
		}

		private async Task SetError(string error)
		{
			// Reports the message and then throws it. When this happens inside Start's try block,
			// the general handler catches that exception and reports it again.
			await _longRunningOperationsNotificator.SetProjectException(error, _operationId, "");
			throw new Exception(error);
		}

		private async Task<string> GetFramerate()
		{
			var frameRate = await _dibProperties.GetFramerate(_sourceVideo);
			if (!string.IsNullOrWhiteSpace(frameRate.Error))
			{
				await SetError(frameRate.Error);
			}

			// Emits a division expression for the script rather than a computed number, so a
			// numerator of 30000 and a denominator of 1001 give "30000.0 / 1001.0".
			var timebase = $"{frameRate.Numerator}.0 / {frameRate.Denominator}.0";
			return timebase;
		}
	}

}
