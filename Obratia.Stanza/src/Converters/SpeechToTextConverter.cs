/*
 * Streams a media file's audio to a speech-to-text service and turns the recognized words into
 * TTML caption paragraphs, and into timeline locators when a mob id and credentials are given. The
 * constructor builds a native converter chain (Float32 conversion, a mono mix of the selected
 * channels, Int16 conversion, resampling to SampleRate) and picks the speech client. Start
 * connects the client and runs two loops side by side: Index pushes audio through the chain, and
 * ReceiveLoop hands responses to ProcessResponse, which feeds a formatter that calls AddParagraph.
 * Paragraphs go to the notificator in batches of ten and once more at the end. A null sample marks
 * the end of the audio; it flushes every stage before Finish is called.
 */
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using Obratia.Dib;
using Obratia.Glimpse.Core;
using Obratia.Glimpse.Core.Models;
using Obratia.Stanza.Avid;
using Obratia.Stanza.LongRunningOperations;
using Obratia.Stanza.SignalR.Dto;
using Obratia.Stanza.Settings;
using Obratia.Stanza.Ttml;
using Obratia.Soa.Media;
using Obratia.Soa.Resource.Bridge.Interplay;

namespace Obratia.Stanza.Converters;

/// <summary>
/// Owns native converters, an optional fan-in, the speech client and the indexer wrapper taken in
/// the constructor; Dispose ends and releases them.
/// </summary>
public class SpeechToTextConverter : IDisposable
{
    private readonly ILogger _logger;
    private readonly ProjectFullDto _projectDto;
    private readonly ProgramDto _programDto;

    private readonly IndexerModel _indexer;

    private readonly Guid _operationId;

    private const int SampleRate = 16000; // 16KHz required by TTS
    private const int Mono = 0; // Channels are combined to a single mono channel

    private readonly string _avidMobId;

    private readonly IManagerModel _managerModel;

    private readonly CAudioConverter _audioFormatF32LConverter;
    private readonly CAudioConverter _audioFormatI16LConverter;
    private readonly CAudioConverter _sampleRateConverter;
    private readonly CAudioConverter _audioMixerConverter;
    private readonly CAudioDecompressor _audioDecompressor;

    private readonly ISpeechClient _ttsClient;

    private readonly ILongRunningOperationsNotificator _longRunningOperationsNotificator;
    private readonly AvidLocators _avidClient;
    /// <summary>
    /// Created only when both a non-blank mob id and credentials are present; AddParagraph and
    /// Start treat a null subject as "no locators".
    /// </summary>
    private readonly ISubject<Locator> _locators;
    private TtsResultFormatter _ttsResultFormatter;
    private Task _sendLocatorsTask;

    private readonly AvidCredentials _avidCredentials;
    private readonly CancellationToken _cancellationToken;
    private readonly TimeCode _timecodeOffset;
    private readonly string _timeCodeString;

    /// <summary>
    /// Seconds added to paragraph times when isOffsetted; 0 when the timecode string could not be
    /// parsed.
    /// </summary>
    private readonly float timecodeSeconds;
    private readonly bool isOffsetted;

    /// <summary>
    /// Kept when the media has no video properties; it also decides whether drop-frame timecode
    /// applies.
    /// </summary>
    private double _frameRate = 29.97;
    private readonly int _track;
    /// <summary>
    /// Fan-in over all audio media, set only on the multi-track PCM path and null otherwise.
    /// </summary>
    private readonly CAudioFanInConverter _fanIn;
    private readonly bool _isMultiTrackPcmUsed;
    private readonly int _sourceSampleRate;
    /// <summary>
    /// Shortest track's sample count; it is the denominator for progress on the multi-track path.
    /// </summary>
    private readonly int _shortestTrackSampleCount;
    private IndexerWrapper _indexerWrapper;
    private TtmlWrapper _ttml;
    /// <summary>
    /// Counts added paragraphs so that every tenth one triggers a batch append.
    /// </summary>
    private int _paragraphUpdate;
    /// <summary>
    /// True until the first batch append is sent. The final append in Start still carries true when
    /// fewer than ten paragraphs were produced.
    /// </summary>
    private bool _firstResult = true;
    /// <summary>
    /// Tail of the chain of batch appends: each new append is chained after it, and Start awaits it
    /// before the final append so the appends stay in order.
    /// </summary>
    private Task _appendTask = Task.CompletedTask;
    private string _speakerChangeIndicator = "";

