/*
 * Connects to a loopback TCP port, exchanges one JSON object per line with the parent process, and
 * turns a media file's audio into speech-recognition results. Main reads a job and initialises the
 * recognizer. OpenVideo then builds a chain of filters: an optional decompressor or a multi-track
 * fan-in, a float converter, a mono mix, an int16 converter and a 16000 Hz resampler. decodeAudio
 * pulls samples and pushes each one through nested local functions, each of which drains its own
 * filter before returning. A final null sample flushes every stage in turn. A background reader
 * can cancel decoding, an inactivity timer ends the process, and each failure stage has its own
 * exit code.
 */
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using System.Net;
using System.Net.Sockets;
using System.Timers;

using Obratia.Dib;
using Obratia.Glimpse.Common;
using Obratia.Stanza.AtsRunner;

class Program {

    /// <summary>
    /// The exit code tells the parent where things stopped: 1 if library setup failed, 2 if the job
    /// is missing or the recognizer failed to start, 3 if opening the file failed, 4 if decoding
    /// failed, 0 on completion or cancellation, and 100 on timeout. Every failure path also writes
    /// a status object before returning.
    /// </summary>
    static private async Task<int> Main(string[] args) {
        dynamic input;
        // The port must be the first argument; a missing or non-numeric argument throws before any
        // connection is attempted.
        int port = int.Parse(args[0]);
        TcpClient socket = new TcpClient();
        socket.Connect(new IPEndPoint(IPAddress.Loopback, port));
        NetworkStream sock = socket.GetStream();
        // The reader and writer share one network stream, so requests and replies travel on the
        // same connection, one JSON object per line.
        StreamReader reader = new StreamReader(sock);
        StreamWriter writer = new StreamWriter(sock);
        try {
            // All four library calls must succeed before any filter inventory is used. Any
            // exception is reported as a failed status carrying the serialized exception, and the
            // process returns 1.
            DibModel.FuzzyLumpkins();
            DibModel.RestrictAccess();
            DibModel.FixDelayLoad();
            Obratia.Dib.Module.PopulateInventories();           
        }
        catch(Exception e) {

            await WriteObject(writer, new {
                status = "failed",
                error= e
            });
            await Console.Error.WriteLineAsync(e.ToString());
            return 1; // didn't work
        }
        // ReadObject returns null for a malformed line and at end of stream. Both cases end up in
        // the "no config" reply.
        input = await ReadObject(reader);
        if (input == null || string.IsNullOrEmpty((string)input?.script)) {
            await WriteObject(writer, new {
                status = "no config"
            });
            return 2;
        }
        System.Timers.Timer? _timer = null;
        string videoFile = (string)input.videoFile;
        
        CIndexer? _indexer = null;
        bool _isMultiTrackPcmUsed = false;

		// A missing or null track becomes -1, which OpenVideo treats as automatic selection.
		int _track = ((int?)input.track?.Value) ?? -1;
        CAudioFanInConverter? _fanIn = null;
		CAudioIndexer? _audioIndexer = null;
        CAudioDecompressor? _audioDecompressor = null;
        CAudioConverter? _audioFormatF32LConverter = null;
        CAudioConverter? _audioMixerConverter = null;

        // These are channel indexes within the decoded audio. When the conversion yields null, the
        // fallback is a one-element array holding 0, so only channel 0 is mixed.
        int[]? selectedChannels = (int[]?)input.selectedChannels?.ToObject<int[]>() ?? new int[1];

        CAudioConverter? _audioFormatI16LConverter = null;
        CAudioConverter? _sampleRateConverter = null;

        Recognizer? recognizer = null;
        // Maps a track index to the component type of the decompressor that worked for it. Lookups
        // and writes happen under a lock on this dictionary.
        Dictionary<int, uint> _audioDecompressorTypes = new Dictionary<int, uint>();

        CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        // Runs on a timer thread when no result has been sent for the whole interval. The finally
        // block ends the process with code 100 whether or not the "timeout" status could be
        // written.
        void OnTimeout(object? sender, ElapsedEventArgs args) {
            Console.Error.WriteLine("timeout");
            try {
                WriteObject(writer, new {
                    status = "timeout"
                }).GetAwaiter().GetResult();
            }
            catch(Exception e) {
                Console.Error.WriteLine(e.StackTrace);
            }
            finally {
                Environment.Exit(100);
            }
        }
        // Diagnostics go to standard output, not the socket. Only objects written through
        // WriteObject form the protocol with the parent.
        Console.WriteLine($"videoFile: {videoFile} track: {_track} selectedChannels: {string.Join(',', selectedChannels)}");

        // Keeps reading lines from the same reader while decoding runs. Only an object whose
        // cancel field is true triggers the token; other objects are ignored and reading
        // continues. Null (end of stream or a malformed line) ends the reading.
        async Task cancellationTask(CancellationTokenSource source) {
            while (true) {
                dynamic obj = await ReadObject(reader);
                if (obj == null) {
                    break;
                }
                if (obj.cancel != null && obj.cancel == true) {
                    source.Cancel();
                    break;
                }
            }
        }
        // Stopping and restarting the timer resets its full countdown. This happens on every call,
        // even when result is null, so any output from the resampler counts as activity. A
        // non-null result is forwarded as a result line.
        async Task sendResult(string? result) {
            _timer?.Stop();
            _timer?.Start();
            if (result != null) {
                await WriteObject(writer, new {
                    result
                });
            }
        }
        // Builds the filter chain in order. Each filter is configured from the previous filter's
        // output properties, so each one must Begin before the next is created. The container
        // reader is disposed on return; decodeAudio opens its own through the indexer.
        void OpenVideo() {
            using(CContainerReader reader = CContainerReader.Create(videoFile) ?? throw new Obratia.Glimpse.Core.CreationException("couldn't create reader for '" + videoFile)) {
                _indexer = CIndexer.Create(reader) ?? throw new Obratia.Glimpse.Core.CreationException("couldn't create indexer for '" + videoFile + "'");
                _indexer.SetProperty(IndexerProperty.EnableAudioData, true);
                Obratia.Glimpse.Core.ResultEx.Check(_indexer.Begin());
                CAudioProperties? audioProperties;
                CAudioProperties? inputProperties;
                // Fan-in is chosen only when every track is compatible PCM and no usable track was
                // requested. For example, with four mono LPCM tracks, track -1 or 7 mixes all
                // four, while track 2 decodes only track 2.
                _isMultiTrackPcmUsed = IsMultiTrackPcmUsed(reader, out audioProperties) && (_track == -1 || _track >= _indexer.GetAudioMediaCount());
                if (_isMultiTrackPcmUsed) {

                    _fanIn = CreateFanInFilter();
                    // In fan-in mode, the first converter takes the fan-in's combined output
                    // format instead of a single track's format.
                    inputProperties = _fanIn != null ? _fanIn.GetOutputProperties() : new CAudioProperties();

                    List<int> sampleCounts = new List<int>();
                    List<long> durations = new List<long>();
                    for (int track = 0; track < _indexer.GetAudioMediaCount(); ++track) {
                        using (CAudioIndexer indexer = _indexer.GetAudioIndexer(track))
                        {
                            sampleCounts.Add(indexer.GetSampleCount());
                        }
                    }
                    // In fan-in mode, track 0's indexer is what sendDuration uses for the reported
                    // length.
                    _audioIndexer = _indexer.GetAudioIndexer(0);
                }
                else {

                    // Replacing -1 with 0 here also means the selectedChannels filter below
                    // applies in single-track mode.
                    if (_track == -1) {
                        _track = 0;
                        Console.WriteLine("auto-select track 0");
                    }
                    _audioDecompressor = CreateDecompressor(_track);
                    // CreateDecompressor returns null when no valid component exists for the
                    // track. In that case the raw track properties feed the float converter
                    // directly.
                    inputProperties = _audioDecompressor == null ? _indexer.GetAudioProperties(_track) : _audioDecompressor.GetOutputMedia();
                    _audioIndexer = _indexer.GetAudioIndexer(_track);
                }
                if (inputProperties == null)
                    throw new Exception($"couldn't get properties for audio track {_track}");
                // The copy is what the float converter receives. The original properties object is
                // released immediately.
                using (CAudioProperties props = new CAudioProperties(inputProperties)) {
                    inputProperties.Dispose();
                    // it might seem odd that we make this floating point, but we need to compare
                    // the different channels from source (int or float) with mix (always float)
                    // to see if the channel layouts match.
                    _audioFormatF32LConverter = CAudioConverterInventory.CreateInstance(FilterType.AudioFormatConverter) ?? throw new Obratia.Glimpse.Core.CreationException();
                    Obratia.Glimpse.Core.ResultEx.Check(_audioFormatF32LConverter.AddInputMedia(props));
                    _audioFormatF32LConverter.SetOutputFormat(AudioFormat.Float32L);
                    Obratia.Glimpse.Core.ResultEx.Check(_audioFormatF32LConverter.Begin());
                    using (CAudioProperties ? formatConverterProperties = _audioFormatF32LConverter.GetOutputProperties()) {
                        _audioMixerConverter = CAudioConverterInventory.CreateInstance(FilterType.AudioMixConverter) ?? throw new Obratia.Glimpse.Core.CreationException();
                        Obratia.Glimpse.Core.ResultEx.Check(_audioMixerConverter.AddInputMedia(formatConverterProperties));
                        // The matrix holds two entries per input channel, and entry 2i is the
                        // weight of input channel i. For a 6-channel source it starts as 12
                        // entries: 1,0,1,0 and so on. With selectedChannels {0,1}, entries 4, 6, 8
                        // and 10 are then zeroed, leaving only channels 0 and 1 in the mix.
                        CVariantArray mixMatrix = new CVariantArray(formatConverterProperties.GetChannels() * 2);
                        for (int i = 0; i < mixMatrix.GetCount(); i += 2) {
                            mixMatrix.Set(i, new CVariant(1.0f));
                            mixMatrix.Set(i + 1, new CVariant(0.0f));
                        }
                        // Selected indexes at or beyond the channel count never match any channel.
                        // If none of the selected indexes is in range, every weight ends up zero.
                        if (_track != -1 && selectedChannels != null && selectedChannels.Any()) {
                            for (int i = 0; i < formatConverterProperties.GetChannels(); ++i) {
                                if (!selectedChannels.Contains(i))
                                    mixMatrix.Set(i * 2, new CVariant(0.0f));
                            }
                        }
                        else if (_track == -1) {
                            Console.Write("auto-select channels: ");
                            for (int i = 0; i < formatConverterProperties.GetChannels(); ++i)
                                Console.Write($"{i}, ");
                            Console.WriteLine();
                        }
                        _audioMixerConverter.SetProperty(CodeBookProperty.AudioMixConverter.MixMatrix, mixMatrix);
                        // mixer channel layout for output is mono. mixer channel layout for input is 0
                        _audioMixerConverter.SetProperty(CodeBookProperty.AudioMixConverter.ChannelLayout, 0);
                        _audioMixerConverter.SetProperty(CodeBookProperty.AudioMixConverter.NormalizeMatrix, true);
                        _audioMixerConverter.SetOutputFormat(AudioFormat.Float32L);
                        Obratia.Glimpse.Core.ResultEx.Check(_audioMixerConverter.Begin());

                        using (CAudioProperties? mixProperties = _audioMixerConverter.GetOutputProperties()) {

                            _audioFormatI16LConverter = CAudioConverterInventory.CreateInstance(FilterType.AudioFormatConverter) ?? throw new Obratia.Glimpse.Core.CreationException();
                            Obratia.Glimpse.Core.ResultEx.Check(_audioFormatI16LConverter.AddInputMedia(mixProperties));
                            _audioFormatI16LConverter.SetOutputFormat(AudioFormat.Int16L);
                            Obratia.Glimpse.Core.ResultEx.Check(_audioFormatI16LConverter.Begin());

                            using (CAudioProperties? convertProperties = _audioFormatI16LConverter.GetOutputProperties()) {
                                _sampleRateConverter = CAudioConverterInventory.CreateInstance(FilterType.SampleRateConverter) ?? throw new Obratia.Glimpse.Core.CreationException();
                                Obratia.Glimpse.Core.ResultEx.Check(_sampleRateConverter.AddInputMedia(convertProperties));
                                // This rate must match the 16000 passed to recognizer.Init, since
                                // the recognizer receives this filter's output bytes directly.
                                _sampleRateConverter.SetProperty(CodeBookProperty.SampleRateConverter.SampleRate, 16000);
                                Obratia.Glimpse.Core.ResultEx.Check(_sampleRateConverter.Begin());

                                sendDuration();
                            }
                        }
                    }
                }
            }
        }
        // Reports the length in seconds, for example 90500 ms becomes 90.5. The method runs again
        // after every recognized chunk, so the parent receives repeated duration updates. Any
        // exception while reading the duration is ignored so it never interrupts decoding.
        async Task sendDuration() {
            try { 
                await WriteObject(writer, new {
                    duration = (float)_audioIndexer.GetDurationInMilliseconds() / 1000
                });
            }
            catch (Exception)
            {
            }
        }

        // Runs in one of two modes. In single-track mode it fetches samples by index from the
        // track's indexer and reads their payload from the container. In fan-in mode it feeds one
        // sample per track into the fan-in filter until that filter yields a combined sample.
        // Either way, every sample goes to decompressAudio, and a null sample flushes the chain
        // and ends the loop.
        async Task decodeAudio(CancellationToken cancellationToken) {
            using CAudioIndexer? audioIndexer = _indexer.GetAudioIndexer(_track);
            using (CContainerReader reader = _indexer.GetContainerReader())
            using (CIndexerTraverser traverser = CreateIndexTraverser(0.0, false)) {
                CAudioSample? sample = null;
                int frame = 0;
                bool fanInEnded = false;
                while (true) {
                    // Immediately check for and throw cancellations or failures.
                    if (cancellationToken.IsCancellationRequested)
                        cancellationToken.ThrowIfCancellationRequested();
                    if (!_isMultiTrackPcmUsed) {
                        // Otherwise, if we don't have enough samples, either wait for the indexer to complete or wait for it to load
                        // enough samples to allow us to grab at least one.
                        while (frame >= audioIndexer.GetSampleCount()) {
                            if (audioIndexer.IsComplete())
                                break;
                            audioIndexer.WaitForSample();
                        }
                        // Mimicking the C++ code: ignore GetSample result
                        audioIndexer.GetSample(frame++, out sample);
                        if (sample != null) {
                            // Fills the sample's payload from the container for the chosen track.
                            reader.ReadAudioData(_track, sample);
                        }
                    }
                    else {
                        // Tries to take a ready combined sample from the fan-in first. Only if
                        // none is pending does it feed one sample from every track and try again.
                        // When any track returns null, no more input is fed and the fan-in's
                        // remaining output is read first; then sample stays null to flush the chain.
                        bool fifoEmpty = false;
                        while (!fifoEmpty) {
                            if (_fanIn == null)
                                break;
                            _fanIn.ReadSample(0, out sample);
                            if (sample != null || fanInEnded)
                                break;
                            for (int track = 0; track < _indexer.GetAudioMediaCount(); ++track) {
                                CAudioSample? audioSample;
                                traverser.ReadAudioSample(track, out audioSample);
                                frame++;
                                if (audioSample == null)
                                    fifoEmpty = true;
                                // A track's null sample is still written, so the fan-in also sees
                                // which inputs have ended.
                                _fanIn.WriteSample(track, audioSample);
                                audioSample?.Dispose();
                            }
                            if (fifoEmpty) {
                                fanInEnded = true;
                                _fanIn.ReadSample(0, out sample);
                            }
                        }
                    }
                    // Every sample goes through this call, including the final null, which is what
                    // makes each later stage flush.
                    await decompressAudio(sample);

                    if (sample == null)
                        break;

                    // Release this early, since it holds a lock.
                    sample.Dispose();

                }
            }
        }
        // The last stage of the chain. It writes one int16 sample to the resampler and reads out
        // every 16 kHz chunk the resampler produces. Each chunk is locked read-only, copied into a
        // managed byte array and given to the recognizer. The partial result, if any, and the
        // duration are then sent. A null input is written through to the resampler so it releases
        // its remaining output.
        async Task transcribe(CAudioSample sample) {
            Obratia.Glimpse.Core.ResultEx.Check(_sampleRateConverter.WriteSample(0, sample));
            while (true) {
                CAudioSample? mixedSample;
                Obratia.Glimpse.Core.ResultEx.Check(_sampleRateConverter.ReadSample(out mixedSample));
                if (mixedSample == null)
                    break;
                CLockedDataReference lockedDataReference = mixedSample.GetLockedDataReference();
                lockedDataReference.Lock(CDataReference.ReadOnly);
                IntPtr data = lockedDataReference.GetData();

                // The recognizer receives 16-bit mono audio at 16000 Hz. A null return means there
                // is no new text, and sendResult then only resets the timer.
                string? result = recognizer?.ProcessAudio(BufferToBinary(data, lockedDataReference.GetLength()));
                await sendResult(result);
                await sendDuration();

                // Release it before releasing the sample, since the sample will call _Release.
                lockedDataReference.Dispose();
                mixedSample.Dispose();
                mixedSample = null;
            }
        }
        // Same pattern as the other stages: write one sample, then read until the filter returns
        // null. Each output goes to transcribe and is disposed after transcribe returns. A null
        // input makes this stage pass a single null onward so the resampler flushes too.
        async Task convertToInt16L(CAudioSample sample) {
            Obratia.Glimpse.Core.ResultEx.Check(_audioFormatI16LConverter.WriteSample(0, sample));
            while (true) {
                CAudioSample? convertedSample;
                Obratia.Glimpse.Core.ResultEx.Check(_audioFormatI16LConverter.ReadSample(out convertedSample));
                if (convertedSample == null) {
                    // If the incoming sample was not NULL, the filter is trying to tell us more data is required.
                    // otherwise, it is flushing itself because EOF was signalled.
                    if (sample != null)
                        break;
                    await transcribe(null);
                    break;
                }
                await transcribe(convertedSample);

                convertedSample.Dispose();
                convertedSample = null;
            }
        }
        // Mixes the float channels down to mono using the matrix from OpenVideo, then hands each
        // mixed sample to the int16 stage. The final null is forwarded once, after this filter has
        // been drained.
        async Task mixConvertersIfNecessary(CAudioSample sample) {
            Obratia.Glimpse.Core.ResultEx.Check(_audioMixerConverter.WriteSample(0, sample));
            while (true) {
                CAudioSample? mixedSample;
                Obratia.Glimpse.Core.ResultEx.Check(_audioMixerConverter.ReadSample(out mixedSample));
                if (mixedSample == null) {
                    // If the incoming sample was not NULL, the filter is trying to tell us more data is required.
                    // otherwise, it is flushing itself because EOF was signalled.
                    if (sample != null)
                        break;

                    await convertToInt16L(null);
                    break;
                }

                await convertToInt16L(mixedSample);

                mixedSample.Dispose();
                mixedSample = null;
            }
        }
        // Converts decoder or fan-in output to 32-bit float so the mixer always receives one
        // format. Each result goes to the mixer and is disposed afterwards; a null input is
        // forwarded once as the flush.
        async Task convertToFLT32LIfNecessary(CAudioSample sample) {
            Obratia.Glimpse.Core.ResultEx.Check(_audioFormatF32LConverter.WriteSample(0, sample));
            while (true) {
                CAudioSample? convertedSample;
                Obratia.Glimpse.Core.ResultEx.Check(_audioFormatF32LConverter.ReadSample(out convertedSample));
                if (convertedSample == null) {
                    // If the incoming sample was not NULL, the filter is trying to tell us more data is required.
                    // otherwise, it is flushing itself because EOF was signalled.
                    if (sample != null)
                        break;

                    await mixConvertersIfNecessary(null);
                    break;
                }

                await mixConvertersIfNecessary(convertedSample);

                convertedSample.Dispose();
                convertedSample = null;
            }
        }
        // The entry point of the chain. With a decompressor, each compressed sample may yield zero
        // or more decoded samples, and each one is handed to the float stage. Without one, for
        // example in fan-in mode, the sample is passed on unchanged.
        async Task decompressAudio(CAudioSample? sample) {
            if (_audioDecompressor != null) {
                Obratia.Glimpse.Core.ResultEx.Check(_audioDecompressor.WriteSample(sample));
                while (true) {
                    CAudioSample? decompressedSample;
                    _audioDecompressor.ReadSample(out decompressedSample);
                    if (decompressedSample == null) {
                        // If the incoming sample was not NULL, the filter is trying to tell us more data is required.
                        // otherwise, it is flushing itself because end-of-file was signalled.
                        if (sample != null)
                            break;

                        await convertToFLT32LIfNecessary(null);
                        break;
                    }

                    await convertToFLT32LIfNecessary(decompressedSample);

                    decompressedSample.Dispose();
                    decompressedSample = null;
                }
            } else {
                // No decompression required; just pass on the sample.
                await convertToFLT32LIfNecessary(sample);
            }
        }
        /*
         * Tear down the audio pipeline.
         */
        void closeAudioPipeline() {
            // Each filter that was created is ended before it is disposed. Filters that were never
            // created are still null and are skipped.
            _audioIndexer?.Dispose();

            // Stop and free each filter, if it was allocated.
            if (_sampleRateConverter != null)
                Obratia.Glimpse.Core.ResultEx.Check(_sampleRateConverter.End());
            _sampleRateConverter?.Dispose();

            if (_audioFormatF32LConverter != null)
                Obratia.Glimpse.Core.ResultEx.Check(_audioFormatF32LConverter.End());
            _audioFormatF32LConverter?.Dispose();

            if (_audioFormatI16LConverter != null)
                Obratia.Glimpse.Core.ResultEx.Check(_audioFormatI16LConverter.End());
            _audioFormatI16LConverter?.Dispose();

            if (_audioMixerConverter != null)
                Obratia.Glimpse.Core.ResultEx.Check(_audioMixerConverter.End());
            _audioMixerConverter?.Dispose();

            if (_audioDecompressor != null)
                Obratia.Glimpse.Core.ResultEx.Check(_audioDecompressor.End());
            _audioDecompressor?.Dispose();

            if (_fanIn != null)
                Obratia.Glimpse.Core.ResultEx.Check(_fanIn.End());
            _fanIn?.Dispose();
        }
        /*
         * Uses the video file's audio mapping properties to create a fan-in filter.
         * This fan-in filter is set up so we can mix three tracks of mono audio and one track of stereo audio (each
         * pair of consecutive colors represents a track):
         *
         * [ red ][ red ][ green ][ blue ][ yellow ]
         *
         * into a stream that looks like:
         *
         * [ red ][ green ][ blue ][ yellow ]
         *
         * (If we wanted to mix two stereo mixes and a 5.1 mix, we would have separate maps:
         *  [ 2 x stereo ] [ 1 x 5.1 mix ]:
         *
         * [ red ][ green ][ blue ][ blue ][ blue ][ blue ][ blue ][ blue ] and
         * [ brown ][ brown ][ yellow][ yellow ][ purple ][ purple ][ purple ][ purple ]
         *
         * into a stream that looks like:
         *
         * [ red ][ brown ][ green ][ yellow ][ blue ][ purple ]
         *
         * The output stream has the same sample rate and sample format as the source tracks, but the track and
         * channel maps are overridden.
         */
        CAudioFanInConverter? CreateFanInFilter() {
            // Works in two passes over the tracks. The first pass adds every track as an input and
            // totals their channels. The second pass builds one map entry per output channel,
            // naming its source track and channel. For example, tracks with 1, 1 and 2 channels
            // give 4 entries: (0,0), (1,0), (2,0), (2,1). Track 0's format serves for all tracks,
            // because IsMultiTrackPcmUsed already required matching formats and rates.
            int trackCount = _indexer.GetAudioMediaCount();
            // Create a new fan-in filter from inventory.
            CAudioFanInConverter? filter = CAudioFanInConverterInventory.CreateInstance(FilterType.AudioChannelMapConverter);
            // Set up the output stream format to use the same format as the first stream.
            using (CAudioProperties audioProps = _indexer.GetAudioProperties(0)) {
                filter.SetOutputFormat(audioProps.GetFormat());
                // channelCount first accumulates the total channel count, which sizes the map. It
                // is then reset to 0 and reused as the write position.
                int channelCount = 0;
                for (int track = 0; track < trackCount; ++track) {
                    using (CAudioProperties inputProperties = _indexer.GetAudioProperties(track)) {
                        channelCount += inputProperties.GetChannels();
                        // Add each input to the fan-in filter.
                        filter.AddInputMedia(inputProperties);
                    }
                }

                // Now build our channel map. The location in the array is the final mapping channel index.
                using CVariantArray channelMap = new CVariantArray(channelCount);
                channelCount = 0;
                for (int track = 0; track < trackCount; ++track) {
                    using (CAudioProperties inputProperties = _indexer.GetAudioProperties(track)) {
                        // Go through each channel of each track, mapping it to the output stream's channel map.
                        for (int channel = 0; channel < inputProperties.GetChannels(); ++channel) {
                            // Each map entry is a property set holding the source track and
                            // channel index, wrapped in a variant.
                            using (CProperties? outerProps = new CProperties()) {
                                using (CVariant entry = new CVariant(outerProps)) {
                                    outerProps.SetProperty(CodeBookProperty.AudioChannelMapConverter.Track, track);
                                    outerProps.SetProperty(CodeBookProperty.AudioChannelMapConverter.ChannelIndex, channel);
                                    channelMap.Set(channelCount++, entry);
                                }
                            }
                        }
                    }
                }
                // Set the fan-in filter's channel map to our calculated layout.
                filter.SetProperty(CodeBookProperty.AudioChannelMapConverter.Channels, channelMap);
                // Start up the filter.
                Obratia.Glimpse.Core.ResultEx.Check(filter.Begin());
                return filter;
            }
        }
        /*
         * Creates an audio decompressor for the specified track in our input properties. If no decompressor is
         * needed, we return nil. Otherwise, we attempt to use our cached value first and create a new decompressor.
         */
        CAudioDecompressor? CreateDecompressor(int track) {
            // On the first request for a track, it takes the first component that reports it can
            // decode that track's properties, and caches the component's type. Later requests
            // create an instance of the cached type directly. It returns null when no component is
            // valid. The track properties are disposed in every case.
            CAudioDecompressor? decompressor;
            CAudioProperties? trackProperties = _indexer.GetAudioProperties(track);
            try {
                lock (_audioDecompressorTypes) {
                    // See if we have a known type for this track. If that type is no longer able to decode the format,
                    // then we need to look up components again.
                    uint type;
                    if (!_audioDecompressorTypes.TryGetValue(track, out type)) {
                        // If we don't already know the type, try to find the first decompressor that can decode the stream.
                        using (CAudioDecompressorList inventory = CAudioDecompressorFilterInventory.GetValidComponents(trackProperties)) {
                            decompressor = inventory?.GetFirst();
                            // Cache the type if we have a decompressor that can decode, since we can reuse that for future decompressors.
                            if (decompressor != null)
                                _audioDecompressorTypes[track] = decompressor.GetCObjectType();
                        }
                    }
                    else {
                        // If we do know the type, it means that the decompressor will be those properties.
                        decompressor = CAudioDecompressorInventory.CreateInstance(type);
                    }
                }
                decompressor?.SetInputProperties(trackProperties);
                if (decompressor != null) {
                    decompressor.Begin();
                }
                return decompressor;
            }
            finally {
                if (trackProperties != null)
                    trackProperties.Dispose();
            }
        }
        /*
         * Helper to create an indexer for our audio playback.
         */
        CIndexerTraverser CreateIndexTraverser(double position, bool precharge) {
            // The Audio flag is always set; AudioPrecharge is added only when precharge is true.
            // Seeking the indexer to the position produces the traverser, and a missing traverser
            // throws.
            int traversalFlags = CIndexerTraverser.Audio;
            if (precharge)
                traversalFlags |= CIndexerTraverser.AudioPrecharge;

            CIndexerTraverser traverser;
            _indexer.Seek(position, traversalFlags, out traverser);
            return traverser ?? throw new Exception("Should get traverser");
        }
        /*
         * First thing is to set up a video file and open all components.
         */
        int returnCode = 0;
        // A fresh source is created before the cancel reader starts, so the reader and the decode
        // loop share this one.
        cancellationTokenSource = new CancellationTokenSource();
        _indexer = null;
        _isMultiTrackPcmUsed = false;

        recognizer = new Obratia.Stanza.AtsRunner.Recognizer();
        try { 
            // The recognizer is told 16000 Hz, matching the resampler's output rate. It also
            // receives the expected script and the language from the job.
            recognizer.Init(16000, (string)input.script, (string)input.language);
        }
        catch(Exception e) {
            await WriteObject(writer, new {
                status = "failed",
                error = e
            });
            await Console.Error.WriteLineAsync(e.StackTrace);
            return 2;
        }
        try {
            OpenVideo();
        }
        catch (Exception e) {
            await WriteObject(writer, new {
                status = "failed",
                error = e
            });
            await Console.Error.WriteLineAsync(e.StackTrace);
            return 3;
        }
        /*
         * If transcription doesn't return anything after this time period,
         * the parent process will treat it as a timeout.
         */
        _timer = new System.Timers.Timer(1000 * 30 * 60);
        _timer.Elapsed += OnTimeout;
        _timer.Start();
        Exception? caughtException = null;
        try
        {
            // The cancel reader is started but not awaited, so Main moves straight on to decoding
            // while the reader listens on the socket.
            cancellationTask(cancellationTokenSource);
            await decodeAudio(cancellationTokenSource.Token);
        }
        catch (OperationCanceledException e) {
            caughtException = e;
            returnCode = 1;
        }
        catch (Exception e) {
            caughtException = e;
            returnCode = 2;
        }
        // Code 1 reports "cancelled" and returns 0. Code 2 reports the exception and returns 4.
        // Code 0 falls through to send the final result.
        switch(returnCode) {
            case 1: {
                await WriteObject(writer, new {
                    status = "cancelled"
                });
                return 0;
            }
            case 2: {
                await WriteObject(writer, new {
                    status = "failed",
                    error = caughtException
                });
                await Console.Error.WriteLineAsync(caughtException?.StackTrace);
                return 4;
            }
            default:
                break;
        }
        /*
         * Finish up the session timing and closing audio pipeline elements
         */
        await sendResult(recognizer.GetFinalResult());
        _timer.Stop();
        await WriteObject(writer, new {
            status = "completed"
        });
        return 0;
    }
    /// <summary>
    /// Reads one line and parses it with Json.NET into a dynamic object. At end of stream, or on
    /// any parse error, it returns null.
    /// </summary>
    static async Task<dynamic?> ReadObject(StreamReader reader) {
        try {
            var line = await reader.ReadLineAsync();
            return line == null ? null : JsonConvert.DeserializeObject(line);
        }
        catch(Exception) {
            return null;
        }
    }
    /// <summary>
    /// Serializes the object, anonymous types included, as one JSON line and flushes at once so the
    /// parent sees each message immediately. Any failure to serialize or write ends the process
    /// with exit code 1.
    /// </summary>
    static readonly SemaphoreSlim writeLock = new SemaphoreSlim(1, 1);

