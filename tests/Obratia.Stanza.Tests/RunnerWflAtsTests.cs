/*
 * Runs the workflow and speech runner executables for real and checks both their success paths and
 * how their failures reach the caller. Each test makes its own temporary folder. The workflow
 * tests drive WflTools.RunScriptAsync with a caption script built by CaptionScript. The speech
 * tests feed SpeechRunner a WAV from WriteWav, whose tone and silence layout fixes the expected
 * word times. One test starts the workflow runner by hand on a loopback port so its exit code can
 * be read, and every awaited step is bounded by Limit so a runner that never answers fails rather
 * than hangs.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Obratia.Stanza.Converters.Workflow;
using Obratia.Stanza.JobRunners;
using Xunit;

namespace Obratia.Stanza.Tests;

// The service starts the runners from its own folder; here that is the test assembly's folder.
public class RunnerWflAtsTests
{
    /// <summary>
    /// WaitAsync throws a TimeoutException once this passes, so it bounds every runner call,
    /// connection accept and line read in this class.
    /// </summary>
    private static readonly TimeSpan Limit = TimeSpan.FromSeconds(60);

    private static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "runner-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    // as CaptionConverter builds it
    private static string CaptionScript(string input, string output) => $@"
var reader = new ContainerReader({WflTools.GetScriptPath(input)});
reader.SubtitleSegmentation = false;
var ciem = new SubtitleConverter('ciem');
ciem[""OutputFormat""] = ""scc "";
var writer = new ContainerWriter({WflTools.GetScriptPath(output)}, 'scc ');
reader.tracks.subtitle[0]->ciem->writer;
";

    /// <summary>
    /// A one-paragraph TTML file goes through reader, subtitle converter and SCC writer. The output
    /// must match the input byte for byte, and the reported progress must climb to exactly 1.
    /// </summary>
    [Fact]
    public async Task WflRunnerWritesTheWriterOutput()
    {
        var dir = TempDir();
        var input = Path.Combine(dir, "in.ttml");
        var output = Path.Combine(dir, "out.scc");
        await File.WriteAllTextAsync(input, "<tt xmlns=\"http://www.w3.org/ns/ttml\"><body><div><p begin=\"1s\" end=\"2s\">Hi</p></div></body></tt>");
        var progress = new List<float>();

        await WflTools.RunScriptAsync(CaptionScript(input, output), progress.Add, CancellationToken.None).WaitAsync(Limit);

        Assert.NotEmpty(progress);
        // Order() sorts ascending, so equality with the list as received means each value is at
        // least the one before it; any step backwards fails.
        Assert.Equal(progress.Order(), progress);
        Assert.Equal(1f, progress[^1]);
        Assert.Equal(await File.ReadAllBytesAsync(input), await File.ReadAllBytesAsync(output));
    }

    [Fact]
    public async Task WflRunnerFailuresReachTheService()
    {
        // no script: the runner ends without a final status, and its exit code is reported
        var noScript = await Assert.ThrowsAnyAsync<Exception>(() => WflTools.RunScriptAsync("", _ => { }, CancellationToken.None).WaitAsync(Limit));
        Assert.Contains("returned 1", noScript.Message);

        // a missing input: the engine's details arrive, and the runner exits with 2
        var dir = TempDir();
        var missing = Path.Combine(dir, "missing.ttml");
        var script = CaptionScript(missing, Path.Combine(dir, "out.scc"));

        var error = await Assert.ThrowsAnyAsync<Exception>(() => WflTools.RunScriptAsync(script, _ => { }, CancellationToken.None).WaitAsync(Limit));
        // The missing file's path must appear in the message, which shows the engine's error text
        // reaches the caller.
        Assert.Contains(missing, error.Message);

        // the exit code, on a connection of our own that sends what WflTools sends
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 lets the OS choose a free loopback port. The runner gets that number as its only
        // argument and must connect back to it.
        listener.Start();
        var exe = Path.Join(AppContext.BaseDirectory, "Obratia.Stanza.WflRunner" + (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? ".exe" : ""));
        using var process = Process.Start(exe, ((IPEndPoint)listener.LocalEndpoint).Port.ToString());
        using var client = await listener.AcceptTcpClientAsync().WaitAsync(Limit);
        using var reader = new StreamReader(client.GetStream());
        using var writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
        // The request is one JSON line with a single script property; AutoFlush sends it at once.
        await writer.WriteLineAsync(JsonConvert.SerializeObject(new { script }));
        dynamic status = JsonConvert.DeserializeObject((await reader.ReadLineAsync().WaitAsync(Limit))!)!;
        Assert.Equal("failed", (string)status.status);
        await process.WaitForExitAsync().WaitAsync(Limit);
        // Exit code 2 here, against 1 for an empty script, separates an engine failure from a run
        // that had nothing to do.
        Assert.Equal(2, process.ExitCode);
    }

    // 16-bit PCM; each part is silence or a 440 Hz tone on every channel
    private static string WriteWav(string path, int rate, int channels, params (double seconds, bool tone)[] parts)
    {
        // The parts are turned into one sample sequence, in order. Each part gives seconds × rate
        // samples, truncated, so 0.5 s at 44100 Hz is 22050 samples. Tone samples stay within
        // ±12000, inside the 16-bit range.
        var samples = parts.SelectMany(p => Enumerable.Range(0, (int)(p.seconds * rate))
            .Select(i => p.tone ? (short)(12000 * Math.Sin(2 * Math.PI * 440 * i / rate)) : (short)0)).ToArray();
        using var w = new BinaryWriter(File.Create(path));
        int bytes = samples.Length * channels * 2;
        // The RIFF size counts everything after its own field: 36 bytes of WAVE tag, fmt chunk and
        // data header, plus the samples. A 1 s mono file at 16000 Hz has 32000 sample bytes, so
        // the size is 32036.
        w.Write("RIFF"u8); w.Write(36 + bytes); w.Write("WAVE"u8);
        // A 16-byte fmt chunk with format 1 (PCM), then byte rate = rate × channels × 2 (16000 × 1
        // × 2 = 32000), block align = channels × 2, and 16 bits per sample.
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)channels); w.Write(rate);
        w.Write(rate * channels * 2); w.Write((short)(channels * 2)); w.Write((short)16);
        w.Write("data"u8); w.Write(bytes);
        // Frames are interleaved, and each channel of a frame gets the same sample.
        foreach (var s in samples)
            for (int c = 0; c < channels; c++)
                w.Write(s);
        return path;
    }

    private static void AddModelFolder(string language) =>
        Directory.CreateDirectory(Path.Join(AppContext.BaseDirectory, "AutoTimeStamp", "Models", language));

    /// <summary>
    /// The file is 0.5 s silence, 1 s tone, 0.3 s silence, 1 s tone, 0.5 s silence, so it is 3.3 s
    /// long with sound from 0.5 s to 2.8 s. The three script words must fall inside that span.
    /// </summary>
    [Fact]
    public async Task AtsRunnerTimesTheScriptInsideTheAudio()
    {
        AddModelFolder("en");
        var wav = WriteWav(Path.Combine(TempDir(), "speech.wav"), 44100, 2, (0.5, false), (1.0, true), (0.3, false), (1.0, true), (0.5, false));
        var results = new List<string>();
        float duration = 0;
        var runner = new SpeechRunner("Ats");

        await runner.Start(results.Add, null, d => duration = d, null, wav, -1, [0, 1], "hello world again", CancellationToken.None, "en").WaitAsync(Limit);
        // The final result is awaited before results is read, so every word callback has run by
        // the time it is parsed.
        await runner.GetFinalResult(CancellationToken.None).WaitAsync(Limit);

        Assert.Equal(3.3f, duration, 0.01f);
        // A result without a result array counts as empty, and the words from all results are
        // flattened in the order they arrived.
        var words = results.Select(JObject.Parse).SelectMany(r => r["result"] ?? new JArray())
            .Select(w => (word: (string)w["word"]!, start: (double)w["start"]!, end: (double)w["end"]!)).ToList();
        Assert.Equal(["hello", "world", "again"], words.Select(w => w.word));
        // The first word starts where the first tone begins (0.5 s), and the last ends where the
        // second tone stops (0.5 + 1.0 + 0.3 + 1.0 = 2.8 s), each within 50 ms.
        Assert.Equal(0.5, words[0].start, 0.05);
        Assert.Equal(2.8, words[^1].end, 0.05);
        Assert.All(words, w => Assert.True(w.start < w.end));
    }

    [Fact]
    public async Task AtsRunnerFailuresReachTheService()
    {
        var wav = WriteWav(Path.Combine(TempDir(), "tone.wav"), 16000, 1, (1.0, true));

        // no model folder for the language: the runner's failed status carries its error
        var failed = await Assert.ThrowsAnyAsync<Exception>(() => new SpeechRunner("Ats")
            .Start(_ => { }, null, null, null, wav, -1, [0], "hello", CancellationToken.None, "no-such-language").WaitAsync(Limit));
        Assert.Contains("no-such-language", failed.Message);

        // no script: the runner ends without a final status, and its exit code is reported
        var noConfig = await Assert.ThrowsAnyAsync<Exception>(() => new SpeechRunner("Ats")
            .Start(_ => { }, null, null, null, wav, -1, [0], "", CancellationToken.None, "en").WaitAsync(Limit));
        Assert.Contains("exit code 2", noConfig.Message);
    }
}