    public SpeechToTextConverter(ILogger<SpeechToTextConverter> logger, ProjectFullDto projectDto, ProgramDto programDto, Guid operationId, string avidMobId, IManagerModel managerModel, ILongRunningOperationsNotificator longRunningOperationsNotificator, TtsSettings ttsCredentials, AvidCredentials avidCredentials, ICollection<int> selectedChannels, bool isOffsetted, int trackNumber, string selectedSttProjectId, CancellationToken cancellationToken, SpeechmaticsSettings speechmaticsSettings = null, SpeechmaticsJob speechmaticsJob = null)
    {
        _logger = logger;
        _projectDto = projectDto;
        _programDto = programDto;
        _operationId = operationId;
        _avidMobId = avidMobId;
        _managerModel = managerModel;
        _longRunningOperationsNotificator = longRunningOperationsNotificator;
        _indexerWrapper = _managerModel.GetIndexerWrapper();
        _indexer = _indexerWrapper.Indexer;
        _avidCredentials = avidCredentials;
        _cancellationToken = cancellationToken;
        _track = trackNumber;
        this.isOffsetted = isOffsetted;
        _ttml = new TtmlWrapper(_programDto.Ttml);

        SetFrameRate();
        
        _timeCodeString = GetTimeCodeString(managerModel);
        // A FormatException is caught so conversion still runs, unshifted. _timecodeOffset is then
        // null, which also leaves locator times without an offset.
        if (isOffsetted)
        {
            try
            {
                _timecodeOffset = new TimeCode(_frameRate, IsTimecodeDropFrame(_frameRate, _timeCodeString));

                _timecodeOffset.FromString(_timeCodeString);

                // Calculate preview time in seconds
                timecodeSeconds = (float)_timecodeOffset.TotalSeconds();
            }
            catch (FormatException fe)
            {
                _logger.LogWarning("Couldn't parse video timecode. Captions will not be offsetted. Error: " + fe.Message);
                _timecodeOffset = null;
                timecodeSeconds = 0;
            }
        }
        

        // Locators need both a mob id and credentials; otherwise _locators stays null and the Rx
        // pipeline in Start is never built.
        if (!string.IsNullOrWhiteSpace(_avidMobId))
        {
            if (_avidCredentials != null)
            {
                _locators = new Subject<Locator>();
                _avidClient = new AvidLocators(_avidCredentials);          
            }
        }

        // Multi-track mode applies only to multi-track PCM when the requested track is not the
        // index of a single audio media. For example, with 4 media, track 4 or higher mixes all of
        // them through the fan-in, while track 2 decodes just that one.
        bool isMultiTrack = _indexer.IsMultiTrackPcm(out _) && !(this._track < this._indexerWrapper.Indexer.AudioMediaCount);
        _isMultiTrackPcmUsed = isMultiTrack;
        
        CAudioProperties sourceAudioMedia;

        // multi-track audio
        if (_isMultiTrackPcmUsed)
        {
            _fanIn = _indexer.GetAudioChannelMap();

            sourceAudioMedia = _fanIn?.GetOutputProperties() ?? new CAudioProperties();
            
            List<int> sampleCounts = new List<int>();
            for (int i = 0; i < _indexer.AudioMediaCount; i++)
            {
                using CAudioIndexer audioIndexer = _indexer.GetAudioIndexer(i);
                sampleCounts.Add(audioIndexer.GetSampleCount());
            }
            // The shortest track bounds progress, so progress reflects the track that ends first.
            _shortestTrackSampleCount = sampleCounts.Min();
        }
        else
        {
            _audioDecompressor = _indexer.GetAudioDecompressor(trackNumber);
            // Without a decompressor the indexer's own audio properties describe the source, and
            // ProcessIndexerSample passes samples on undecoded.
            sourceAudioMedia = _audioDecompressor?.GetOutputMedia() ?? _indexer.GetAudioProperties(trackNumber);
        }
        
        // For setting the positions of the new LocatorFilter.Locator objects
        _sourceSampleRate = sourceAudioMedia.GetSampleRate();

        // The copy is taken before sourceAudioMedia is disposed just below. Each later stage's
        // output properties are disposed in a finally once the next stage has been configured from
        // them.
        CAudioProperties decompressedAudioMedia = new(sourceAudioMedia);
        try
        {
            sourceAudioMedia.Dispose();
        
            _audioFormatF32LConverter = CAudioConverterInventory.CreateInstance(FilterType.AudioFormatConverter) ?? throw new CreationException();
            ResultEx.Check(_audioFormatF32LConverter.AddInputMedia(decompressedAudioMedia));
            _audioFormatF32LConverter.SetOutputFormat(AudioFormat.Float32L);
            ResultEx.Check(_audioFormatF32LConverter.Begin());

            CAudioProperties f32LEAudioMedia = _audioFormatF32LConverter.GetOutputProperties();
            try
            {
                _audioMixerConverter = CAudioConverterInventory.CreateInstance(FilterType.AudioMixConverter) ?? throw new CreationException();
                ResultEx.Check(_audioMixerConverter.AddInputMedia(f32LEAudioMedia));

                // Two entries per input channel, first 1.0 and second 0.0. Unselected channels get
                // their first entry zeroed: with 3 channels and selection {0,2} the matrix is
                // 1,0,0,0,1,0.
                var monoSourceMatrix = new CVariantArray(f32LEAudioMedia.GetChannels() * 2);
                for (int i = 0; i < monoSourceMatrix.GetCount(); i += 2)
                {
                    monoSourceMatrix.Set(i, new CVariant(1.0f));
                    monoSourceMatrix.Set(i + 1, new CVariant(0.0f));
                }

                // Only select channels in use
                if (selectedChannels != null)
                {
                    for (int i = 0; i < f32LEAudioMedia.GetChannels(); i++)
                    {
                        if (!selectedChannels.Contains(i))
                        {
                            monoSourceMatrix.Set(i * 2, new CVariant(0.0f));
                        }
                    }
                }
            
                _audioMixerConverter.SetProperty(CodeBookProperty.AudioMixConverter.MixMatrix, monoSourceMatrix);
                _audioMixerConverter.SetProperty(CodeBookProperty.AudioMixConverter.ChannelLayout, Mono);
                _audioMixerConverter.SetProperty(CodeBookProperty.AudioMixConverter.NormalizeMatrix, true);
                _audioMixerConverter.SetOutputFormat(AudioFormat.Float32L);
                ResultEx.Check(_audioMixerConverter.Begin());

                CAudioProperties monoF32LEAudioMedia = _audioMixerConverter.GetOutputProperties();
                try
                {
                    _audioFormatI16LConverter = CAudioConverterInventory.CreateInstance(FilterType.AudioFormatConverter) ?? throw new CreationException();
                    ResultEx.Check(_audioFormatI16LConverter.AddInputMedia(monoF32LEAudioMedia));
                    _audioFormatI16LConverter.SetOutputFormat(AudioFormat.Int16L);
                    ResultEx.Check(_audioFormatI16LConverter.Begin());

                    CAudioProperties monoI16LEAudioMedia = _audioFormatI16LConverter.GetOutputProperties();
                    try
                    {
                        _sampleRateConverter = CAudioConverterInventory.CreateInstance(FilterType.SampleRateConverter) ?? throw new CreationException();
                        ResultEx.Check(_sampleRateConverter.AddInputMedia(monoI16LEAudioMedia));
                        _sampleRateConverter.SetProperty(CodeBookProperty.SampleRateConverter.SampleRate, SampleRate);
                        ResultEx.Check(_sampleRateConverter.Begin());

                        // Speechmatics is chosen only when Url, Token and the job are all present;
                        // any missing one falls back to TtsClient with ttsCredentials.
                        if (!String.IsNullOrEmpty(speechmaticsSettings?.Url) &&
                            !String.IsNullOrEmpty(speechmaticsSettings?.Token) && 
                            speechmaticsJob != null) {
                                
                                _ttsClient = new SpeechmaticsClient(
                                    speechmaticsSettings.Url, 
                                    speechmaticsSettings.Token, 
                                    speechmaticsJob);
                                
                                // Later handed to the formatter in Start; it stays empty with
                                // TtsClient.
                                _speakerChangeIndicator = speechmaticsJob.SpeakerChangeIndicator ?? "";
                            
                            }
                        else {
                            _ttsClient = new TtsClient(
                                ttsCredentials.LegacyAccessKey, 
                                ttsCredentials.LegacySecretKey, 
                                ttsCredentials.HostName, 
                                string.IsNullOrEmpty(selectedSttProjectId) ? ttsCredentials.ProjectId : selectedSttProjectId);
                        } 
                        
                    }
                    finally
                    {
                        monoI16LEAudioMedia?.Dispose();
                    }
                }
                finally
                {
                    monoF32LEAudioMedia?.Dispose();
                }
            }
            finally
            {
                f32LEAudioMedia?.Dispose();
            }
        }
        finally
        {
            decompressedAudioMedia?.Dispose();
        }
    }
    
