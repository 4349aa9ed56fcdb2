// Stand-in for the Dib engine's containers: a RIFF WAV (PCM16/float32), YUV4MPEG2 (frame rate only) and TTML reader (of a file or an http(s) address), its indexer, the 'ciem' subtitle converter and the subtitle writer.
using System.Xml.Linq;

namespace Obratia.Dib
{
    /// <summary>What the engine opens: a local file, or an http(s) address whose bytes are fetched whole.</summary>
    internal static class MediaSource
    {
        private static readonly HttpClient Http = new();

        public static bool IsAddress(string? path) =>
            Uri.TryCreate(path, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

        /// <summary>Null for a missing file or an address that can't be fetched.</summary>
        public static byte[]? ReadAllBytes(string? path)
        {
            if (!IsAddress(path))
                return File.Exists(path) ? File.ReadAllBytes(path) : null;
            try
            {
                return Http.GetByteArrayAsync(path).GetAwaiter().GetResult();
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
            {
                return null;
            }
        }
    }

    /// <summary>A parsed RIFF WAV file, handed out in chunks of <see cref="ChunkFrames"/> frames.</summary>
    internal sealed class WavData
    {
        public const int ChunkFrames = 1024;
        public readonly CAudioProperties Properties;
        public readonly byte[] Pcm;

        private WavData(CAudioProperties properties, byte[] pcm)
        {
            Properties = properties;
            Pcm = pcm;
        }

        private int FrameSize => AudioFormat.BytesPerSample(Properties.Format) * Properties.Channels;

        public long Frames => Pcm.Length / FrameSize;

        public int ChunkCount => (int)((Frames + ChunkFrames - 1) / ChunkFrames);

        public CAudioSample? Chunk(long firstFrame)
        {
            if (firstFrame >= Frames)
                return null;
            long end = Math.Min(Frames, firstFrame + ChunkFrames);
            return new CAudioSample(Pcm[(int)(firstFrame * FrameSize)..(int)(end * FrameSize)], Properties.Format, Properties.Channels);
        }

        public static WavData? Parse(byte[] file)
        {
            if (file.Length < 12 || System.Text.Encoding.ASCII.GetString(file, 0, 4) != "RIFF" || System.Text.Encoding.ASCII.GetString(file, 8, 4) != "WAVE")
                return null;
            CAudioProperties? properties = null;
            for (int at = 12; at + 8 <= file.Length;)
            {
                string id = System.Text.Encoding.ASCII.GetString(file, at, 4);
                int size = (int)Math.Min(BitConverter.ToUInt32(file, at + 4), (uint)(file.Length - at - 8));
                if (id == "fmt ")
                {
                    int tag = BitConverter.ToUInt16(file, at + 8);
                    int channels = BitConverter.ToUInt16(file, at + 10);
                    int rate = BitConverter.ToInt32(file, at + 12);
                    int bits = BitConverter.ToUInt16(file, at + 22);
                    if (tag == 0xFFFE && size >= 40)
                        tag = BitConverter.ToUInt16(file, at + 32);
                    uint? format = (tag, bits) switch { (1, 16) => AudioFormat.Int16L, (3, 32) => AudioFormat.Float32L, _ => null };
                    if (format == null || channels == 0 || rate == 0)
                        return null;
                    properties = new CAudioProperties(format.Value, rate, channels);
                }
                else if (id == "data" && properties != null)
                    return new WavData(properties, file[(at + 8)..(at + 8 + size)]);
                at += 8 + size + (size & 1);
            }
            return null;
        }
    }

    public class CContainer : CObject
    {
        public virtual CResult BeginIndex() => CResult.Ok;

        public virtual CResult EndIndex() => CResult.Ok;
    }

    public class CContainerReader : CContainer
    {
        private readonly WavData? _wav;
        private readonly byte[]? _ttml;
        private readonly CRational? _videoRate;
        private long _audioFrame;
        private bool _subtitleRead;

        internal CContainerReader(WavData? wav, byte[]? ttml, CRational? videoRate = null)
        {
            _wav = wav;
            _ttml = ttml;
            _videoRate = videoRate;
        }

        /// <summary>Opens a WAV, a YUV4MPEG2 or a TTML file or http(s) address; anything else (or a missing file) gives null.</summary>
        public static CContainerReader? Create(string path)
        {
            byte[]? bytes = MediaSource.ReadAllBytes(path);
            if (bytes == null)
                return null;
            var wav = WavData.Parse(bytes);
            if (wav != null)
                return new CContainerReader(wav, null);
            var videoRate = Y4mFrameRate(bytes);
            if (videoRate != null)
                return new CContainerReader(null, null, videoRate);
            return IsTtml(bytes) ? new CContainerReader(null, bytes) : null;
        }

        public static CContainerReader? Create(CContainerStreamContext context, uint containerFormat) =>
            containerFormat == ContainerFormat.TTML && IsTtml(context.Data) ? new CContainerReader(null, context.Data) : null;

        /// <summary>The frame rate of a YUV4MPEG2 stream header ("YUV4MPEG2 W.. H.. F30000:1001 ..."); its frames are not read.</summary>
        private static CRational? Y4mFrameRate(byte[] bytes)
        {
            if (bytes.Length < 10 || System.Text.Encoding.ASCII.GetString(bytes, 0, 10) != "YUV4MPEG2 ")
                return null;
            int end = Array.IndexOf(bytes, (byte)'\n');
            string header = System.Text.Encoding.ASCII.GetString(bytes, 0, end < 0 ? bytes.Length : end);
            var rate = header.Split(' ').FirstOrDefault(field => field.StartsWith('F'))?[1..].Split(':');
            return rate?.Length == 2 && long.TryParse(rate[0], out var numerator) && long.TryParse(rate[1], out var denominator) && denominator > 0
                ? new CRational(numerator, denominator)
                : null;
        }

        private static bool IsTtml(byte[] bytes)
        {
            try
            {
                using var stream = new MemoryStream(bytes);
                return XDocument.Load(stream).Root?.Name.LocalName == "tt";
            }
            catch (Exception)
            {
                return false;
            }
        }

        public CResult SetProperty(string key, object value) => CResult.Ok;

        public CResult SetProperties(CProperties properties) => CResult.Ok;

        /// <summary>Only the container type is known for these files ('wav ' or 'ttml'); other properties (such as a time code) give null.</summary>
        public CResult GetProperty(string key, out CVariant? value)
        {
            value = key == ContainerProperty.Container.Type ? new CVariant(_wav != null ? "wav " : "ttml") : null;
            return CResult.Ok;
        }

        public uint GetFormat() => _wav != null ? ContainerFormat.WAVE : ContainerFormat.TTML;

        public int GetAudioMediaCount() => _wav == null ? 0 : 1;

        public int GetVideoMediaCount() => _videoRate == null ? 0 : 1;

        public int GetSubtitleMediaCount() => _ttml == null ? 0 : 1;

        public CAudioProperties? GetAudioProperties(int track) => track == 0 && _wav != null ? new CAudioProperties(_wav.Properties) : null;

        public CVideoProperties? GetVideoProperties(int track) => track == 0 && _videoRate != null ? new CVideoProperties(_videoRate) : null;

        public CSubtitleProperties? GetSubtitleProperties(int track) => track == 0 && _ttml != null ? new CSubtitleProperties(SubtitleFormat.TTML) : null;

        public bool IsAudioReady(int track) => track == 0 && _wav != null && _audioFrame < _wav.Frames;

        public bool IsVideoReady(int track) => false;

        public bool IsSubtitleReady(int track) => track == 0 && _ttml != null && !_subtitleRead;

        public void WaitForMedia(int milliseconds) { }

        public long GetDurationInMilliseconds() => _wav == null ? 0 : _wav.Frames * 1000 / _wav.Properties.SampleRate;

        public CResult ReadAudioSample(int track, out CAudioSample? sample)
        {
            sample = null;
            if (track != 0 || _wav == null)
                return CResult.Fail($"no audio track {track}");
            sample = _wav.Chunk(_audioFrame);
            _audioFrame += WavData.ChunkFrames;
            return CResult.Ok;
        }

        /// <summary>Samples handed out here already hold their data.</summary>
        public CResult ReadAudioData(int track, CAudioSample sample) => CResult.Ok;

        public CResult ReadVideoSample(int track, out CVideoSample? sample)
        {
            sample = null;
            return CResult.Fail($"no video track {track}");
        }

        public CResult ReadSubtitleSample(int track, out CSubtitleSample? sample)
        {
            sample = null;
            if (track != 0 || _ttml == null)
                return CResult.Fail($"no subtitle track {track}");
            if (!_subtitleRead)
                sample = new CSubtitleSample(_ttml);
            _subtitleRead = true;
            return CResult.Ok;
        }

        internal WavData? Wav => _wav;
    }

    public class CIndexer : CObject
    {
        private readonly CContainerReader _reader;

        private CIndexer(CContainerReader reader) => _reader = reader;

        public static CIndexer? Create(CContainerReader reader) => reader.Wav == null ? null : new CIndexer(new CContainerReader(reader.Wav, null));

        public CResult SetProperty(string key, object value) => CResult.Ok;

        public CResult Begin() => CResult.Ok;

        public int GetAudioMediaCount() => 1;

        public CAudioProperties? GetAudioProperties(int track) => _reader.GetAudioProperties(track);

        public CAudioIndexer? GetAudioIndexer(int track) => track == 0 ? new CAudioIndexer(_reader.Wav!) : null;

        public CContainerReader GetContainerReader() => new(_reader.Wav, null);

        public void Seek(double seconds, int flags, out CIndexerTraverser traverser) =>
            traverser = new CIndexerTraverser(_reader.Wav!, (long)(seconds * _reader.Wav!.Properties.SampleRate));
    }

    public class CAudioIndexer : CObject
    {
        private readonly WavData _wav;

        internal CAudioIndexer(WavData wav) => _wav = wav;

        public int GetSampleCount() => _wav.ChunkCount;

        public bool IsComplete() => true;

        public void WaitForSample() { }

        public CResult GetSample(int index, out CAudioSample? sample)
        {
            sample = index >= 0 ? _wav.Chunk((long)index * WavData.ChunkFrames) : null;
            return CResult.Ok;
        }

        /// <summary>In frames (time scale = sample rate).</summary>
        public long GetDuration() => _wav.Frames;

        public long GetDurationInMilliseconds() => _wav.Frames * 1000 / _wav.Properties.SampleRate;
    }

    public class CIndexerTraverser : CObject
    {
        public const int Audio = 1;
        public const int AudioPrecharge = 2;
        private readonly WavData _wav;
        private long _frame;

        internal CIndexerTraverser(WavData wav, long frame)
        {
            _wav = wav;
            _frame = frame;
        }

        public CResult ReadAudioSample(int track, out CAudioSample? sample)
        {
            sample = track == 0 ? _wav.Chunk(_frame) : null;
            _frame += WavData.ChunkFrames;
            return track == 0 ? CResult.Ok : CResult.Fail($"no audio track {track}");
        }
    }

    public class CVideoProperties : CObject
    {
        private readonly CRational _rate;

        internal CVideoProperties(CRational rate) => _rate = rate;

        public CRational GetFrameRate() => _rate;

        public CRational GetMediaSampleRate() => _rate;
    }

    public class CVideoSample : CObject
    {
    }

    public class CSubtitleProperties : CObject
    {
        private readonly uint _format;

        internal CSubtitleProperties(uint format) => _format = format;

        public uint GetFormat() => _format;
    }

    /// <summary>One sample holds a whole subtitle document.</summary>
    public class CSubtitleSample : CObject
    {
        internal readonly byte[] Data;

        internal CSubtitleSample(byte[] data) => Data = data;
    }

    /// <summary>The 'ciem' converter: samples pass through unchanged; the output properties carry the output format.</summary>
    public class CSubtitleConverter : CMediaFilter
    {
        private CSubtitleProperties? _input;
        private readonly Queue<CSubtitleSample> _output = new();

        public CResult SetInputProperties(CSubtitleProperties? properties)
        {
            _input = properties;
            return properties == null ? CResult.Fail("no subtitle input") : CResult.Ok;
        }

        public CSubtitleProperties GetOutputProperties() => new(OutputFormat(_input?.GetFormat() ?? SubtitleFormat.Unknown));

        public CResult WriteSample(CSubtitleSample? sample)
        {
            if (sample != null)
                _output.Enqueue(new CSubtitleSample(sample.Data));
            return CResult.Ok;
        }

        public CResult ReadSample(out CSubtitleSample? sample)
        {
            _output.TryDequeue(out sample);
            return CResult.Ok;
        }
    }

    public static class CSubtitleConverterInventory
    {
        public static CSubtitleConverter? CreateInstance(uint filterType) => filterType == FilterType.CiemConverter ? new CSubtitleConverter() : null;
    }

    /// <summary>Writes the subtitle samples it is given, in order, to its file at EndIndex.</summary>
    public class CContainerWriter : CContainer
    {
        private readonly string _path;
        private readonly MemoryStream _content = new();

        private CContainerWriter(string path) => _path = path;

        public static CContainerWriter Create(CString path, uint containerFormat) => new(path.GetChars());

        public CResult AddSubtitleMedia(CSubtitleProperties? properties) => properties == null ? CResult.Fail("no subtitle media") : CResult.Ok;

        public CResult WriteSubtitleSample(int track, CSubtitleSample? sample)
        {
            if (sample != null)
                _content.Write(sample.Data);
            return CResult.Ok;
        }

        public override CResult EndIndex()
        {
            try
            {
                File.WriteAllBytes(_path, _content.ToArray());
                return CResult.Ok;
            }
            catch (Exception e)
            {
                return CResult.Fail($"couldn't write '{_path}': {e.Message}");
            }
        }
    }
}
