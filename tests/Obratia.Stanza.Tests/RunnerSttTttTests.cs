/*
 * Runs the Stt and Ttt job runners through SpeechRunner on model files written on the spot, and
 * checks the results, progress and durations they report back through callbacks. The static
 * constructor writes the models and a spoken WAV once, before any test runs, so every Stt test
 * reads the same Speech file. Transcribe and Translate each wrap one SpeechRunner.Start call with
 * the arguments their tests share. TinyWhisperModel writes the random-weight Whisper files the Stt
 * runner loads, so transcription runs but its text has no meaning.
 */
using System.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Obratia.Llm;
using Obratia.Stanza.JobRunners;
using Obratia.Stanza.TttRunner;
using Xunit;

namespace Obratia.Stanza.Tests;

public class RunnerSttTttTests
{
    /// <summary>
    /// Shared temp path, written once by the static constructor and read by both Stt tests.
    /// </summary>
    private static readonly string Speech = Path.Combine(Path.GetTempPath(), "stt-speech.wav");

    /// <summary>
    /// Runs before the first test; Speak waits for espeak-ng to exit, so the WAV is complete before
    /// any test reads it.
    /// </summary>
    static RunnerSttTttTests()
    {
        Models();
        Speak(Speech, "The quick brown fox jumps over the lazy dog. Speech recognition turns spoken words into written text. " +
            "This recording is made to test the runner with plenty of audio. It keeps talking about nothing in particular, one sentence after another. " +
            "The weather today is mild, with a light breeze from the west and a few clouds. Tomorrow may bring some rain in the afternoon.");
    }

    /// <summary>The model files the STT and TTT runners look for, made here.</summary>
    internal static void Models()
    {
        // No LLM weights can be had here: the llama-server stand-in only needs a model file to be present.
        var modelPath = new ModelPaths(null).modelPath;
        // Creates an empty file only when none exists, leaving an existing model file alone.
        var llm = Path.Combine(modelPath, GgmlModelInfo.GetFileNames(GgmlModelInfo.GetModel(nameof(LlmModels.trg3_fast)))[0]);
        if (!File.Exists(llm))
            File.Create(llm).Dispose();
        // Nor Whisper weights: a tiny random-weight model, which turns the audio into meaningless text.
        // The runners inherit this: whisper's OpenMP threads then sleep rather than spin at each barrier, which on a busy
        // machine slows a job down a hundredfold.
        Environment.SetEnvironmentVariable("OMP_WAIT_POLICY", "PASSIVE");
        // Tiny is rewritten on every run, while Base below is written only when missing, so an
        // existing Base file is kept.
        TinyWhisperModel.Write(Path.Combine(modelPath, GgmlModelInfo.GetFileNames(GgmlModelInfo.GetModel("Tiny"))[0]));
        // SttRunner's file mode has no model setting: it loads Base.
        var baseModel = Path.Combine(modelPath, GgmlModelInfo.GetFileNames(GgmlModelInfo.GetModel("Base"))[0]);
        if (!File.Exists(baseModel))
            TinyWhisperModel.Write(baseModel);
    }

    /// <summary>A WAV of espeak-ng speaking the text.</summary>
    internal static void Speak(string wav, string text)
    {
        // The argument list passes the whole text as one argument, spaces included; espeak-ng must
        // be on the PATH.
        using var espeak = Process.Start("espeak-ng", ["-w", wav, text]);
        espeak.WaitForExit();
    }

    /// <summary>
    /// Runs the Stt runner on Speech with the Tiny model on the CPU in English; each result string
    /// is parsed as a JSON object, and every reported duration is added to durations.
    /// </summary>
    private static Task Transcribe(List<JObject> results, Action<int> progress, List<float> durations, CancellationToken token) =>
        new SpeechRunner("Stt").Start(result => results.Add(JObject.Parse(result)), progress, durations.Add, null, Speech, 0,
            new List<int> { 0 }, null, token, language: "en", model: "Tiny", useGpu: false);