    private void SetFrameRate()
    {
        using var videoProperties = _indexer.GetVideoProperties();
        // Audio-only media has no video properties: keep the default rate.
        _frameRate = videoProperties?.GetFrameRate().ToDouble() ?? _frameRate;
    }
    
    private string GetTimeCodeString(IManagerModel managerModel)
    {
        var properties = managerModel.GetMediaProperties();

        string timeCodeString = "";

        // If several container entries match, the last one's value wins. A matching entry with no
        // container_TimeCode child makes First throw, and the whole lookup then returns an empty
        // string.
        foreach (var item in properties.ContainerProperties)
        {
            if (item.Name.Contains("_properties"))
            {
                try
                {
                    timeCodeString = item.Children.First(childProperty => childProperty.Name.Equals("container_TimeCode"))?.Value;
                }
                catch (Exception)
                {
                    return string.Empty;
                }

            }
        }

        return timeCodeString;
    }

    private bool IsTimecodeDropFrame(double frameRate, string stringTimecode)
    {
        // Drop-frame applies only at 29.x or 59.x fps, when the string has "DF" but not "NDF", or
        // contains a semicolon. At 29.97, "01:00:00;00" is drop-frame and "01:00:00:00 NDF" is
        // not; at 25 fps it is always false.
        return (Math.Floor(frameRate) == 29.0 || Math.Floor(frameRate) == 59.0) &&
                        (stringTimecode.Contains("DF") && !stringTimecode.Contains("NDF") || stringTimecode.Contains(';'));
    }
    
