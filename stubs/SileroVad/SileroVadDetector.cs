// Stands in for SileroVadDetector: runs the Silero VAD ONNX model on 512-sample windows and groups the speech into segments.
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

public class SileroSpeechSegment(int startOffset, int endOffset, float? speechProb)
{
    public int StartOffset { get; set; } = startOffset;
    public int EndOffset { get; set; } = endOffset;
    /// <summary>
    /// Mean speech probability of the windows inside the segment.
    /// </summary>
    public float? SpeechProb { get; } = speechProb;
}

public class SileroVadDetector : IDisposable
{
    /// <summary>
    /// Window and context sizes are fixed here for every sampling rate, whereas Silero VAD itself
    /// uses 512 and 64 only at 16 kHz and switches to 256 and 32 at 8 kHz.
    /// </summary>
    private const int WindowSize = 512;
    private const int ContextSize = 64;

    private readonly InferenceSession _session;
    private readonly float _threshold;
    private readonly int _samplingRate;
    private readonly int _minSpeechSamples;
    private readonly float _maxSpeechSamples;
    private readonly int _minSilenceSamples;
    private readonly int _speechPadSamples;
    // The model's recurrent state and the tail of the previous window, kept between calls until Reset.
    private float[] _state = new float[2 * 128];
    private float[] _context = new float[ContextSize];

    public SileroVadDetector(string onnxModelPath, float threshold, int samplingRate, int minSpeechDurationMs,
        float maxSpeechDurationSeconds, int minSilenceDurationMs, int speechPadMs)
    {
        _session = new InferenceSession(onnxModelPath);
        _threshold = threshold;
        _samplingRate = samplingRate;
        _minSpeechSamples = samplingRate * minSpeechDurationMs / 1000;
        _speechPadSamples = samplingRate * speechPadMs / 1000;
        _maxSpeechSamples = samplingRate * maxSpeechDurationSeconds - WindowSize - 2 * _speechPadSamples;
        _minSilenceSamples = samplingRate * minSilenceDurationMs / 1000;
    }

    public void Reset()
    {
        _state = new float[2 * 128];
        _context = new float[ContextSize];
    }

    public void Dispose()
    {
        _session.Dispose();
    }

    private float Probability(float[] window)
    {
        var input = new float[ContextSize + WindowSize];
        _context.CopyTo(input, 0);
        window.CopyTo(input, ContextSize);
        using var results = _session.Run(
        [
            NamedOnnxValue.CreateFromTensor("input", new DenseTensor<float>(input, [1, input.Length])),
            NamedOnnxValue.CreateFromTensor("state", new DenseTensor<float>(_state, [2, 1, 128])),
            NamedOnnxValue.CreateFromTensor("sr", new DenseTensor<long>(new long[] { _samplingRate }, [])),
        ]);
        _state = results.First(r => r.Name == "stateN").AsEnumerable<float>().ToArray();
        _context = input[^ContextSize..];
        return results.First(r => r.Name == "output").AsEnumerable<float>().First();
    }

    /// <summary>
    /// Speech starts at a window at or above the threshold and ends after minSilence below threshold - 0.15 (or at
    /// the maximum length); segments shorter than minSpeech are dropped, the rest padded by speechPad.
    /// </summary>
    public List<SileroSpeechSegment> GetSpeechSegmentList(ReadOnlySpan<float> samples)
    {
        var probabilities = new List<float>();
        for (var offset = 0; offset < samples.Length; offset += WindowSize)
        {
            var window = new float[WindowSize];
            samples.Slice(offset, Math.Min(WindowSize, samples.Length - offset)).CopyTo(window);
            probabilities.Add(Probability(window));
        }

        var negThreshold = _threshold - 0.15f;
        var bounds = new List<(int Start, int End)>();
        int? start = null;
        var silenceStart = 0;
        for (var i = 0; i < probabilities.Count; i++)
        {
            var position = i * WindowSize;
            if (probabilities[i] >= _threshold)
            {
                silenceStart = 0;
                start ??= position;
            }
            if (start == null)
                continue;
            // On reaching the maximum length, this stub always cuts at the current window. Silero
            // VAD itself first cuts at the end of an earlier silence inside the segment, when it
            // saw one long enough, and only otherwise cuts where the limit is hit.
            if (position - start > _maxSpeechSamples)
            {
                bounds.Add((start.Value, position));
                start = probabilities[i] >= _threshold ? position : null;
                silenceStart = 0;
            }
            else if (probabilities[i] < negThreshold)
            {
                if (silenceStart == 0)
                    silenceStart = position;
                if (position - silenceStart >= _minSilenceSamples)
                {
                    if (silenceStart - start >= _minSpeechSamples)
                        bounds.Add((start.Value, silenceStart));
                    start = null;
                    silenceStart = 0;
                }
            }
        }
        if (start != null && samples.Length - start >= _minSpeechSamples)
            bounds.Add((start.Value, samples.Length));

        var segments = new List<SileroSpeechSegment>();
        foreach (var (first, last) in bounds)
        {
            var windows = probabilities.Skip(first / WindowSize).Take(Math.Max(1, (last - first + WindowSize - 1) / WindowSize));
            segments.Add(new SileroSpeechSegment(Math.Max(0, first - _speechPadSamples),
                Math.Min(samples.Length, last + _speechPadSamples), windows.Average()));
        }
        // Where the padding makes neighbours overlap, they meet halfway between them.
        for (var i = 1; i < segments.Count; i++)
        {
            if (segments[i].StartOffset < segments[i - 1].EndOffset)
            {
                var middle = (bounds[i - 1].End + bounds[i].Start) / 2;
                segments[i - 1].EndOffset = middle;
                segments[i].StartOffset = middle;
            }
        }
        return segments;
    }
}
