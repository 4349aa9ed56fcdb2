// Stand-in for the Dib engine's audio objects: properties, samples and the format, mix, resample and channel-map filters.
namespace Obratia.Dib
{
    public class CAudioProperties : CObject
    {
        internal uint Format;
        internal int SampleRate;
        internal int Channels;
        internal readonly List<uint> Labels = new();

        public CAudioProperties() { }

        public CAudioProperties(CAudioProperties copy)
        {
            Format = copy.Format;
            SampleRate = copy.SampleRate;
            Channels = copy.Channels;
            Labels.AddRange(copy.Labels);
        }

        internal CAudioProperties(uint format, int sampleRate, int channels)
        {
            Format = format;
            SampleRate = sampleRate;
            Channels = channels;
            for (int i = 0; i < channels; i++)
                Labels.Add((uint)i + 1);
        }

        public static CAudioProperties Upcast(CAudioProperties properties) => new(properties);

        public int GetChannels() => Channels;

        public void SetChannels(int channels) => Channels = channels;

        public int GetSampleRate() => SampleRate;

        public uint GetFormat() => Format;

        public long GetTimeScale() => SampleRate;

        public uint GetChannelLabel(int channel) => channel < Labels.Count ? Labels[channel] : 0;

        public void SetChannelLabel(int channel, uint label)
        {
            while (Labels.Count <= channel)
                Labels.Add(0);
            Labels[channel] = label;
        }
    }

    public class CAudioSample : CObject
    {
        internal byte[] Data;
        internal readonly uint Format;
        internal readonly int Channels;

        internal CAudioSample(byte[] data, uint format, int channels)
        {
            Data = data;
            Format = format;
            Channels = channels;
        }

        internal static CAudioSample FromFloats(float[] samples, uint format, int channels)
        {
            byte[] data = new byte[samples.Length * AudioFormat.BytesPerSample(format)];
            for (int i = 0; i < samples.Length; i++)
            {
                if (format == AudioFormat.Int16L)
                    BitConverter.TryWriteBytes(data.AsSpan(i * 2), (short)Math.Round(Math.Clamp(samples[i], -1f, 1f) * 32767f));
                else
                    BitConverter.TryWriteBytes(data.AsSpan(i * 4), samples[i]);
            }
            return new CAudioSample(data, format, channels);
        }

        internal float[] ToFloats()
        {
            int size = AudioFormat.BytesPerSample(Format);
            float[] samples = new float[Data.Length / size];
            for (int i = 0; i < samples.Length; i++)
                samples[i] = Format == AudioFormat.Int16L ? BitConverter.ToInt16(Data, i * 2) / 32768f : BitConverter.ToSingle(Data, i * 4);
            return samples;
        }

        private int FrameSize => AudioFormat.BytesPerSample(Format) * Math.Max(Channels, 1);

        public long GetCompositionDuration() => Data.Length / FrameSize;

        public CResult SetTrim(Range32 range)
        {
            long frames = GetCompositionDuration();
            if (range.Start < 0 || range.End < 0 || range.Start + range.End > frames)
                return CResult.Fail($"trim {range.Start}+{range.End} exceeds {frames} frames");
            Data = Data[(range.Start * FrameSize)..((int)(frames - range.End) * FrameSize)];
            return CResult.Ok;
        }

        public CLockedDataReference GetLockedDataReference() => new(Data);
    }

    public class CMediaFilter : CObject
    {
        internal readonly Dictionary<string, object> Properties = new();

        public CResult SetProperty(string key, object value)
        {
            Properties[key] = value;
            return CResult.Ok;
        }

        public CResult SetOutputFormat(uint format) => SetProperty(CodeBookProperty.MediaFilter.OutputFormat, format);

        public virtual CResult Begin() => CResult.Ok;

        public virtual CResult End() => CResult.Ok;

        internal uint OutputFormat(uint fallback) =>
            Properties.TryGetValue(CodeBookProperty.MediaFilter.OutputFormat, out var f) ? Convert.ToUInt32(f) : fallback;
    }

    /// <summary>Format conversion; the mix and sample rate filters derive from it and change the float frames.</summary>
    public class CAudioConverter : CMediaFilter
    {
        internal CAudioProperties? Input;
        private readonly Queue<CAudioSample> _output = new();

        public CResult AddInputMedia(CAudioProperties? properties)
        {
            if (properties == null)
                return CResult.Fail("no input media");
            Input = new CAudioProperties(properties);
            return CResult.Ok;
        }