    // Add the text strings to the locator dialog box
    private void AddParagraph(string paragraphText, float? begin, float? end, double confidence)
    {
        // Each newline becomes a br between text nodes, so "a\nb" yields a p holding "a", br, "b".
        XElement content = new(TtmlNamespaces.Ttml + "p");

        var splitString = paragraphText.Split('\n');
        for (int i = 0; i < splitString.Length; i++)
        {
            if (i > 0)
            {
                content.Add(new XElement(TtmlNamespaces.Ttml + "br"));
            }
            content.Add(new XText(splitString[i]));
        }
        content = TTMLFormatting.SquareUp(content);

        // When isOffsetted, Begin and End are shifted by timecodeSeconds; a null time stays null
        // because lifted float addition yields null.
        var pWrapper = new PElementWrapper(content)
        {
            Begin = isOffsetted ?  begin + timecodeSeconds : begin,
            End = isOffsetted ? end + timecodeSeconds : end,
            Region = "Bottom",
            TextAlign = "center",
            Confidence = confidence
        };
        
        _ttml.AddParagraph(pWrapper);
        _paragraphUpdate++;
        // On paragraphs 10, 20, 30 and so on, the whole current TTML is appended after the
        // previous append. The paragraphs are then removed so the next batch holds only new ones;
        // any remainder below ten is sent by the final append in Start.
        if (_paragraphUpdate % 10 == 0)
        {
            _appendTask = _longRunningOperationsNotificator.NotifyProgramAppendedAfter(_appendTask, _programDto.Id, _ttml.ToString(), _firstResult);
            _firstResult = false;
            // Every paragraph currently held is removed, not just the last ten, because all
            // earlier ones were already sent in previous batches.
            var _ = _ttml.BatchRemoveParagraph(_ttml.ParagraphWrappers.Select(pw => pw.Id));
        }
        
        // If not doing Avid locators, skip the rest.
        if (_locators == null)
        {
            return;
        }
        
        // Locator time is the unshifted begin (0 when null) plus the parsed timecode offset, so
        // the offset is added exactly once here.
        TimeCode timeCode = new(this._frameRate, IsTimecodeDropFrame(this._frameRate, _timeCodeString));
        timeCode.AddSeconds(begin ?? default);
        if (_timecodeOffset != null)
        {
            timeCode.AddSeconds(_timecodeOffset.TotalSeconds());
        }

        // Comment in absence of Description field being available.
        Locator locator = new()
        {
            Comment = paragraphText,
            Time = timeCode,
            Color = _avidCredentials.Color,
            Username = _avidCredentials.UserName,
            // Will reference first video track if null or empty string/whitespace.
            Track = "V1",
        };

        _locators.OnNext(locator);
    }