    [Fact]
    public async Task SttRunnerReportsDurationProgressAndResultsInsideTheAudioThenCompletes()
    {
        // Treats the WAV as a 44-byte header followed by 44100 bytes a second: a file of 441,044
        // bytes gives 10 seconds, and the last reported duration must match within 0.05.
        var audioSeconds = (new FileInfo(Speech).Length - 44) / 44100f;
        List<JObject> results = [];
        List<int> progress = [];
        List<float> durations = [];

        await Transcribe(results, progress.Add, durations, CancellationToken.None);

        Assert.Equal(audioSeconds, durations.Last(), 0.05);
        Assert.NotEmpty(progress);
        // At least one segment must have text and a span that starts at or after zero, ends after
        // it starts and ends no later than the audio.
        Assert.Contains(results, r => !string.IsNullOrWhiteSpace((string?)r["text"])
            && (double)r["start"]! >= 0 && (double)r["start"]! < (double)r["end"]! && (double)r["end"]! <= audioSeconds);

        // Given the WAV instead of a port, the runner starts on its own defaults, which leave the GPU alone.
        using var file = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Obratia.Stanza.SttRunner"), [Speech]) { RedirectStandardOutput = true })!;
        List<string> output = [];
        // Reads start-up output until a line starting with Library: or the end of the stream, then
        // kills the process and its children; no line read may mention GPU.
        for (var line = await file.StandardOutput.ReadLineAsync(); line != null && !line.StartsWith("Library:"); line = await file.StandardOutput.ReadLineAsync())
            output.Add(line);
        file.Kill(true);
        Assert.DoesNotContain(output, line => line.Contains("GPU"));
    }

    [Fact]
    public async Task SttRunnerEndsWithCancelledWhenCancelled()
    {
        using var cts = new CancellationTokenSource();
        List<float> durations = [];
        var durationsAtCancel = -1;

        // The first progress report records how many durations had arrived and then cancels; the
        // run must end in OperationCanceledException or a type derived from it.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Transcribe([], _ =>
        {
            durationsAtCancel = durations.Count;
            cts.Cancel();
        }, durations, cts.Token));

        // A run that went on to completion would have sent its final duration.
        Assert.Equal(durationsAtCancel, durations.Count);
    }

    /// <summary>
    /// Runs the Ttt runner on the subtitles serialised as JSON, with en,fr as other settings,
    /// prompt formal and validation on, on the CPU; each result string is read back as one
    /// TimedSubtitle.
    /// </summary>
    private static Task Translate(List<TimedSubtitle> subtitles, string model, List<TimedSubtitle> results) =>
        new SpeechRunner("Ttt").Start(result => results.Add(JsonConvert.DeserializeObject<TimedSubtitle>(result)!), null, null, null,
            null, 0, new List<int>(), JsonConvert.SerializeObject(subtitles), CancellationToken.None,
            otherSettings: "en,fr", model: model, useGpu: false, validate: true, prompt: "formal");

    [Fact]
    public async Task TttRunnerSendsOneResultPerSubtitleInsideItsTimingThenCompletes()
    {
        var subtitles = new List<TimedSubtitle> { new(1.0f, 2.5f, 1f, "Hello there."), new(3.0f, 4.0f, 1f, "How are you?") };
        var results = new List<TimedSubtitle>();

        await Translate(subtitles, nameof(LlmModels.trg3_fast), results);

        Assert.Equal(2, results.Count);
        for (var i = 0; i < 2; i++)
        {
            // Each result keeps its subtitle's text, end and confidence of 1, and its begin falls
            // inside the subtitle's span.
            Assert.Equal(subtitles[i].text, results[i].text);
            Assert.InRange(results[i].begin!.Value, subtitles[i].begin!.Value, subtitles[i].end!.Value);
            Assert.Equal(subtitles[i].end, results[i].end);
            Assert.Equal(1f, results[i].confidence);
        }
    }

    [Fact]
    public async Task TttRunnerFailsWithStatusOnUnknownModel()
    {
        var results = new List<TimedSubtitle>();
        // An unknown model name ends the run with an exception that names the model, before any
        // result is sent.
        var e = await Assert.ThrowsAnyAsync<Exception>(() => Translate([new(1.0f, 2.5f, 1f, "Hello there.")], "NoSuchModel", results));
        Assert.Contains("NoSuchModel", e.Message);
        Assert.Empty(results);
    }
}