        public CAudioProperties? GetOutputProperties()
        {
            if (Input == null)
                return null;
            var output = new CAudioProperties(Input) { Format = OutputFormat(Input.Format) };
            Shape(output);
            return output;
        }

        public CResult WriteSample(int input, CAudioSample? sample)
        {
            using var output = GetOutputProperties();
            if (output == null)
                return CResult.Fail("converter has no input media");
            float[] frames = Convert(sample?.ToFloats(), sample?.Channels ?? Input!.Channels);
            if (frames.Length > 0)
                _output.Enqueue(CAudioSample.FromFloats(frames, output.Format, output.Channels));
            return CResult.Ok;
        }

        public CResult ReadSample(out CAudioSample? sample)
        {
            _output.TryDequeue(out sample);
            return CResult.Ok;
        }

        internal virtual void Shape(CAudioProperties output) { }

        /// <summary>Interleaved input frames (null on flush) to interleaved output frames.</summary>
        internal virtual float[] Convert(float[]? input, int channels) => input ?? [];
    }

    internal sealed class CAudioMixConverter : CAudioConverter
    {
        private float[,]? _matrix;

        public override CResult Begin()
        {
            int inputs = Input?.Channels ?? 0;
            if (inputs == 0)
                return CResult.Fail("mixer has no input media");
            float[] weights = Properties.TryGetValue(CodeBookProperty.AudioMixConverter.MixMatrix, out var m) && m is CVariantArray array
                ? array.Items.Select(v => System.Convert.ToSingle(v?.Value ?? 0f)).ToArray()
                : [];
            int columns = weights.Length / inputs;
            if (columns == 0)
            {
                _matrix = null;
                return CResult.Ok;
            }
            int layout = Properties.TryGetValue(CodeBookProperty.AudioMixConverter.ChannelLayout, out var l) ? System.Convert.ToInt32(l) : -1;
            int outputs = layout == 0 ? 1 : columns;
            bool normalize = Properties.TryGetValue(CodeBookProperty.AudioMixConverter.NormalizeMatrix, out var n) && System.Convert.ToBoolean(n);
            _matrix = new float[inputs, outputs];
            for (int o = 0; o < outputs; o++)
            {
                float sum = 0;
                for (int i = 0; i < inputs; i++)
                    sum += _matrix[i, o] = weights[i * columns + o];
                if (normalize && sum > 0)
                    for (int i = 0; i < inputs; i++)
                        _matrix[i, o] /= sum;
            }
            return CResult.Ok;
        }

        internal override void Shape(CAudioProperties output)
        {
            if (_matrix != null)
                output.Channels = _matrix.GetLength(1);
        }

        internal override float[] Convert(float[]? input, int channels)
        {
            if (input == null || _matrix == null)
                return input ?? [];
            int outputs = _matrix.GetLength(1), frames = input.Length / channels;
            float[] mixed = new float[frames * outputs];
            for (int f = 0; f < frames; f++)
                for (int o = 0; o < outputs; o++)
                    for (int i = 0; i < channels; i++)
                        mixed[f * outputs + o] += input[f * channels + i] * _matrix[i, o];
            return mixed;
        }
    }

    internal sealed class CSampleRateConverter : CAudioConverter
    {
        private float[]? _last;
        private double _position;

        private int Rate => Properties.TryGetValue(CodeBookProperty.SampleRateConverter.SampleRate, out var r) ? System.Convert.ToInt32(r) : Input!.SampleRate;

        internal override void Shape(CAudioProperties output) => output.SampleRate = Rate;

        /// <summary>Linear interpolation; the last input frame and the read position carry over to the next sample.</summary>
        internal override float[] Convert(float[]? input, int channels)
        {
            if (input == null || input.Length == 0)
                return [];
            var frames = new List<float>(_last ?? []);
            frames.AddRange(input);
            int count = frames.Count / channels;
            double step = (double)Input!.SampleRate / Rate;
            var output = new List<float>();
            for (; _position <= count - 1; _position += step)
            {
                int i = (int)_position;
                float t = (float)(_position - i);
                for (int c = 0; c < channels; c++)
                {
                    float a = frames[i * channels + c];
                    float b = i + 1 < count ? frames[(i + 1) * channels + c] : a;
                    output.Add(a + (b - a) * t);
                }
            }
            _last = frames.GetRange((count - 1) * channels, channels).ToArray();
            _position -= count - 1;
            return output.ToArray();
        }
    }

    public static class CAudioConverterInventory
    {
        public static CAudioConverter? CreateInstance(uint filterType) =>
            filterType == FilterType.AudioFormatConverter ? new CAudioConverter()
            : filterType == FilterType.AudioMixConverter ? new CAudioMixConverter()
            : filterType == FilterType.SampleRateConverter ? new CSampleRateConverter()
            : null;
    }