    // Convert container_audio_data (presented in CAudioSample wrapper for us), into
    // data for use with analysis and preview
    private async Task Index()
    {
        // Reads audio for _track, or for all tracks through the fan-in, and hands each sample to
        // ProcessIndexerSample. The loop ends only after a null sample has gone through the chain,
        // which flushes it and calls Finish.
        using var audioIndexer = _indexer.GetAudioIndexer(_track);
        using var reader = _indexer.GetContainerReader();
        using var traverser = _indexer.GetAudioTraverser();

        CAudioSample sample = null;
        int frame = 0;

        int percentComplete = 0;
        while (true)
        {
            // Checked once per sample, so cancellation surfaces between samples as
            // OperationCanceledException.
            if (_cancellationToken.IsCancellationRequested)
            {
                _cancellationToken.ThrowIfCancellationRequested();
            }
            if (!_isMultiTrackPcmUsed)
            {
                // Waits until sample index frame exists or the indexer reports completion, so
                // reading can follow media that is still being indexed.
                while (frame >= audioIndexer.GetSampleCount())
                {
                    if (audioIndexer.IsComplete())
                    {
                        break;
                    }
                    audioIndexer.WaitForSample();
                }
                // frame is post-incremented, so the count passed to UpdateProgress is the number
                // of samples read so far.
                audioIndexer.GetSample(frame++, out sample);

                // Update % progress in ToP download notification
                percentComplete = await UpdateProgress(frame, percentComplete, audioIndexer.GetSampleCount());

                if (sample != null)
                {
                    // read actual source data from container
                    reader.ReadAudioData(_track, sample);
                }
            }
            else
            {
                bool breakLoop = false;
                while (!breakLoop)
                {
                    // Without a fan-in the inner loop exits with sample still null, which ends
                    // Index like end of stream.
                    if (_fanIn == null)
                    {
                        // weird case - should not get there
                        break;
                    }
                    // A ready mixed sample is taken first; new track samples are read only when
                    // the fan-in has none to give.
                    _fanIn.ReadSample(0, out sample);
                    
                    if (sample != null)
                    {
                        break;
                    }
                    
                    // Each round writes one sample per track into the fan-in, and the progress
                    // counter advances once per track read.
                    for (int i = 0; i < _indexer.AudioMediaCount; i++)
                    {
                        traverser.ReadAudioSample(i, out var trackSample);
                        // only used for progress bar, randomly chosen which track to use here
                        percentComplete = await UpdateProgress(++frame, percentComplete, _shortestTrackSampleCount);
                        
                        // A null from any track ends the inner loop after this round. The null is
                        // still written to the fan-in, and sample stays null, which ends Index.
                        if (trackSample == null)
                        {
                            breakLoop = true;
                        }
                        
                        _fanIn.WriteSample(i, trackSample);
                        trackSample?.Dispose();
                        trackSample = null;
                    }
                }
            }
            // The null sample is processed too, before the loop breaks, because that is what
            // flushes the converters and finishes the stream.
            await ProcessIndexerSample(sample);
            if (sample == null)
            {
                break;
            }
            sample.Dispose();
        }
    }

