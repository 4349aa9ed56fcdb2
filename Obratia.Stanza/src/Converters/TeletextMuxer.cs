/*
 * Converts a set of TTML subtitle documents into teletext and muxes them into an MXF copy of a
 * source video. Start runs three stages in order: each TTML becomes a temporary STL file through
 * the converter library, a generated workflow script fans those STL files into one MCC caption
 * file, and a second script merges that caption track with the source video and audio into an OP1a
 * MXF. Per-page settings parsed from JSON in the constructor drive both the character set of each
 * STL conversion and the channel map of the fan-in script. Progress is reported in bands 0–10,
 * 10–50 and 50–100 against the operation id, and errors go through SetError, which reports and
 * then throws.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Text;
using Obratia.Dib;
using Obratia.Glimpse.Core;
using Obratia.Stanza.Converters.Models;
using Obratia.Stanza.LongRunningOperations;
using Obratia.Stanza.Settings;
using Obratia.Stanza.Converters.Workflow;
using Newtonsoft.Json;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Obratia.Stanza.Converters
{
    public class TeletextMuxer
    {
        private readonly ILogger<TeletextMuxer> _logger;
        private readonly ILongRunningOperationsNotificator _longRunningOperationsNotificator;

        private readonly int _delay;
        private readonly CancellationToken _cancellationToken;

        private readonly TeletextSettings[] _settings;

        private readonly Guid _operationId;
        private readonly string[] _ttmls;
        private readonly string _sourceVideo;

        private readonly double _offset;
        private readonly bool _dropFrame;
        /// <summary>
        /// One temporary STL path per TTML input, in the same order, so _ttmls[i] is converted into
        /// _stlPaths[i] and the fan-in script reads them in that order.
        /// </summary>
        private readonly string[] _stlPaths;
        /// <summary>
        /// Intermediate caption file: CreateMcc writes it and MuxMcc reads it back as the caption
        /// input.
        /// </summary>
        private readonly string _mccPath;
        private readonly string _targetPath;
        /// <summary>
        /// Comma-separated page list for display, or a fixed text when there are no TTML inputs.
        /// </summary>
        private readonly string _pages;
        private readonly bool _demoMode;
        private readonly DibProperties _dibProperties;

        public TeletextMuxer(ILogger<TeletextMuxer> logger, DibProperties dibProperties, Guid operationId, string[] ttmls,
            string video, double offset, bool dropFrame, string settings, bool demoMode, ExportLocation exportSettings,
            ILongRunningOperationsNotificator longRunningOperationsNotificator, string fullFileNameWithoutExtension,
            CancellationToken cancellationToken)
        {
            _cancellationToken = cancellationToken;
            _logger = logger;
            _operationId = operationId;
            _longRunningOperationsNotificator = longRunningOperationsNotificator;
            _dibProperties = dibProperties;

            _delay = exportSettings.UpdateInterval;

            // Zero or negative intervals fall back to 100; for example, an UpdateInterval of 0
            // gives a delay of 100.
            if (_delay < 1)
            {
                _delay = 100;
            }

            _ttmls = ttmls;

            _sourceVideo = video;

            _offset = offset;
            _dropFrame = dropFrame;

            _stlPaths = ttmls.Select(a => { return Path.ChangeExtension(WflTools.GetTempName(), "stl"); }).ToArray();

            _mccPath = Path.ChangeExtension(WflTools.GetTempName(), ".mcc");

            _logger.LogInformation("Export settings: {settings}", settings);
            // GetSettings throws when the JSON deserializes to null, so a bad settings string
            // stops the constructor before any file is produced.
            _settings = GetSettings(settings);

            _targetPath = $"{fullFileNameWithoutExtension}.mxf";

            _logger.LogInformation("Export file: {target}", _targetPath);

            if (ttmls.Length > 0)
            {
                // Lists the pages from _settings in their order; for example, pages 100 and 888
                // give "100, 888".
                _pages =
                    string.Join(", ", _settings.ToList().ConvertAll(x => (string?)$"{x.Page}"));

                _logger.LogInformation("Teletext pages in the export MXF file: {pages}", _pages);
            }
            else
            {
                _pages = "No teletext page";
            }

            _demoMode = demoMode;
        }

        public string FilePath => _targetPath;

        public string Pages => _pages;

        /// <summary>
        /// A blank video path is reported through SetError, and its exception leaves Start before
        /// any temporary file is written.
        /// </summary>
        public async Task Start()
        {
            if (string.IsNullOrWhiteSpace(_sourceVideo))
            {
                await SetError("Video file not found");
                return;
            }

            // The order matters because each stage reads the files written by the stage before it.
            try
            {
                await CreateStls();
                await CreateMcc();
                await MuxMcc();
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown unchanged, so it is neither logged nor reported as a
                // project error.
                throw;
            }
            catch (Exception e)
            {
                // Any other failure is logged and reported, and SetError then throws a new
                // Exception carrying the same message.
                _logger.LogError(e, "TeletextMuxer");
                await SetError(e.Message);
            }
        }

        async Task CreateStls()
        {
            string[] languages = MapLanguage();

            // languages[i] comes from _settings, so the i-th TTML is paired with the i-th settings
            // entry. Progress after each input is (i + 1) / count of the 0–10 band; with 4 inputs,
            // the second reports 0.5.
            for (int count = _ttmls.Length, i = 0; i < count; i++)
            {
                await CreateStl(_ttmls[i], _stlPaths[i], languages[i]);

                ShowProgress(0, 10, (float)((i + 1d) / count));
            }
        }

        /// <summary>
        /// Builds a TTML reader over an in-memory copy of the text, a CIEM converter set to STL
        /// output, and a subtitle-document writer at target. It then pumps all samples through in
        /// two loops: one feeds the converter, the other drains it.
        /// </summary>
        async Task CreateStl(string ttml, string target, string characterSet)
        {
            byte[] b = Encoding.UTF8.GetBytes(ttml);
            // When the byte array cannot be created, the method returns without writing a file and
            // without an error.
            CByteArray.FromByteArray(b, b.Length, out CByteArray? ttmlData);

            if (ttmlData == null)
            {
                return;
            }

            using (CMemoryStream ms = new(ttmlData))
            using (CContainerStreamContext context = new(ms))
            {
                ttmlData.Dispose();

                using (var reader = CContainerReader.Create(context, ContainerFormat.TTML))
                {
                    ResultEx.Check(reader.BeginIndex());

                    using (var converter = CSubtitleConverterInventory.CreateInstance(FilterType.CiemConverter))
                    using (CSubtitleProperties? readerProperties = reader.GetSubtitleProperties(0))
                    {
                        ResultEx.Check(converter.SetInputProperties(readerProperties));
                        if (_demoMode)
                        {
                            ResultEx.Check(converter.SetProperty(CodeBookProperty.CiemConverter.SubtitleApplyWatermark, true)); // If demo mode, add watermark to stl file
                        }
                        // The offset is passed negated; for example, 3.5 becomes -3.5.
                        ResultEx.Check(converter.SetProperty(CodeBookProperty.CiemConverter.CaptionOffsetTime, -1 * _offset));
                        // The frame rate is probed from the source video for every STL; a probing
                        // error is reported and thrown by SetError.
                        ResultEx.Check(converter.SetProperty(CodeBookProperty.CiemConverter.CaptionOutputFrameRate, await GetFramerateDouble()));
                        ResultEx.Check(converter.SetProperty(CodeBookProperty.CiemConverter.CaptionOutputDropFrame, _dropFrame));
                        ResultEx.Check(converter.SetProperty(CodeBookProperty.CiemConverter.StartingTimecodeMode, 0));
                        ResultEx.Check(converter.SetProperty(CodeBookProperty.CiemConverter.StartFrame, 0));
                        ResultEx.Check(converter.SetProperty(CodeBookProperty.CiemConverter.SubtitleLanguageTag, characterSet));
                        const string stlFormat = "stl ";
                        // Packs the four characters of "stl " into a big-endian four-character
                        // code, with the first character in the top byte.
                        uint format = ((uint)stlFormat[0] << 24) + ((uint)stlFormat[1] << 16) + ((uint)stlFormat[2] << 8) + stlFormat[3];
                        ResultEx.Check(converter.SetOutputFormat(format));

                        ResultEx.Check(converter.Begin());

                        using (CContainerWriter writer = CContainerWriter.Create(new CString(target), ContainerFormat.SubtitleDocument))
                        using (CSubtitleProperties? outputProperties = converter.GetOutputProperties())
                        {
                            ResultEx.Check(writer.AddSubtitleMedia(outputProperties));

                            ResultEx.Check(writer.BeginIndex());

                            // Feeds every reader sample to the converter; the null sample that
                            // marks the end of input is also passed to WriteSample before the loop
                            // ends.
                            while (true)
                            {
                                if (_cancellationToken.IsCancellationRequested)
                                {
                                    _cancellationToken.ThrowIfCancellationRequested();
                                }

                                ResultEx.Check(reader.ReadSubtitleSample(0, out CSubtitleSample? sample));

                                ResultEx.Check(converter.WriteSample(sample));

                                if (sample == null)
                                {
                                    ResultEx.Check(reader.EndIndex());

                                    break;
                                }
                                else
                                {
                                    sample.Dispose();
                                }
                            }

                            // Drains converted samples into the writer until the converter returns
                            // null, then closes the writer's index.
                            while (true)
                            {
                                if (_cancellationToken.IsCancellationRequested)
                                {
                                    _cancellationToken.ThrowIfCancellationRequested();
                                }

                                ResultEx.Check(converter.ReadSample(out CSubtitleSample? sample));

                                if (sample != null)
                                {
                                    ResultEx.Check(writer.WriteSubtitleSample(0, sample));
                                }

                                if (sample == null)
                                {
                                    ResultEx.Check(writer.EndIndex());

                                    break;
                                }
                                else
                                {
                                    sample.Dispose();
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps each settings entry to a language tag for the converter; the three Cyrillic
        /// variants share one tag, and any other or null character set gives "Latin".
        /// </summary>
        string[] MapLanguage()
        {
            return _settings.Select(p =>
            {
                switch (p.CharacterSet)
                {
                    case "Cyrillic-1":
                    case "Cyrillic-2":
                    case "Cyrillic-3":
                        return "Latin/Cyrillic";

                    case "Arabic":
                        return "Latin/Arabic";

                    case "Greek":
                        return "Latin/Greek";

                    case "Hebrew":
                        return "Latin/Hebrew";

                    default:
                        return "Latin";
                }
            }).ToArray();
        }

        /// <summary>
        /// Copies Page and CharacterSet into new items and forces NationalOption for the named
        /// scripts, so "Cyrillic-2" always gets 4 whatever the input says. Arabic and Greek both
        /// get 7, Cyrillic-3 and Hebrew both get 5, and any other set keeps its own value.
        /// </summary>
        TeletextSettings[] GetSettings(string settings)
        {
            return (JsonConvert.DeserializeObject<TeletextSettings[]>(settings)
                ?? throw new ArgumentNullException("settings", "Cannot parse TeletextSettings"))
                .Select(p =>
            {
                TeletextSettings? item = new TeletextSettings
                {
                    Page = p.Page,
                    CharacterSet = p.CharacterSet
                };

                switch (p.CharacterSet)
                {
                    case "Cyrillic-1":
                        item.NationalOption = 0;
                        break;

                    case "Cyrillic-2":
                        item.NationalOption = 4;
                        break;

                    case "Cyrillic-3":
                        item.NationalOption = 5;
                        break;

                    case "Arabic":
                        item.NationalOption = 7;
                        break;

                    case "Greek":
                        item.NationalOption = 7;
                        break;

                    case "Hebrew":
                        item.NationalOption = 5;
                        break;

                    default:
                        item.NationalOption = p.NationalOption;
                        break;
                }

                return item;
            })
                .ToArray();
        }

        /// <summary>
        /// Builds the JSON array literal that is pasted into the fan-in script as ChannelMap. Page
        /// and NationalOption go in as bare numbers, CharacterSet is quoted and escaped by
        /// JsonConvert.ToString, every entry except the last ends with a comma, and the closing
        /// line carries the semicolon that ends the script statement.
        /// </summary>
        string MapChannels()
        {
            StringBuilder sb = new();

            sb.AppendLine("[");

            for (int i = 0; i < _settings.Length; i++)
            {
                sb.AppendLine($"                {{ \"Page\": {_settings[i].Page}, \"CharacterSet\": {JsonConvert.ToString(_settings[i].CharacterSet)}, \"NationalOption\": {_settings[i].NationalOption} }}{((i + 1) == _settings.Length ? "" : ",")}");
            }

            sb.AppendLine("            ];");

            return sb.ToString();
        }

        async Task<double> GetFramerateDouble()
        {
            FrameRate rate = await _dibProperties.GetFramerate(_sourceVideo);

            if (!string.IsNullOrWhiteSpace(rate.Error))
            {
                await SetError(rate.Error);
            }

            return rate.ToDouble();
        }

        /// <summary>
        /// Each STL file's first subtitle track feeds the 'txfi' fan-in converter, which outputs
        /// 'ttxt'; the 'sccc' filter then passes the result to an 'mcc ' writer at _mccPath. The
        /// drop-frame flag is set both on the converter and as a writer option, and progress maps
        /// to the 10–50 band.
        /// </summary>
        async Task CreateMcc()
        {
            // Braces are doubled so the interpolated verbatim string emits literal script braces,
            // and doubled quotes emit the JSON quotes of the writer options.
            string mccScript = @$"
            var inputs = [{string.Join(",", _stlPaths.Select(a => { return WflTools.GetScriptPath(a); }))}];

            var cfic = new SubtitleFanInConverter('txfi');
            cfic.OutputFormat = 'ttxt';
            cfic.DropFrame = {(_dropFrame ? "true" : "false")};
            cfic.ChannelMap = {MapChannels()}

            for (var index in inputs)
            {{
                var reader = new ContainerReader(inputs[index]);
                reader.tracks.subtitle[0]->cfic;
            }}

            var sccc = new MediaFilter('sccc');
            sccc.OutputFormat = 'stl ';

            var writer = new ContainerWriter ({WflTools.GetScriptPath(_mccPath)}, 'mcc ', {{ ""DropFrame"": ""{(_dropFrame ? "true" : "false")}"" }} );

            cfic->sccc->writer;";

            await WflTools.RunScriptAsync(mccScript, progress => ShowProgress(10, 50, progress), _cancellationToken, _delay, _stlPaths);
        }

        async Task MuxMcc()
        {
            // When the timecode is empty, the script leaves properties empty, so the MXF writer
            // gets no TimeCode entry.
            string tc = await _dibProperties.GetVideoTimeCode(_sourceVideo);
            // The first video track goes through 'mplm' into the 'meta' merge. The captions are
            // retimed by 'spc' to that track's time scale and frame duration before joining the
            // merge, and every audio track goes straight to the 'op1a' writer with an 'anc ' data
            // container.
            string muxScript = @$"
            var video = new ContainerReader ({WflTools.GetScriptPath(_sourceVideo)});
            var captions = new ContainerReader ({WflTools.GetScriptPath(_mccPath)});

            var properties = {{ }};
            if ('{tc}' != '')
            {{
                properties['TimeCode'] = '{tc}';
            }}

            var writer = new ContainerWriter ({WflTools.GetScriptPath(_targetPath)}, 'op1a', properties);
            writer.DataContainer = 'anc ';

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

            merge->writer;

            for (var i in video.tracks.audio)
            {{
                video.tracks.audio[i]->writer;
            }}";

            await WflTools.RunScriptAsync(muxScript, progress => ShowProgress(50, 100, progress), _cancellationToken, _delay, new[] { _mccPath });
        }

        /// <summary>
        /// Maps a 0–1 fraction into the start–end band of overall progress for this operation.
        /// </summary>
        void ShowProgress(uint start, uint end, float current)
        {
            _longRunningOperationsNotificator.ReportOperationProgress(Progress.MapProgress(start, end, current), _operationId);
        }

        /// <summary>
        /// Always throws after reporting, so no caller continues past a call to it.
        /// </summary>
        async Task SetError(string error)
        {
            await _longRunningOperationsNotificator.SetProjectException(error, _operationId);
            throw new Exception(error);
        }
    }
}
