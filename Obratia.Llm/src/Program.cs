/*
 * Runs one transcription job from start to finish. Settings come in through StanzaRpc and become a
 * Configuration, which is shared by DibModules, VoskModel and WhisperModel, along with two shared
 * TrimmableStreams. Callbacks and a ResultSink send duration, progress and results to the writer
 * as JSON while ExecuteWhisperProcess runs. Main then writes a final status and returns the exit
 * code.
 */
using System;
using System.IO;
using System.Linq;
using Vosk;
using Obratia.Stanza.SttRunner;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

class Program
{
    /// <summary>
    /// args[0] is read before the try block, so Main needs at least one argument. The anonymous
    /// object holds defaults for StanzaRpc.InitStanzaRpc.
    /// </summary>
    static async Task<int> Main(string[] args)
    {
        (var config, var reader, StreamWriter writer, var timeoutTimer) = await StanzaRpc.InitStanzaRpc(args, new
        {
            videoFile = args[0],
            track = -1,
            selectedChannels = new int[] { 0 },
            useGpu = false,
        });

        // Fields that are missing fall back to defaults: track becomes -1 and selectedChannels
        // becomes {0}. A language or model name that does not parse stays null. refineTiming is
        // forced off whenever translate is true, so translate=true with refineTiming=true gives
        // false.
        Configuration configuration = new Configuration
        {
            videoFile = config.videoFile,
            track = (int?)config.track?.Value ?? -1,
            language = Enum.TryParse(typeof(SpeechLanguages), (string)config.language, out var languageObject) ? (SpeechLanguages?)languageObject : null,
            model = Enum.TryParse(typeof(SpeechModels), (string)config.model, out var modelObject) ? (SpeechModels?)modelObject : null,
            translate = config.translate?.Value ?? false,
            selectedChannels = (int[])config.selectedChannels?.ToObject<int[]>() ?? new int[] { 0 },
            useGPU = config.useGpu?.Value ?? true,
            prompt = config.prompt,
            refineTiming = (config.refineTiming?.Value ?? true) && !(config.translate?.Value ?? false),
            readTimeout = 0,
            useDtwTiming = true,
            markInTime = config.markInTime,
            markOutTime = config.markOutTime,
        };

        // The marks are only logged here; the Configuration already carries them.
        double? markInTime = config.markInTime?.Value;
        double? markOutTime = config.markOutTime?.Value;
        if (markInTime.HasValue || markOutTime.HasValue)
        {
            Console.WriteLine($"markInTime: {markInTime} markOutTime: {markOutTime}");
        }

        var cts = new CancellationTokenSource();

        try {
            var refineTiming = configuration.refineTiming ?? true;

            // Because refineTiming already excludes translation, this is true only when timing is
            // refined and the job is not translating.
            var createTranslatedSubtitles = refineTiming && !(configuration.translate ?? false);

            var inStream = new TrimmableStream();
            var outStream = new TrimmableStream();
            // Construction order matters: VoskModel and WhisperModel take dibModules, and
            // WhisperModel also takes voskModel and the same stream pair.
            var dibModules = new DibModules(configuration, inStream, outStream, createTranslatedSubtitles);

            var voskModel = new VoskModel(dibModules, configuration);
            var whisperModel = new WhisperModel(configuration, dibModules, inStream, outStream, voskModel);

            Console.WriteLine($"videoFile: {configuration?.videoFile} track: {configuration?.track ?? -1} selectedChannels: {String.Join(',', configuration?.selectedChannels ?? new int[] { 0 })}");

            // The callbacks are registered before ExecuteWhisperProcess so that progress is
            // reported while it runs.
            dibModules.SetDurationCallback(duration => StanzaRpc.WriteJson(writer, new { duration }));
            whisperModel.SetDownloadProgressCallback(progress => StanzaRpc.WriteJson(writer, new { downloadProgress = progress }));
            whisperModel.SetWhisperProgressCallback(progress => StanzaRpc.WriteJson(writer, new { progress }));
            whisperModel.SetLibraryLoadedCallback(callback => StanzaRpc.WriteJson(writer, new { loadLibrary = callback }));
            var sink = new ResultSink(writer, timeoutTimer);
            whisperModel.Subscribe(sink);

            // Linking reader to cts lets a cancel request end ExecuteWhisperProcess with
            // OperationCanceledException.
            StanzaRpc.CancelTask(reader, cts);

            await whisperModel.ExecuteWhisperProcess(cts.Token);
            await StanzaRpc.WriteJsonAsync(writer, new { duration = dibModules.Duration });
        } catch (OperationCanceledException) {
            await StanzaRpc.WriteJsonAsync(writer, new { status = "cancelled" });
            return 0;
        } catch (Exception e) {
            await StanzaRpc.WriteJsonAsync(writer, new { status = "failed", error = e });
            Console.Error.WriteLine(e.StackTrace);
            return 4;
        }

        // The timer is stopped only when the job succeeds.
        timeoutTimer.Stop();

        await StanzaRpc.WriteJsonAsync(writer, new { status = "completed" });
 
        return 0;
    }
}