    private async Task<int> UpdateProgress(int frame, int percentComplete, int sampleCount)
    {
        // Integer percent, e.g. frame 250 of 1000 gives 25. A notification goes out only when the
        // value rises, so at most one per whole percent.
        int newPercent = frame * 100 / sampleCount;

        if (percentComplete < newPercent)
        {
            percentComplete = newPercent;
            await _longRunningOperationsNotificator.ReportOperationProgress(
                "upload_to_cloud",
                newPercent,
                _operationId,
                $"file-updates-{_projectDto.Id}");
        }

        return percentComplete;
    }

    // Processor for each string returned from the TTS response object/queue/whatever
    private void ProcessResponse(TtsApiDtos.Response response)
    {
        if (!response.Results.Any())
        {
            return;
        }

        foreach (TtsApiDtos.Result result in response.Results)
        {
            foreach (TtsApiDtos.Fragment fragment in result.Fragments)
            {
                _ttsResultFormatter.AddWord(fragment);
            }

            // With no line-length limit, each result is emitted at once as its own paragraph
            // instead of waiting for the line to fill.
            if (_ttsResultFormatter.MaxLineLength == int.MaxValue)
            {
                _ttsResultFormatter.Emit();
            }
        }

        using var audioIndexer = _indexer.GetAudioIndexer(0);
        // Duration in seconds is audio media 0's duration in samples divided by the source rate,
        // e.g. 1,920,000 samples at 16000 Hz is 120 s.
        float duration = audioIndexer.GetDuration() / (float)_sourceSampleRate;

        // A zero or NaN duration skips progress reporting, so no percent is derived from it.
        if (!(duration > 0))
        {
            //// for unsupported formats
            return;
        }

        // Progress uses the end time of the last result, e.g. 30 s of 120 s gives 25.
        float percent = response.Results.Last().EndTime / duration * 100;

        _longRunningOperationsNotificator.ReportOperationProgress(
            "converting_speech",
            Convert.ToInt32(percent),
            _operationId,
            $"file-updates-{_projectDto.Id}");

        _longRunningOperationsNotificator.ReportOperationProgress(
            percent,
            _operationId);
    }

    // locators only handled if doing a 'Locators' (i.e. locating captions in timeline) request.
    // Otherwise, there will be nothing in the buffer so this call won't do anything (see Start method below).
    private void SendLocators(ICollection<Locator> locators)
    {
        // Buffer emits every second even when no paragraph arrived, so empty windows are dropped
        // here.
        if (locators.Count == 0)
        {
            return;
        }

        _logger.LogTrace("Sending {LocatorsCount} locators", locators.Count);
        foreach (var locator in locators)
        {
            _logger.LogTrace("{Locators}", locator);
        }

        // Errors thrown here are caught by the Catch in Start's pipeline and logged, so the next
        // window is still sent.
        _avidClient.SaveLocators(_avidCredentials.Workgroup, _avidMobId, locators);
    }

    /*
     * Start the STT flow
     *
     * Start both `Index` and `SendLocators` as tasks
     * to run in the background and to allow both
     * functions to execute more or less simultaneously.
     *
     * `SendLocators` exits when OnCompleted is called on the buffer which
     * happens when the main interplay-format-converter process ends.
     *
     * The main entrypoint for STT processing must await all top-level tasks
     * we cannot assume that Index will always be the longest running function
     */
    public async Task Start()
    {
        // The client is started with SampleRate so it expects the 16 kHz mono Int16 stream that
        // the converter chain produces.
        await _ttsClient.Connect();
        await _ttsClient.Start(SampleRate);

        // Runs side by side with indexing; it ends when the server closes the connection after
        // Finish, or when the client is disposed on failure.
        Task receiveLoop = _ttsClient.ReceiveLoop(this.ProcessResponse, _cancellationToken);

        Task indexerTask = Task.Run(async () =>
        {
            try
            {
                await this.Index();
            } catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                // No end of stream reaches the server: closing the socket ends the receive loop.
                _ttsClient.Dispose();
                throw;
            }
        });