    /// <summary>Channel map over several tracks: output channel k takes channel ChannelIndex of track Track from map entry k.</summary>
    public class CAudioFanInConverter : CMediaFilter
    {
        private readonly List<CAudioProperties> _inputs = new();
        private List<float>[] _fifos = [];
        private readonly Queue<CAudioSample> _output = new();

        public CResult AddInputMedia(CAudioProperties? properties)
        {
            if (properties == null)
                return CResult.Fail("no input media");
            _inputs.Add(new CAudioProperties(properties));
            return CResult.Ok;
        }

        private (int track, int channel)[] Map()
        {
            if (Properties.TryGetValue(CodeBookProperty.AudioChannelMapConverter.Channels, out var m) && m is CVariantArray array)
                return array.Items.Select(v => v?.Value is CProperties p
                    ? (System.Convert.ToInt32(p.Values[CodeBookProperty.AudioChannelMapConverter.Track]), System.Convert.ToInt32(p.Values[CodeBookProperty.AudioChannelMapConverter.ChannelIndex]))
                    : (0, 0)).ToArray();
            return _inputs.SelectMany((p, t) => Enumerable.Range(0, p.Channels).Select(c => (t, c))).ToArray();
        }

        public CAudioProperties? GetOutputProperties()
        {
            if (_inputs.Count == 0)
                return null;
            var map = Map();
            var output = new CAudioProperties(_inputs[0].Format, _inputs[0].SampleRate, map.Length) { Format = OutputFormat(_inputs[0].Format) };
            for (int k = 0; k < map.Length; k++)
                output.SetChannelLabel(k, map[k].track < _inputs.Count ? _inputs[map[k].track].GetChannelLabel(map[k].channel) : 0);
            return output;
        }

        public override CResult Begin()
        {
            _fifos = _inputs.Select(_ => new List<float>()).ToArray();
            return Map().All(e => e.track < _inputs.Count && e.channel < _inputs[e.track].Channels) ? CResult.Ok : CResult.Fail("channel map names a missing track or channel");
        }

        public CResult WriteSample(int track, CAudioSample? sample)
        {
            if (track < 0 || track >= _fifos.Length)
                return CResult.Fail($"no input track {track}");
            if (sample != null)
                _fifos[track].AddRange(sample.ToFloats());
            var map = Map();
            int frames = _fifos.Select((f, t) => f.Count / _inputs[t].Channels).Min();
            if (frames > 0)
            {
                float[] mixed = new float[frames * map.Length];
                for (int f = 0; f < frames; f++)
                    for (int k = 0; k < map.Length; k++)
                        mixed[f * map.Length + k] = _fifos[map[k].track][f * _inputs[map[k].track].Channels + map[k].channel];
                for (int t = 0; t < _fifos.Length; t++)
                    _fifos[t].RemoveRange(0, frames * _inputs[t].Channels);
                _output.Enqueue(CAudioSample.FromFloats(mixed, OutputFormat(_inputs[0].Format), map.Length));
            }
            return CResult.Ok;
        }

        public CResult ReadSample(int output, out CAudioSample? sample)
        {
            _output.TryDequeue(out sample);
            return CResult.Ok;
        }
    }

    public static class CAudioFanInConverterInventory
    {
        public static CAudioFanInConverter? CreateInstance(uint filterType) =>
            filterType == FilterType.AudioChannelMapConverter ? new CAudioFanInConverter() : null;
    }

    /// <summary>Compressed audio is not read here (only PCM WAV), so no decompressor is ever valid.</summary>
    public class CAudioDecompressor : CMediaFilter
    {
        public CResult SetInputProperties(CAudioProperties? properties) => CResult.Fail("no decompressor");

        public CAudioProperties? GetOutputMedia() => null;

        public uint GetCObjectType() => 0;

        public CResult WriteSample(CAudioSample? sample) => CResult.Fail("no decompressor");

        public CResult ReadSample(out CAudioSample? sample)
        {
            sample = null;
            return CResult.Ok;
        }
    }

    public class CAudioDecompressorList : CObject
    {
        public CAudioDecompressor? GetFirst() => null;
    }

    public static class CAudioDecompressorFilterInventory
    {
        public static CAudioDecompressorList? GetValidComponents(CAudioProperties? properties) => null;
    }

    public static class CAudioDecompressorInventory
    {
        public static CAudioDecompressor? CreateInstance(uint type) => null;
    }
}
