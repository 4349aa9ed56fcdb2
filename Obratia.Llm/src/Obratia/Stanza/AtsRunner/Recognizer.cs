/*
 * Wraps a Vosk recognizer whose JSON grammar allows only the expected text or an unknown token,
 * and uses it to re-time captions. Init must run first to load the language model and record the
 * sample rate. AlignSegment then resets the recognizer, swaps in a grammar for one caption,
 * decodes that caption's 16-bit audio slice and converts matched times with offsets. _submitted
 * holds the running seconds of slices processed, and that total enters the conversion.
 */
using Newtonsoft.Json;
using Obratia.Stanza.AutoTimeStamp;
using System.Reflection;
using Vosk;

namespace Obratia.Stanza.AtsRunner;

public class Recognizer : IDisposable
{
    private VoskRecognizer? rec;
    private Model? _model;
    private readonly static int bytesPerSample = 2;  // Only supporting 16-bit audio
    private double _sampleRate;
    /// <summary>
    /// Seconds of audio accumulated by AlignSegment, cleared only by Init.
    /// </summary>
    private double _submitted;
    public static readonly float Overlap = 0.25f;
    /// <summary>
    /// A confidence exactly equal to this is rejected.
    /// </summary>
    private static readonly float minimumConfidence = 0.75f;

    /// <summary>
    /// Constructor of the recognizer class
    /// </summary>
    public Recognizer() {
        Vosk.Vosk.SetLogLevel(-1);
    }

    public void Dispose() {
        rec?.Dispose();
        _model?.Dispose();
    }

    /// <summary>
    /// Initializes the recognizer with a sample rate of the input data
    /// </summary>
    /// <param name="sampleRate">The sample rate of the audio input data.
    /// Make sure to resample your data if your sample rate is different from the model.
    /// To use any we can pass -1.0f</param>
    public void Init(float sampleRate, string referenceScript, string language = "en") {
        // Example: en-US becomes en. A code shorter than two characters throws
        // ArgumentOutOfRangeException.
        language = language[..2];  // must be 2-char code
        string modelPath = Path.Join(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "AutoTimeStamp", "Models", language);
        if (!Directory.Exists(modelPath)) {
            modelPath = Path.Join("../../../../Obratia.Stanza/AutoTimeStamp/Models", language);  // for debugging
        }
        if (!Directory.Exists(modelPath)) {
            throw new Exception("Language '" + language + "' not supported for Refine Timing option, or model file is not installed");
        }
        rec?.Dispose();
        rec = null;
        _model?.Dispose();
        _model = null;
        _model = new Model(modelPath);
        const string unk = "[unk]";
        // Example: script hello world gives ["[unk] hello world [unk]", "[unk]"].
        string grammar = "[\"" + unk + " " + JsonConvert.ToString(referenceScript)[1..^1] +  " " + unk + "\", \"" + unk + "\"]";
        rec = new VoskRecognizer(_model, sampleRate, grammar);
        // Zero alternatives gives one best result, and SetWords adds per-word times to the JSON.
        rec.SetMaxAlternatives(0);
        rec.SetWords(true);
        // Align code:
        _sampleRate = sampleRate;
        _submitted = 0;
    }

    /// <summary>
    /// Processes the next chunk of audio data in <see cref="float"/> values.
    /// 
    /// Use <see cref="GetResult"/> after this call to retrieve the output.
    /// </summary>
    /// <param name="buffer"></param>
    /// <returns></returns>
    public string? ProcessAudio(float[] buffer) {
        var res = rec ?? throw new NullReferenceException();
        // Returns JSON only when Vosk reports an utterance boundary, otherwise null.
        return res.AcceptWaveform(buffer, buffer.Length) ? res.Result() : null;
    }

    /// <summary>
    /// Returns the final result after processing the audio.
    /// Can be null if there was nothing to process
    /// </summary>
    /// <returns></returns>
    public string GetFinalResult() {
        var res = rec ?? throw new NullReferenceException();
        // The waveform length passed is zero; the one-element array just supplies a buffer.
        var vec = new float[] { 0 };
        res.AcceptWaveform(vec, 0);
        return res.FinalResult();
    }

    /// <summary>
    /// Resets the internal speech recognizer state
    /// </summary>
    public void Reset() {
        rec?.Reset();
    }

    public void SetGrammar(string grammar) {
        rec?.SetGrammar(grammar);
    }

    public void AlignSegment(string text, ref double start, ref double end, byte[] slice) {
        var originalStart = start;
        var originalEnd = end;
        text = text.Trim();
        // Bracketed, parenthesized or ♪-wrapped captions keep their times. These returns come
        // before the finally, so _submitted is not advanced for their slice.
        if (text.StartsWith('[') && text.EndsWith(']')) return;
        if (text.StartsWith('(') && text.EndsWith(')')) return;
        if (text.StartsWith('♪') && text.EndsWith('♪')) return;

        // Process the input text into tokens and a normalized string
        // Generate a grammar from the processed input text
        string[] input = [text];
        var (tokens, normalizedInput) = Aligner.ProcessInput(input);
        if (string.IsNullOrEmpty(normalizedInput) || tokens.Length == 0) {
            return;
        }

        // Example: a start of 0.1 gives 0, and a start of 10.0 gives 9.75.
        var addToTs = Math.Max(start - Overlap, 0);

        Reset();
        const string unk = "[unk]";
        // ToString escapes quotes and backslashes and adds outer quotes, which [1..^1] strips so
        // the text fits inside the grammar literal.
        var grammarString = JsonConvert.ToString(normalizedInput);
        var grammar = "[\"" + unk + " " + grammarString[1..^1] + " " + unk + "\", \"" + unk + "\"]";
        SetGrammar(grammar);
        rec?.AcceptWaveform(slice, slice.Length);
        var resStr = rec?.FinalResult() ?? string.Empty;
        try {
            var (starts, ends, confidences) = Aligner.ProcessResults(tokens, input, input.Length, [resStr]);
            // Times change only when both ends exist and confidence exceeds 0.75; otherwise the
            // given values stay.
            if (starts.Length > 0 && starts[0] != null && ends[0] != null && confidences[0] > minimumConfidence) {
                // Example: a match at 0.4 with addToTs 9.75 and _submitted 0 gives 10.15.
                start = (starts[0] ?? 0) + addToTs - _submitted;
                end = (ends[0] ?? 0) + addToTs - _submitted;
            }
            Console.WriteLine($"refinement begin={start:F3} ({start - originalStart:F3}), " +
                              $"end={end:F3} ({end - originalEnd:F3}), " +
                              $"conf={(confidences is { Length: > 0 } ? (object?)confidences[0] : "")}");
        }
        catch (Exception) {
            // ignore errors for this
        }
        finally {
            // Example: 32,000 bytes at 16,000 Hz add 1.0 second. This runs even when parsing
            // throws.
            _submitted += slice.Length / (_sampleRate * bytesPerSample);
        }
    }
}