        // Send locators if project includes Avid credentials (i.e. was presented with 'Locators' request type)
        if (_locators != null && _avidClient != null)
        {
            // Locators are grouped into one-second windows. Each window is saved by a deferred
            // Observable.Start, and Concat runs them one at a time in order. A failed save is
            // logged and replaced by an empty sequence so later windows still go out. The task
            // completes after OnCompleted is called on the subject.
            _sendLocatorsTask = _locators
                                    .Buffer(TimeSpan.FromSeconds(1))
                                    .Select(
                                        locators =>
                                            Observable
                                                .Defer(() => Observable.Start(() => this.SendLocators(locators)))
                                                .Catch((Exception ex) =>
                                                {
                                                    _logger.LogError(ex, "Exception while sending Avid locators");
                                                    return Observable.Empty<Unit>();
                                                })
                                    )
                                    .Concat()
                                    .ToTask(_cancellationToken); 
        }

        if (_projectDto != null)
        {
            // A limit of 0 or less means no limit; ProcessResponse checks for int.MaxValue to emit
            // each result right away.
            var lineLength = _projectDto.Configuration.MaxLineLength;
            if (lineLength <= 0)
            {
                lineLength = int.MaxValue; // No max means no max
            } 
            
            var lineCount = _projectDto.Configuration.MaxLineCount;
            if (lineCount <= 0)
            {
                lineCount = 2; // Default is 2 in case of corrupt settings
            }
            // After defaulting, the count is clamped to 1..2, so 5 becomes 2, 0 becomes 2 and 1
            // stays 1.
            lineCount = Math.Clamp(lineCount, 1, 2); // Max storage is 2 lines 
            
            _ttsResultFormatter = new TtsResultFormatter(lineLength, lineCount, 1.0f, this.AddParagraph, _speakerChangeIndicator);
        }

        // Wait for all tasks to end, the server closes the websocket, consequentially ending the receive loop
        await Task.WhenAll(
            indexerTask,
            receiveLoop);

        // Drain runs before OnCompleted because the paragraphs it flushes can still push locators
        // into the subject.
        _ttsResultFormatter.Drain();
        _locators?.OnCompleted();
        // Pending batch appends finish first so the final append, flagged as last, arrives after
        // them.
        await _appendTask;
        await _longRunningOperationsNotificator.NotifyProgramAppended(_programDto.Id, _ttml.ToString(), _firstResult, true);

        if (_sendLocatorsTask != null)
        {
            await _sendLocatorsTask;
        }