/// <summary>
/// Writes a whisper.cpp ggml model with random f16 weights: one audio layer, four text layers of six heads (what the
/// Tiny alignment-head preset needs), state 96, and a vocabulary of made-up words that holds " ".
/// </summary>
internal static class TinyWhisperModel
{
    /// <summary>
    /// Writes in one pass: a four-byte magic number, eleven header ints, a block of filter values,
    /// the vocabulary, then the tensors. Random(42) makes the file the same on every run.
    /// </summary>
    public static void Write(string path)
    {
        const int vocab = 51865, textTokens = 50257, audioCtx = 1500, textCtx = 64, state = 96, heads = 6, mels = 80, fft = 201;
        var random = new Random(42);
        using var w = new BinaryWriter(File.Create(path));
        w.Write(0x67676d6c);
        // In this order of header ints, the 1 and the 4 match the single encoder block and the
        // four decoder blocks written at the end.
        foreach (var value in new[] { vocab, audioCtx, state, heads, 1, textCtx, state, heads, 4, mels, 1 })
            w.Write(value);
        w.Write(mels);
        w.Write(fft);
        // 80 × 201 = 16,080 floats, each in [0, 0.01).
        for (var i = 0; i < mels * fft; i++)
            w.Write((float)random.NextDouble() * 0.01f);
        // Writes 50257 token strings, one per id, each as a byte length followed by its bytes.
        w.Write(textTokens);
        for (var i = 0; i < textTokens; i++)
        {
            // Turns the id into lowercase base-26 letters, most significant first: 0 gives a, 25
            // gives z, 26 gives ba and 27 gives bb; the empty-word test makes 0 still produce a
            // letter.
            var word = "";
            for (var n = i; word.Length == 0 || n > 0; n /= 26)
                word = (char)('a' + n % 26) + word;
            // Id 220 is written as a lone space in place of its word; other even ids get a leading
            // space and odd ids none, so 2 is " c" and 3 is "d".
            var token = System.Text.Encoding.UTF8.GetBytes(i == 220 ? " " : i % 2 == 0 ? " " + word : word);
            w.Write(token.Length);
            w.Write(token);
        }

        // Writes the dimension count, the name length, a type flag of 1 for f16 or 0 for f32, each
        // dimension, the name, then as many values as the product of the dimensions, so (state,
        // state) gives 96 × 96 = 9,216 values.
        void Tensor(string name, bool f16, params int[] ne)
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(name);
            w.Write(ne.Length);
            w.Write(bytes.Length);
            w.Write(f16 ? 1 : 0);
            foreach (var n in ne)
                w.Write(n);
            w.Write(bytes);
            for (var i = ne.Aggregate(1, (a, b) => a * b); i > 0; i--)
            {
                // Names ending in ln.weight, which covers attn_ln, cross_attn_ln, mlp_ln and
                // decoder.ln, and those ending in ln_post.weight get 1 for every value; all others
                // are uniform in [-0.1, 0.1).
                var value = name.EndsWith("ln.weight") || name.EndsWith("ln_post.weight") ? 1f : (float)(random.NextDouble() - 0.5) * 0.2f;
                if (f16)
                    w.Write((Half)value);
                else
                    w.Write(value);
            }
        }

        // For each named attention it writes a layer norm and the query, key, value and out
        // tensors, with no bias for key. It then writes the MLP layer norm and two MLP layers
        // through a width of 4 × 96 = 384. The tensors are written in call order.
        void Block(string prefix, params string[] attentions)
        {
            foreach (var attn in attentions)
            {
                Tensor($"{prefix}.{attn}_ln.weight", false, state);
                Tensor($"{prefix}.{attn}_ln.bias", false, state);
                Tensor($"{prefix}.{attn}.query.weight", true, state, state);
                Tensor($"{prefix}.{attn}.query.bias", false, state);
                Tensor($"{prefix}.{attn}.key.weight", true, state, state);
                Tensor($"{prefix}.{attn}.value.weight", true, state, state);
                Tensor($"{prefix}.{attn}.value.bias", false, state);
                Tensor($"{prefix}.{attn}.out.weight", true, state, state);
                Tensor($"{prefix}.{attn}.out.bias", false, state);
            }
            Tensor($"{prefix}.mlp_ln.weight", false, state);
            Tensor($"{prefix}.mlp_ln.bias", false, state);
            Tensor($"{prefix}.mlp.0.weight", true, state, 4 * state);
            Tensor($"{prefix}.mlp.0.bias", false, 4 * state);
            Tensor($"{prefix}.mlp.2.weight", true, 4 * state, state);
            Tensor($"{prefix}.mlp.2.bias", false, state);
        }

        // Encoder tensors come first, then its single block with self-attention only.
        Tensor("encoder.positional_embedding", false, state, audioCtx);
        Tensor("encoder.conv1.weight", true, 3, mels, state);
        Tensor("encoder.conv1.bias", false, 1, state);
        Tensor("encoder.conv2.weight", true, 3, state, state);
        Tensor("encoder.conv2.bias", false, 1, state);
        Tensor("encoder.ln_post.weight", false, state);
        Tensor("encoder.ln_post.bias", false, state);
        Block("encoder.blocks.0", "attn");
        // The token embedding spans all 51865 vocab entries, and each of the four decoder blocks
        // writes cross_attn after attn.
        Tensor("decoder.positional_embedding", false, state, textCtx);
        Tensor("decoder.token_embedding.weight", true, state, vocab);
        Tensor("decoder.ln.weight", false, state);
        Tensor("decoder.ln.bias", false, state);
        for (var i = 0; i < 4; i++)
            Block($"decoder.blocks.{i}", "attn", "cross_attn");
    }
}
