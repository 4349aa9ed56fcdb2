/*
 * Transcribes audio in fixed-length chunks from a shared 32-bit float stream, starting while
 * DibModules is still indexing and writing that stream. ExecuteWhisperProcess runs InitWhisper and
 * the Vosk setup first, then loops: it decodes a chunk with Whisper.net, times each segment from
 * DTW token timestamps or the Vosk recognizer over the parallel 16-bit stream, and scores it by
 * RMS energy and Silero VAD. Likely hallucinations are filtered out, and the remaining segments
 * are stored and pushed to subscribed sinks. Each next chunk starts where the last trusted segment
 * ended, the streams are trimmed, and the processor is rebuilt with a fresh prompt. At the end
 * everything is disposed, the GPU is released and the sinks are drained.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Concurrent;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Runtime.ConstrainedExecution;
using Newtonsoft.Json;
using Obratia.Soa.Media;
using Whisper.net;
using Whisper.net.LibraryLoader;
using Vosk;
using System.Threading;
using System.ComponentModel.Design.Serialization;
using System.Linq.Expressions;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Obratia.Stanza.SttRunner;
using System.Text.Encodings.Web;
using System.Reflection.Emit;
using System.Net.NetworkInformation;
using System.Net.Http;
using Obratia.Glimpse.Core;
using Serilog;
using Obratia.Stanza.AutoTimeStamp;
using Obratia.Stanza.AtsRunner;
using Obratia.Llm;
using System.Runtime.ExceptionServices;

public class WhisperModel
{
    /// <summary>
    /// Every segment that passed the filters, in submission order; OutputFinalSttResults hands out
    /// this same list.
    /// </summary>
    private List<SttResult> finalResultsList;
    private WhisperFactory? factory = null;
    /// <summary>
    /// Kept so that a new processor can be built after each chunk with a different prompt.
    /// </summary>
    private WhisperProcessorBuilder _builder;
    private WhisperProcessor? _processor = null;
    /// <summary>
    /// Stays null unless a non-blank prompt is configured; it is the base of every chunk's prompt.
    /// </summary>
    private string _initialPrompt;

    private Configuration configuration;
    private DibModules dibModules;

    /// <summary>
    /// At 16,000 Hz a float sample takes 4 bytes and a 16-bit sample 2, so one second is 64,000
    /// bytes in f32WavStream and 32,000 bytes in i16WavStream.
    /// </summary>
    private const int SampleRate = 16000;

    /// <summary>
    /// Offsets into both streams are byte positions measured from the start of the audio, and the
    /// same moment sits at half the f32 offset in i16WavStream.
    /// </summary>
    private TrimmableStream f32WavStream;
    private TrimmableStream i16WavStream;
    public List<ISttResultSink> sinks;
    private VoskModel voskModel;

    private SileroVadDetector? _sileroVadDetector = null;

    /// <summary>
    /// Start, in seconds, of the chunk being decoded; GetProgress reads it.
    /// </summary>
    private double mediaFileCurrentTime;

    private Obratia.Llm.ModelPaths modelPaths;
    private string modelBasePath;

    /// <summary>
    /// RMS amplitude on float samples; segments below it count as silence.
    /// </summary>
    private double EnergyThreshold = 0.0005;
    /// <summary>
    /// Mean Silero speech probability; it is also passed to the detector as its threshold.
    /// </summary>
    private double VADScoreThreshold = 0.33;
    /// <summary>
    /// Seconds of DTW span; the same value becomes 250 ms for the VAD detector.
    /// </summary>
    private double MinDuration = 0.25;
    /// <summary>
    /// Caps a loud non-verbal single result to one second after its start.
    /// </summary>
    private double NonVerbalRewind = 1.0;

    /// <summary>
    /// -1 until a GPU is claimed; it is passed to ReleaseGpus at the end either way.
    /// </summary>
    private int _busyGpu = -1;

    private bool _useVad;
    private bool _usePreviousContext;

    private Action<int> _whisperProgress;
    private Action<int> _downloadProgress;
    private Action<string> _libraryLoaded;

    /// <summary>
    /// Hyphenated form of the configured language (en_GB becomes en-GB); the full form is kept for
    /// the spelling check.
    /// </summary>
    private string _language = "en";

    /// <summary>
    /// Only stores the shared objects and resolves the model folder; nothing is loaded until
    /// InitWhisper.
    /// </summary>
    public WhisperModel(Configuration configuration, DibModules dibModules, TrimmableStream f32WavStream, TrimmableStream i16WavStream, VoskModel voskModel)
    {
        this.configuration = configuration;
        this.dibModules = dibModules;
        this.f32WavStream = f32WavStream;
        this.i16WavStream = i16WavStream;
        this.voskModel = voskModel;

        this.finalResultsList = new List<SttResult>();
        this.sinks = new List<ISttResultSink>();

        mediaFileCurrentTime = 0.0;

        modelPaths = new ModelPaths(configuration);
        modelBasePath = modelPaths.modelPath;

        _sileroVadDetector = null;
    }

    /// <summary>
    /// Each sink gets every accepted result, a null after each chunk, and a Drain call at the end.
    /// </summary>
    public void Subscribe(ISttResultSink sink)
    {
        this.sinks.Add(sink);
    }

    /// <summary>
    /// Resolves and downloads the model file if needed, picks CUDA or CPU, builds the factory and
    /// the first processor, and creates the VAD detector.
    /// </summary>
    public async Task InitWhisper(CancellationToken token)
    {
        // A null configured model looks up the enum's default value.
        var model = GgmlModelInfo.GetModel(configuration.model.GetValueOrDefault().ToString());
        if (model == null)
        {
            throw new Exception($"couldn't determine STT model type {configuration?.model}");
        }
        var file = model.Files[0];
        if (file == default)
        {
            throw new Exception($"couldn't determine STT model file");
        }
        var modelFullPath = Path.Combine(modelBasePath, GgmlModelInfo.GetFileName(file));
        // Downloads only when the file on disk fails validation.
        if (!await Downloader.Validate(modelFullPath, file, token, false))
        {
            Console.WriteLine($"Downloading Model {modelFullPath}...");
            // Only rising values are forwarded, so 10, 10, 12 reports 10 and 12.
            int lastProgress = 0;
            var downloadedModel = await Downloader.Download(file, modelFullPath, token, progress => {
                if (progress != null && progress > lastProgress) {
                    Console.WriteLine($"STT download progress: {progress}");
                    _downloadProgress?.Invoke((int)progress);
                    lastProgress = (int)progress;
                }
            });
            if (downloadedModel)
            {
                Console.WriteLine("Downloaded Model.");
            }
            else
            {
                throw new Exception("Failed to download model.");
            }
        }

        // CUDA is tried first, then the CPU library.
        RuntimeOptions.RuntimeLibraryOrder = new List<RuntimeLibrary> { RuntimeLibrary.Cuda, RuntimeLibrary.Cpu };

        WhisperFactoryOptions options;
        // Flash attention is used only on GPU without DTW, and the alignment heads preset follows
        // the model so DTW timestamps work; a null model uses Base and any other value uses
        // NTopMost.
        options = new WhisperFactoryOptions { 
            UseGpu = configuration.useGPU ?? false,
            UseFlashAttention = (configuration.useGPU ?? false) && !(configuration.useDtwTiming ?? false),
            UseDtwTimeStamps = configuration.useDtwTiming ?? false,
            HeadsPreset = configuration.model switch
            {
                SpeechModels.LargeV3Turbo => WhisperAlignmentHeadsPreset.LargeV3Turbo,
                SpeechModels.LargeV3 => WhisperAlignmentHeadsPreset.LargeV3,
                SpeechModels.LargeV2 => WhisperAlignmentHeadsPreset.LargeV2,
                SpeechModels.LargeV1 => WhisperAlignmentHeadsPreset.LargeV1,
                SpeechModels.Medium => WhisperAlignmentHeadsPreset.Medium,
                SpeechModels.Small => WhisperAlignmentHeadsPreset.Small,
                SpeechModels.Base => WhisperAlignmentHeadsPreset.Base,
                SpeechModels.Tiny => WhisperAlignmentHeadsPreset.Tiny,
                null => WhisperAlignmentHeadsPreset.Base,
                _ => WhisperAlignmentHeadsPreset.NTopMost
            }
        };
        if (configuration.useGPU ?? false)
        {
            try
            {
                // Any failure in this block, including no free GPU, is logged and the run
                // continues on the CPU.
                var r = await GpuManager.ClaimBestGpus(model, maxContext: 0, false, false, 1.0);
                _busyGpu = r.Item1[0];
                if (_busyGpu > -1)
                {
                    // CUDA_VISIBLE_DEVICES hides every device but the claimed one, which then
                    // appears inside the process as device 0; PCI_BUS_ID ordering makes the number
                    // match. Both must be set before CudaLoader.Load.
                    Environment.SetEnvironmentVariable("CUDA_DEVICE_ORDER", "PCI_BUS_ID");
                    var cudaDevicesEnv = "CUDA_VISIBLE_DEVICES";
                    Environment.SetEnvironmentVariable(cudaDevicesEnv, $"{_busyGpu}");
                    CudaLoader.Load();
                    options.GpuDevice = 0;
                }
                else
                {
                    throw new Exception("couldn't find a GPU to reserve");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("STT unable to reserve GPU, falling back to CPU: "+ ex.Message);
            }
        }
        this.factory = WhisperFactory.FromPath(modelFullPath, options);
        // Reports which runtime actually loaded, plus the claimed device when it is CUDA.
        var message = $"Library: {RuntimeOptions.LoadedLibrary}";
        if (RuntimeOptions.LoadedLibrary == RuntimeLibrary.Cuda)
        {
            message += $", CUDA device: {_busyGpu}";
        }
        Console.WriteLine(message);
        if (_libraryLoaded != null)
        {
            _libraryLoaded(message);
        }

        // WithProbabilities supplies the r.Probability used as each segment's confidence.
        _builder = factory
            .CreateBuilder()
            .WithProbabilities();
        _language = configuration.language?.ToString().Replace("_", "-") ?? "en";
        // Every English variant is sent to Whisper as en, while _language keeps en-GB or en-CA for
        // the spelling conversion.
        _builder = _builder.WithLanguage(_language.StartsWith("en") ? "en" : _language);
        if (configuration.translate ?? false) {
            _builder = _builder.WithTranslate();
        }

        if (!string.IsNullOrWhiteSpace(configuration.prompt)) {
            // Line breaks become spaces and a final period is added, or 。 for Japanese; for
            // example "Names: Ana" becomes "Names: Ana.".
            _initialPrompt = configuration.prompt.Replace("\r", "").Replace("\n", " ").Trim();
            if (!string.IsNullOrEmpty(_initialPrompt) && !_initialPrompt.EndsWith(".") && !_initialPrompt.EndsWith("。")) {
                if (configuration.language?.ToString().StartsWith("ja") ?? false) {
                    _initialPrompt += "。";
                } else {
                    _initialPrompt += ".";
                }
            }
            if (!String.IsNullOrWhiteSpace(_initialPrompt))
            {
                _builder = _builder.WithPrompt(_initialPrompt);
            }
            else
            {
                _builder = _builder.WithPrompt(string.Empty);
            }
            Console.WriteLine("initial prompt: " + _initialPrompt);
        }
        _processor = _builder.Build();

        // The detector model is loaded from the models folder next to the assembly, or under the
        // current directory when that folder cannot be found.
        _sileroVadDetector = new SileroVadDetector(
            Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? Directory.GetCurrentDirectory(), 
                "models/silero_vad.onnx"),
            (float)VADScoreThreshold,
            SampleRate,
            (int)(MinDuration * 1000),
            30.0f,
            500,
            250
        );
    }

    /// <summary>
    /// Requires the subscribed sinks and callbacks to be in place first; it returns after the audio
    /// stream is exhausted and the sinks have drained.
    /// </summary>
    public async Task ExecuteWhisperProcess(CancellationToken token)
    {
        var wallClockStart = Stopwatch.GetTimestamp();
        double totalDuration = 0;
        try
        {
            // configure these in case they weren't already set
            dibModules.ConfigureIndexer();
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown as OperationCanceledException so the caller reports it as
            // cancelled, not as a failure.
            throw new OperationCanceledException("OperationCanceledException");
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"{ex.Message} {ex.StackTrace} {ex.InnerException}");
            throw;
        }
        try
        {
            // Whisper and Vosk initialise concurrently, and WaitAll throws
            // OperationCanceledException when the token is cancelled.
            dibModules.Index(token);
            var tasks = new Task[]{
                InitWhisper(token), 
                voskModel.InitVosk(token),
            };
            Task.WaitAll(tasks, token);

            if (_processor == null)
            {
                throw new NullReferenceException("processor == null");
            }
        }
        catch (OperationCanceledException)
        {
            throw new OperationCanceledException("OperationCanceledException");
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message + "\n" + ex.StackTrace);
            // Any other failure, including a faulted init task, is rethrown with a new message
            // prefix.
            throw new Exception("WAV Loop Extraction Failed: " + ex.Message);
        }

        // The default 30 s chunk is 480,000 samples, or 1,920,000 bytes.
        int chunkSize = (int)((configuration.chunkDurationSeconds ?? 30.0) * SampleRate);
        int chunkByteSize = chunkSize * sizeof(float);
        int bytesOffset = 0;
        // f32WavStream.Position marks how much audio has been written, so the loop runs until
        // indexing has stopped and every written byte is consumed.
        while (dibModules.dibStillIndexing || bytesOffset < f32WavStream.Position)
        {
            // While indexing continues, the loop polls once a second until a full chunk is
            // available; once indexing ends, a shorter final chunk is processed.
            if (dibModules.dibStillIndexing && f32WavStream.Position - bytesOffset < chunkByteSize) {
                var haveSeconds = ((f32WavStream.Position - bytesOffset) / sizeof(float)) / (double)SampleRate;
                var needSeconds = (configuration.chunkDurationSeconds ?? 30.0);
                Console.WriteLine($"waiting for more audio: have {haveSeconds:F2}s, need {needSeconds}s");
                await Task.Delay(1000);
                continue;
            }
            long bytesChunkLength = Math.Min(f32WavStream.Position, bytesOffset + chunkByteSize);
            // Example: bytesOffset 1,920,000 is 480,000 samples, so the chunk starts at 30.0 s.
            var startTime = (bytesOffset / sizeof(float)) / (double)SampleRate;
            mediaFileCurrentTime = startTime;
            if (_whisperProgress != null)
            {
                _whisperProgress(GetAudioProgress(mediaFileCurrentTime));
            }
            Console.WriteLine($"process chunk bytes {bytesOffset} - {bytesChunkLength}, start time {startTime:F2}, duration {((bytesChunkLength - bytesOffset) / sizeof(float)) / (double)SampleRate:F2}");
            var f32ChunkData = ConvertByteToFloatArray(f32WavStream, bytesOffset, bytesChunkLength - bytesOffset);

            var chunkStart = Stopwatch.GetTimestamp();

            List<SttResult> resultsBuffer = new List<SttResult>();

            if (_processor == null) 
            {
                throw new Exception("processor is null");
            }
            // Segment times come relative to the chunk, so startTime is added to make them
            // absolute.
            await foreach (var r in _processor.ProcessAsync(f32ChunkData, token))
            {
                var text = r.Text;
                var start = r.Start.TotalSeconds + startTime;
                var end = r.End.TotalSeconds + startTime;
                var confidence = r.Probability;
                double? dtwStart = null;
                double? dtwEnd = null;
                bool foundDtw = false;
                if (configuration.useDtwTiming ?? false)
                {
                    // DTW timestamps are in hundredths of a second, and -1 marks a token without
                    // one; first 150 and last 420 with startTime 30 give 31.5 to 34.2.
                    var firstDtwTimestamp = r.Tokens.FirstOrDefault(token => token.DtwTimestamp > -1)?.DtwTimestamp;
                    var lastDtwTimestamp = r.Tokens.LastOrDefault(token => token.DtwTimestamp > -1)?.DtwTimestamp;
                    if (firstDtwTimestamp != null && lastDtwTimestamp != null && lastDtwTimestamp >= firstDtwTimestamp) {
                        dtwStart = firstDtwTimestamp / 100.0 + startTime;
                        dtwEnd = lastDtwTimestamp / 100.0 + startTime;
                        // DTW times replace Whisper's only when the span is strictly positive.
                        if (dtwEnd > dtwStart) {
                            start = (double)dtwStart;
                            end = (double)dtwEnd;
                            foundDtw = true;
                        }
                    }
                }

                // Vosk refinement runs only when DTW gave no timing and the text is speech.
                if (dibModules.refineTiming 
                    && !foundDtw 
                    && !IsNonVerbalResult(text)
                )
                {
                    // The window is padded by 0.25 s on each side in 16-bit bytes; a start of 31.5
                    // gives (31.25 × 16000 × 2) = 1,000,000.
                    var startSample = Math.Max((long)((start - Recognizer.Overlap)*SampleRate*sizeof(Int16)), 0);
                    var endSample = Math.Min((long)((end+Recognizer.Overlap)*SampleRate*sizeof(Int16)), i16WavStream.Position);
                    var i16WordSpan = i16WavStream.GetBuffer(startSample, endSample - startSample);

                    // AlignSegment may rewrite start and end through ref.
                    voskModel.recognizer?.AlignSegment(text, ref start, ref end, i16WordSpan);
                }

                // The timecode is built from the video's start timecode when one is known,
                // otherwise from zero at 30 fps, and start seconds are added to it.
                TimeCode tc = TimeCode.Parse("00:00:00:00@30");
                if (dibModules.VideoStartTc != null)
                    tc = TimeCode.Parse(dibModules.VideoStartTc);
                tc.AddSeconds(start);

                // Both measures use chunk-relative times on the decoded chunk; non-verbal text
                // gets a VAD score of 0 without calling the detector.
                var energy = ComputeEnergy(f32ChunkData, start - startTime, end - startTime);
                var vadScore = IsNonVerbalResult(text) ? 0 : ComputeVAD(f32ChunkData, start - startTime, end - startTime);
                if (_language == "en-GB" || _language == "en-CA")
                {
                    text = BritishSpellingConverter.ConvertToBritishSpelling(text);
                }
                SttResult newResult = new SttResult
                {
                    Text = text,
                    Start = start,
                    End = end,
                    Confidence = confidence,
                    TimeCode = tc,
                    ProfanityDetected = false,
                    Energy = energy,
                    VADScore = vadScore,
                    DtwStart = dtwStart,
                    DtwEnd = dtwEnd,
                    TokenCount = r.Tokens.Length,
                };

                resultsBuffer.Add(newResult);
            }

            // processHop becomes the byte offset of the next chunk.
            int processHop = bytesOffset;
            SttResult? lastResultForPrompt = null;
            // With two or more results, the last one may be cut off by the chunk end, so it is
            // dropped and decoded again in the next chunk; the penultimate one becomes lastResult.
            if (resultsBuffer.Count >= 2)
            {
                // remove last result which will be processed again in next chunk
                resultsBuffer.RemoveAt(resultsBuffer.Count - 1);
                var lastResult = resultsBuffer[resultsBuffer.Count - 1];
                // A lifted comparison with a null DTW time is false, so a result without DTW never
                // feeds the prompt.
                if (_usePreviousContext 
                    && !IsNonVerbalResult(lastResult.Text)
                ) {
                    if (lastResult.DtwEnd - lastResult.DtwStart > MinDuration
                        && lastResult.VADScore > VADScoreThreshold
                    ) {
                        lastResultForPrompt = lastResult;
                    }
                }
                if (lastResult.Energy > EnergyThreshold)
                {
                    // process starting at the boundary after the penultimate result
                    processHop = (int)(lastResult.End * SampleRate) * sizeof(float);
                }
                else
                {
                    // lastResult is likely a hallucination based on silence, don't remove it
                    processHop = (int)bytesChunkLength;
                }
            }
            else if (resultsBuffer.Count == 1)
            {
                // A single loud non-verbal result is cut to one second, and that shortened End is
                // also what gets submitted; for example 40.0 to 45.0 becomes 40.0 to 41.0, and the
                // next chunk starts at 41.0 s.
                var lastResult = resultsBuffer.First();
                if (IsNonVerbalResult(lastResult.Text) 
                    && lastResult.Energy > EnergyThreshold
                )
                {
                    // intentional verbal gestures such as laughter or sound effects should
                    // be of finite duration, and might be speech
                    lastResult.End = Math.Min(lastResult.End, lastResult.Start + NonVerbalRewind);
                    processHop = (int)(lastResult.End * SampleRate) * sizeof(float);
                }
                else if (lastResult.Energy > EnergyThreshold)
                {
                    // process starting at the boundary after the penultimate result
                    processHop = (int)(lastResult.End * SampleRate) * sizeof(float);
                }
                else
                {
                    // lastResult is likely a hallucination based on silence, don't remove it
                    processHop = (int)bytesChunkLength;
                }
            }
            else if (resultsBuffer.Count == 0)
            {
                // With no results, the whole chunk is consumed.
                processHop = (int)bytesChunkLength;
            }

            // Without this, a hop back to bytesOffset would decode the same chunk forever; 4 ×
            // 16000 bytes is 16,000 floats, one second.
            if (processHop == bytesOffset)
            {
                // very poor / no recognizer acoustic match... likely trip through 30 seconds of 
                // silence or music... go ahead and advance by a second
                processHop += 4*SampleRate;
            }
            bytesOffset = processHop;

            // Trim receives a point one chunk behind the new offset, and i16WavStream gets half of
            // it, the same moment in 16-bit bytes.
            f32WavStream.Trim(processHop - chunkByteSize);
            i16WavStream.Trim((processHop - chunkByteSize) / 2);

            // Verbal results with low VAD and a DTW span shorter than MinDuration are marked; a
            // missing DTW time makes the comparison false, so they stay unmarked.
            foreach (var result in resultsBuffer.Where(result => 
                     !IsNonVerbalResult(result.Text)
                        && result.VADScore < VADScoreThreshold 
                        && (result.DtwEnd - result.DtwStart) < MinDuration))
            {
                result.Suspicious = true;
            }
            // Any result whose text equals a marked one's is marked too, so repeated hallucinated
            // lines fall together.
            foreach (var result in resultsBuffer.Where(result => result.Suspicious))
            {
                foreach (var r in resultsBuffer.Where(r => r.Text == result.Text))
                {
                    r.Suspicious = true;
                }
            }
            foreach (var resultSegment in resultsBuffer)
            {
                // Text that becomes empty after non-verbal parts are removed is dropped.
                if (configuration.removeAllNonVerbalResults ?? false)
                {
                    resultSegment.Text = Aligner.RemoveNonVerbalResults(resultSegment.Text);
                    if (String.IsNullOrEmpty(resultSegment.Text))
                    {
                        continue;
                    }
                }
                // The hallucination filters apply only to speech; non-verbal results always pass.
                if (!IsNonVerbalResult(resultSegment.Text))
                {
                    if (_useVad
                        && resultSegment.VADScore < VADScoreThreshold
                    )
                    {
                        Console.WriteLine($"skip likely hallucination result due to VAD {resultSegment.VADScore:F3} < {VADScoreThreshold}: {{ Text = {resultSegment.Text}, Start = {resultSegment.Start:F2}, End = {resultSegment.End:F2}, Confidence = {resultSegment.Confidence:F2}, VADScore = {resultSegment.VADScore:F3}, Energy = {resultSegment.Energy:F5}, DtwStart = {resultSegment.DtwStart}, DtwEnd = {resultSegment.DtwEnd}" );
                        continue;
                    }
                    if (resultSegment.Suspicious)
                    {
                        Console.WriteLine($"skip likely hallucination due to DTW and/or text duplication: {{ Text = {resultSegment.Text}, Start = {resultSegment.Start:F2}, End = {resultSegment.End:F2}, Confidence = {resultSegment.Confidence:F2}, VADScore = {resultSegment.VADScore:F3}, Energy = {resultSegment.Energy:F5}, DtwStart = {resultSegment.DtwStart}, DtwEnd = {resultSegment.DtwEnd}" );
                        continue;
                    }
                    if (resultSegment.Energy < EnergyThreshold)
                    {
                        Console.WriteLine($"skip likely hallucination result due to Energy {resultSegment.Energy:F5} < {EnergyThreshold}: {{ Text = {resultSegment.Text}, Start = {resultSegment.Start:F2}, End = {resultSegment.End:F2}, Confidence = {resultSegment.Confidence:F2}, VADScore = {resultSegment.VADScore:F3}, Energy = {resultSegment.Energy:F5}, DtwStart = {resultSegment.DtwStart}, DtwEnd = {resultSegment.DtwEnd}" );
                        continue;
                    }
                    // Three or more tokens with no DTW time at all is treated as a hallucination.
                    if ((configuration.useDtwTiming ?? false) &&
                        resultSegment.TokenCount > 2 &&
                        (resultSegment.DtwStart == null && resultSegment.DtwEnd == null)
                    )
                    {
                        Console.WriteLine($"skip likely hallucination result due to missing DTW timestamps: {{ Text = {resultSegment.Text}, Start = {resultSegment.Start:F2}, End = {resultSegment.End:F2}, Confidence = {resultSegment.Confidence:F2}, VADScore = {resultSegment.VADScore:F3}, Energy = {resultSegment.Energy:F5}" );
                        continue;
                    }
                }
                // Shifts times onto the media timeline by markInTime, e.g. 120 plus 5.0 gives
                // 125.0; null DTW values stay null, and TimeCode is not shifted.
                if ((configuration.markInTime ?? 0) != 0)
                {
                    var offset = configuration.markInTime ?? 0;
                    resultSegment.Start += offset;
                    resultSegment.End += offset;
                    resultSegment.DtwStart += offset;
                    resultSegment.DtwEnd += offset;
                }
                Console.WriteLine($"result: {{ Text = {resultSegment.Text}, Start = {resultSegment.Start:F2}, End = {resultSegment.End:F2}, Confidence = {resultSegment.Confidence:F2}, TimeCode = {resultSegment.TimeCode}, VADScore = {resultSegment.VADScore:F5}, Energy = {resultSegment.Energy:F5}, DtwStart = {resultSegment.DtwStart:F2}, DtwEnd = {resultSegment.DtwEnd:F2} }}");
                finalResultsList.Add(resultSegment);
                this.sinks.ForEach(s => s.Submit(resultSegment));
            }

            // A processor cannot change its prompt, so it is disposed and rebuilt for every chunk.
            if (_processor != null) await _processor.DisposeAsync();
            // Example: "Names: Ana." plus context "see you" gives "Names: Ana. see you".
            string? nextPrompt = _initialPrompt;
            if (_usePreviousContext) {
                if (!string.IsNullOrWhiteSpace(lastResultForPrompt?.Text))
                {
                    Console.WriteLine("use previous context: " + lastResultForPrompt.Text);
                    // add last result to prompt, because the next chunk will start where it left off
                    if (!string.IsNullOrWhiteSpace(nextPrompt) 
                        && !nextPrompt.EndsWith(" ")
                        && !lastResultForPrompt.Text.StartsWith(" ")) {
                        nextPrompt += " ";
                    }
                    nextPrompt += lastResultForPrompt.Text;
                }
            }
            if (!string.IsNullOrWhiteSpace(nextPrompt))
            {
                Console.WriteLine("next prompt: ="+nextPrompt+"=");
                _builder = _builder?.WithPrompt(nextPrompt);
            }
            else
            {
                // An empty prompt clears the previous chunk's context.
                _builder = _builder?.WithPrompt(string.Empty);
            }
            _processor = _builder?.Build();

            resultsBuffer.Clear();
            // Detector state is reset so the next chunk's scores do not depend on this one.
            _sileroVadDetector?.Reset();

            var chunkDuration = f32ChunkData.Length / (double)SampleRate;
            var chunkComputeDuration = Stopwatch.GetElapsedTime(chunkStart);
            // Real-time factor: 30 s of audio in 10 s gives 3.00x.
            var factor = chunkDuration / chunkComputeDuration.TotalSeconds;
            Console.WriteLine($"processed {chunkDuration:F2}s in {chunkComputeDuration.TotalSeconds:F2}s ({factor:F2}x)");
            totalDuration += chunkDuration;
            // A null submission marks the end of a chunk for each sink.
            this.sinks.ForEach(s => s.Submit(null));
        }
        var totalWallclockDuration = Stopwatch.GetElapsedTime(wallClockStart);
        var totalFactor = totalDuration / totalWallclockDuration.TotalSeconds;
        Console.WriteLine($"Done; processed {totalDuration:F2}s in {totalWallclockDuration.TotalSeconds:F2}s ({totalFactor:F2}x)");

        if (_processor != null) await _processor.DisposeAsync();
        factory?.Dispose();
        // The shared Vosk recognizer is disposed here too, so alignment is unavailable after this
        // method.
        voskModel.recognizer?.Dispose();
        _sileroVadDetector?.Dispose();

        GpuManager.ReleaseGpus([_busyGpu]);

        // Sinks drain in parallel, and the method waits for all of them.
        var drainTasks = this.sinks.Select(s => Task.Run(() => { s.Drain(); })).ToArray();
        await Task.WhenAll(drainTasks);

        Console.WriteLine("Completed");
    }

    private double ComputeEnergy(float[] data, double startTime, double endTime)
    {
        // RMS over the chunk-relative window, clamped to the data; an empty window gives 0.
        // Samples 0.5 and -0.5 give sqrt(0.25) = 0.5.
        double energy = 0;
        int startSample = Math.Max((int)(startTime * SampleRate), 0);
        int endSample = Math.Min((int)(endTime * SampleRate), data.Length);
        if (endSample <= startSample) {
            return 0;
        }
        for (int i = startSample; i < endSample; i++)
        {
            energy += data[i] * data[i];  // Square of amplitude
        }
        var rmsEnergy = Math.Sqrt(energy / (endSample - startSample)); // RMS energy
        return rmsEnergy;
    }

    private double ComputeVAD(float[] data, double startTime, double endTime)
    {
        // Needs the detector from InitWhisper; the result is the mean SpeechProb of the detected
        // segments, 0 when none are found, and a missing probability counts as 0.
        if (_sileroVadDetector == null) throw new NullReferenceException();
        var startSample = Math.Max((int)(startTime * SampleRate), 0);
        var endSample = Math.Min((int)(endTime * SampleRate), data.Length);
        if (endSample <= startSample) {
            return 0;
        }
        var subspan = new ReadOnlySpan<float>(data, startSample, endSample - startSample);
        var r = _sileroVadDetector.GetSpeechSegmentList(subspan);
        if (r.Count == 0) return 0;
        float total = 0;
        foreach (var s in r)
        {
            total += s.SpeechProb ?? 0;
        }
        return total / r.Count;
    }

    private bool IsNonVerbalResult(string result)
    {
        // Bracketed, parenthesised, asterisk-wrapped or ♪-wrapped text counts as non-verbal; a
        // lone "*" or "♪" qualifies because it both starts and ends with the mark.
        var trimmedText = result.Trim();

        if (trimmedText.StartsWith("[") && trimmedText.EndsWith("]"))
        {
            return true;
        }
        if (trimmedText.StartsWith("(") && trimmedText.EndsWith(")"))
        {
            return true;
        }
        if (trimmedText.StartsWith("*") && trimmedText.EndsWith("*"))
        {
            return true;
        }
        if (trimmedText.StartsWith("♪") && trimmedText.EndsWith("♪"))
        {
            return true;
        }
        return false;        
    }

    // convert an array of bytes to an array of floats, with custom starting offset and length
    private static float[] ConvertByteToFloatArray(TrimmableStream stream, int startIndex, long length)
    {
        // Bytes are read in machine byte order; a length that is not a multiple of 4 drops the
        // remainder, so 10 bytes give 2 floats.
        byte[] byteArray = stream.GetBuffer(startIndex, length);
        float[] floatArray = new float[length / sizeof(float)];
        for (int i = 0; i < floatArray.Length; i++)
        {
            floatArray[i] = BitConverter.ToSingle(byteArray, i * sizeof(float));
        }
        return floatArray;
    }

    public string WriteSttResultsToString()
    {
        // Segment texts are joined with no separator.
        StringBuilder sb = new StringBuilder();
        foreach (var res in this.finalResultsList) {
            if (res.Text != null) {
                sb.Append(res.Text);
            }
        }
        return sb.ToString();
    }

    public List<SttResult> OutputFinalSttResults()
    {
        // Returns the live list, so later results appear in it.
        return this.finalResultsList;
    }

    public int GetProgress()
    {
        // Percent truncated toward zero, 0 when the duration is unknown; 45 s of 180 gives 25.
        var duration = dibModules.Duration;
        if (duration == 0) return 0;
        return (int)(mediaFileCurrentTime / duration * 100);
    }

    public int GetAudioProgress(double currentTime)
    {
        // Same as GetProgress, but for the time given.
        var duration = dibModules.Duration;
        if (duration == 0) return 0;
        return (int)(currentTime / duration * 100);
    }

    public void SetWhisperProgressCallback(Action<int> progress)
    {
        // Each setter keeps only one callback, replacing any earlier one.
        _whisperProgress = progress;
    }

    public void SetDownloadProgressCallback(Action<int> progress)
    {
        _downloadProgress = progress;
    }

    public void SetLibraryLoadedCallback(Action<string> callback)
    {
        _libraryLoaded = callback;
    }
}