        // A job that failed on the service side surfaces as an exception carrying the client's
        // error text, after the captions sent so far were appended.
        if (_ttsClient.State == TtsApiDtos.JobState.Failed)
        {
            throw new Exception(_ttsClient.Error);
        }
    }

    private async Task ProcessFormattedSample(CAudioSample sample)
    {
        // Last stage: resamples to SampleRate and sends every output sample. A null input flushes
        // the resampler, and the loop ends when it has nothing more to give.
        ResultEx.Check(_sampleRateConverter.WriteSample(Mono, sample)); // feed frame to converter
        while (true)
        {
            ResultEx.Check(_sampleRateConverter.ReadSample(out var mixedSample));
            if (mixedSample == null) break;
            using (var lockedDataReference = mixedSample.GetLockedDataReference()) 
            {
                var dataPtr = lockedDataReference.GetData();

                // Bytes are copied into a managed array because the native buffer is only valid
                // under the lock, and mixedSample is disposed right after the awaited Send.
                ReadOnlyMemory<byte> audio = CopyAudioData();
                await _ttsClient.Send(audio);
                mixedSample.Dispose();

                unsafe ReadOnlyMemory<byte> CopyAudioData()
                {
                    ReadOnlySpan<byte> data = new(dataPtr.ToPointer(), lockedDataReference.GetLength());
                    return data.ToArray();
                }
            }
        }
    }

    /// <summary>
    /// Int16 conversion stage, called with the mixer's output. On a null input it drains remaining
    /// output and then passes null on to flush the resampler.
    /// </summary>
    private async Task ProcessMixedSample(CAudioSample sample)
    {
        ResultEx.Check(_audioFormatI16LConverter.WriteSample(Mono, sample)); // feed frame to converter
        while (true)
        {
            ResultEx.Check(_audioFormatI16LConverter.ReadSample(out var convertedSample));
            if (convertedSample == null)
            {
                // A null from ReadSample means no more output for now. Only when the input itself
                // was null is null forwarded, so the next stage is flushed exactly once.
                if (sample != null)
                {
                    break;
                }
                // always feed null frame as the last one
                await ProcessFormattedSample(null);
                break;
            }

            await ProcessFormattedSample(convertedSample);
            convertedSample.Dispose();
        }
    }

    /// <summary>
    /// Mono mix stage, fed with Float32 samples. Its outputs go to the Int16 stage, and a null
    /// input flushes the mixer and then the stages after it.
    /// </summary>
    private async Task ProcessConvertedSample(CAudioSample sample)
    {
        ResultEx.Check(_audioMixerConverter.WriteSample(Mono, sample)); // feed frame to converter
        while (true)
        {
            ResultEx.Check(_audioMixerConverter.ReadSample(out var convertedSample));
            if (convertedSample == null)
            {
                if (sample != null)
                {
                    break;
                }
                // always feed null frame as the last one
                await ProcessMixedSample(null);
                break;
            }

            await ProcessMixedSample(convertedSample);
            convertedSample.Dispose();
        }
    }

    /// <summary>
    /// Float32 conversion stage, the first stage after decoding. It follows the same rule: drain
    /// all outputs, and on a null input forward null after draining.
    /// </summary>
    private async Task ProcessDecompressedSample(CAudioSample sample)
    {
        ResultEx.Check(_audioFormatF32LConverter.WriteSample(Mono, sample)); // feed frame to converter
        while (true)
        {
            ResultEx.Check(_audioFormatF32LConverter.ReadSample(out var convertedSample));
            if (convertedSample == null)
            {
                if (sample != null)
                {
                    break;
                }
                // always feed null frame as the last one
                await ProcessConvertedSample(null);
                break;
            }

            await ProcessConvertedSample(convertedSample);
            convertedSample.Dispose();
        }
    }

    /*
     * Process the samples of each frame of audio data
     *
     * The last sample is null as a way of informing the STT service that
     * all audio data has been sent.
     */
    private async Task ProcessIndexerSample(CAudioSample sample)
    {
        // Compressed audio is decoded first, and each decoded sample goes down the chain;
        // otherwise indexer samples enter the Float32 stage directly.
        if (_audioDecompressor != null)
        {
            ResultEx.Check(_audioDecompressor.WriteSample(sample)); // feed frame to decompressor
            while (true)
            {
                _audioDecompressor.ReadSample(out var decompressedSample);
                if (decompressedSample == null)
                {
                    if (sample != null)
                    {
                        break;
                    }
                    // always feed null frame as the last one
                    await ProcessDecompressedSample(null);
                    break;
                }

                await ProcessDecompressedSample(decompressedSample);
                decompressedSample.Dispose();
            }
        }
        else
        {
            await ProcessDecompressedSample(sample);
        }

        if (sample == null)
        {
            // Finish is called only after the null sample has flushed every stage, so all buffered
            // audio is sent before the end-of-stream signal.
            await _ttsClient.Finish();
        }
    }

    public void Dispose()
    {
        // Each converter is ended before it is disposed. The optional decompressor, Int16 and
        // Float32 converters and the fan-in are ended only when present; the indexer wrapper taken
        // in the constructor is disposed last.
        ResultEx.Check(_sampleRateConverter.End());
        _sampleRateConverter.Dispose();
        if (_audioFormatF32LConverter != null)
        {
            ResultEx.Check(_audioFormatF32LConverter.End());
        }
        _audioFormatF32LConverter?.Dispose();
        if (_audioFormatI16LConverter != null)
        {
            ResultEx.Check(_audioFormatI16LConverter.End());
        }
        _audioFormatI16LConverter?.Dispose();
        ResultEx.Check(_audioMixerConverter.End());
        _audioMixerConverter.Dispose();
        if (_audioDecompressor != null)
        {
            ResultEx.Check(_audioDecompressor.End());
        }
        _audioDecompressor?.Dispose();
        _ttsClient?.Dispose();

        if (_fanIn != null)
        {
            ResultEx.Check(_fanIn.End());
        }
        _fanIn?.Dispose();
        
        _indexerWrapper.Dispose();
    }
}