    static async Task WriteObject(StreamWriter writer, dynamic? obj) {
        await writeLock.WaitAsync();
        try {
            string s = JsonConvert.SerializeObject(obj);
            await writer.WriteLineAsync(s);
            await writer.FlushAsync();
        }
        catch(Exception) {
            Environment.Exit(1);
        }
        finally {
            writeLock.Release();
        }
    }
    /// <summary>
    /// Copies length bytes from unmanaged memory into a new managed array, so the data stays usable
    /// after the lock on the source buffer is released. The pointer must be valid for length bytes.
    /// </summary>
    static unsafe byte[] BufferToBinary(IntPtr dataPtr, int length) {
        ReadOnlySpan<byte> span = new ReadOnlySpan<byte>(dataPtr.ToPointer(), length);
        return span.ToArray();
    }
    /// <summary>
    /// Returns true only when there are at least two audio tracks, track 0 is LPCM, and every track
    /// has exactly track 0's format and sample rate. It also builds combined properties with the
    /// channel labels of all tracks in order. For example, three mono tracks and one stereo track
    /// at 48 kHz give true and 5 combined channels.
    /// </summary>
    static bool IsMultiTrackPcmUsed(CContainerReader reader, out CAudioProperties? audioProperties) {
        audioProperties = null;
        int trackCount = reader.GetAudioMediaCount();
        // If there's only 1 track, we obviously don't need to fan this guy in.
        if (trackCount <= 1)
            return false;
        // If we're in an audio stream, the first one is audio, and it's in E_AUDIO_FORMAT_LPCM:
        using (CAudioProperties trackProperties = reader.GetAudioProperties(0)) {
            if (!AudioFormat.IsFormat(trackProperties.GetFormat(), AudioFormat.LPCM))
                return false;

            CAudioProperties mixedProperties = new CAudioProperties(trackProperties);
            try {
                // Then we loop through all the audio properties until we hit a non-PCM audio stream.
                int channelCount = 0;
                for (int track = 0; track < trackCount; ++track) {
                    using (CAudioProperties audioProps = reader.GetAudioProperties(track)) {
                        // We can't fan these in if the formats don't match.
                        if (audioProps.GetFormat() != trackProperties.GetFormat() || audioProps.GetSampleRate() != trackProperties.GetSampleRate())
                            return false;

                        for (int ch = 0; ch < audioProps.GetChannels(); ++ch) {
                            // channelCount runs across all tracks, so each track's labels follow
                            // those of the tracks before it.
                            mixedProperties.SetChannelLabel(channelCount++, audioProps.GetChannelLabel(ch));
                        }
                    }
                }
                mixedProperties.SetChannels(channelCount);
                audioProperties = CAudioProperties.Upcast(mixedProperties);
                // Since we're here, they're all PCM, and we need a fan-in.
                return true;
            }
            finally {
                // This mixed properties object will be uesd if we're here, but needs to be released either way.
                if (mixedProperties != null)
                    mixedProperties.Dispose();
            }
        }
    }
}
