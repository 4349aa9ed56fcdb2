using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Obratia.Dib;
using Obratia.Glimpse.Common;
using Obratia.Stanza.SttRunner;

public class DibModules
{
    static Object _lock = new Object();
    static bool _dibInitialized = false;

    public int[] selectedChannels;             /// Channels to select in multi-channel input. 0-based.
    public bool refineTiming;
    public bool dibStillIndexing;

    private int _track;                         /// Track to process in multi-channel input. 0-based.
    private string videoFile;

    Dictionary<int, uint> _audioDecompressorTypes;               /// C object type of the compatible AudioDecompressor filter for each track.

    private const int Mono = 0;                /// Dib channel layout enum for mono output.

    private uint wavFormat;                    /// Format of the WAV file to be generated.

    private CAudioConverter? _audioFormatF32LConverter = null;
    private CAudioConverter? _audioFormatF32LOutputConverter = null;
    private CAudioConverter? _audioFormatPcmOutputConverter = null;
    private CAudioConverter? _sampleRateConverter = null;
    private CAudioConverter? _audioMixerConverter = null;
    private CAudioDecompressor? _audioDecompressor = null;
    private CAudioFanInConverter? _fanIn = null;
    private bool _isMultiTrackPcmUsed = false;

    private int ReadTimeout;

    private const int SampleRate = 16000;       /// Required sample rate by the downstream speech recognizer, in hertz.

    private TrimmableStream _f32WavStream;
    private TrimmableStream _i16WavStream;

    public string VideoStartTc { get { return _videoStartTc; } }
    public double Duration { get { return _duration; } }

    private CContainerReader? _reader;          /// Dib input file reader object.
    private string? _videoStartTc;
    private double _duration = 0;
    private double? _markInTime;
    private double? _markOutTime;

    public DibModules(Configuration config, TrimmableStream f32WavStream, TrimmableStream i16WavStream, bool refineTime)
    {
        lock (_lock)
        {
            if (!_dibInitialized)
            {
                try
                {
                    // Initialize the Dib SDK for connection with VPEs
                    Obratia.Glimpse.Common.DibModel.FuzzyLumpkins();
                    Obratia.Glimpse.Common.DibModel.RestrictAccess();
                    Obratia.Glimpse.Common.DibModel.FixDelayLoad();

                    // And make sure we have available all the codecs and modules
                    Obratia.Dib.Module.PopulateInventories();

                    _dibInitialized = true;
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine($"{e.Message} {e.StackTrace} {e.InnerException}");
                    throw;
                }
            }
        }

        selectedChannels = config.selectedChannels ?? new int[1];
        refineTiming = refineTime;
        dibStillIndexing = true;

        _track = config.track ?? -1;
        videoFile = config.videoFile;

        _audioDecompressorTypes = new Dictionary<int, uint>();

        wavFormat = Obratia.Dib.AudioFormat.Float32L;

        _audioFormatF32LConverter = null;
        _audioFormatF32LOutputConverter = null;
        _audioFormatPcmOutputConverter = null;
        _sampleRateConverter = null;
        _audioMixerConverter = null;
        _audioDecompressor = null;
        _fanIn = null;
        _isMultiTrackPcmUsed = false;
        ReadTimeout = config.readTimeout != null ? config.readTimeout.Value*1000 : 30*1000;
        _f32WavStream = f32WavStream;
        _i16WavStream = i16WavStream;
        _markInTime = config.markInTime;
        _markOutTime = config.markOutTime;
    }

    public void ConfigureIndexer()
    {
        _reader = CContainerReader.Create(videoFile);
        if (_reader == null)
            throw new Obratia.Glimpse.Core.CreationException("couldn't create reader for '" + videoFile);

        Obratia.Glimpse.Core.ResultEx.Check(_reader.SetProperty(ContainerProperty.ContainerReader.ReadTimeout, ReadTimeout));

        Obratia.Glimpse.Core.ResultEx.Check(_reader.BeginIndex());

        CVariant? vTimeCode;
        Obratia.Glimpse.Core.ResultEx.Check(_reader.GetProperty(ContainerProperty.Container.TimeCode, out vTimeCode));
        if (vTimeCode != null)
        {
            using (var s = vTimeCode.ToString())
            {
                if (!CString.IsNullOrEmpty(s))
                {
                    string timeCode = s.GetChars();
                    using (var v = _reader.GetVideoProperties(0))
                    {
                        if (v != null)
                        {
                            double rate = v.GetMediaSampleRate().ToDouble();
                            _videoStartTc = $"{timeCode}@{rate:F2}";
                            Console.WriteLine($"video start timecode: {_videoStartTc}");
                        }
                    }
                }
            }
            vTimeCode.Dispose();
        }

        {
            // Check whether there are multiple LPCM tracks all with the same sample rate and format.  These comprise a multi-channel track
            // when evaluating a sequence flow
            CAudioProperties? multiTrackPcmProps;
            _isMultiTrackPcmUsed = IsMultiTrackPcm(_reader!, out multiTrackPcmProps) &&
                                   ((_track == -1) || (_track >= _reader!.GetAudioMediaCount()));
            if (_isMultiTrackPcmUsed)
            {
                _fanIn = GetAudioChannelMap();
            }

            // set up streaming audio convert to produce 16 kHz mono in 32-bit float PCM format
            // first normalize the input track to 32 bit float PCM format
            CAudioProperties? audioProps = null;
            if (_isMultiTrackPcmUsed)
            {
                audioProps = _fanIn!=null ? _fanIn.GetOutputProperties() : new CAudioProperties();
            }
            else
            {
                if (_track == -1)
                {
                    _track = 0;
                    Console.WriteLine("auto-select track 0");
                }
                _audioDecompressor = GetAudioDecompressor(_track);
                audioProps = _audioDecompressor!=null ? _audioDecompressor.GetOutputMedia() : _reader!.GetAudioProperties(_track);
            }
            if (audioProps == null)
                throw new Exception($"couldn't get properties for audio track {_track}");

            // NOTE: DIB will release the output properties of unencoded filter, hence clone it to keep it in use.
            // IProperties::Clone func didn't work in Dib pinvoke module. Hence new instance created to clone and assigned the input properties.
            using CAudioProperties trackProperties = new CAudioProperties(audioProps);
            audioProps.Dispose();

            // Configure the audio format converter
            _audioFormatF32LConverter = CAudioConverterInventory.CreateInstance(Obratia.Dib.FilterType.AudioFormatConverter);
            if (_audioFormatF32LConverter == null)
                throw new Obratia.Glimpse.Core.CreationException();

            Obratia.Glimpse.Core.ResultEx.Check(_audioFormatF32LConverter.AddInputMedia(trackProperties));

            _audioFormatF32LConverter.SetProperty(Obratia.Dib.CodeBookProperty.MediaFilter.OutputFormat, Obratia.Dib.AudioFormat.Float32L);
            Obratia.Glimpse.Core.ResultEx.Check(_audioFormatF32LConverter.Begin());

            using CAudioProperties outputProperties = (CAudioProperties)_audioFormatF32LConverter.GetOutputProperties()!;

            // Configure the audio channel mixer
            _audioMixerConverter = CAudioConverterInventory.CreateInstance(Obratia.Dib.FilterType.AudioMixConverter);
            if (_audioMixerConverter == null)
                throw new Obratia.Glimpse.Core.CreationException();

            Obratia.Glimpse.Core.ResultEx.Check(_audioMixerConverter.AddInputMedia(outputProperties));

            // Create the audio mixing matrix with one column per channel in the source media to be mixed to one 
            var mixMatrix = new CVariantArray(outputProperties.GetChannels()*2);
            for (int i = 0; i < mixMatrix.GetCount(); i+=2)
            {
                mixMatrix.Set(i, new CVariant(1.0f));   // left
                mixMatrix.Set(i+1, new CVariant(0.0f)); // right
            }
            if ((_track != -1)
                && selectedChannels!=null
                && selectedChannels.Any())
            {
                // if user gave selection list, mixdown only those channels
                for (int i=0;i<outputProperties.GetChannels();i++)
                {
                    if (!selectedChannels.Contains(i))
                    {
                        mixMatrix.Set(i*2, new CVariant(0.0f));
                    }
                }
            }
            else if (_track == -1)
            {
                Console.Write("auto-select channels: ");
                for (int i=0;i<outputProperties.GetChannels();i++)
                {
                    Console.Write($"{i}, ");
                }
                Console.WriteLine();
            }
            _audioMixerConverter.SetProperty(Obratia.Dib.CodeBookProperty.AudioMixConverter.MixMatrix, mixMatrix);
            _audioMixerConverter.SetProperty(Obratia.Dib.CodeBookProperty.AudioMixConverter.ChannelLayout, Mono);
            _audioMixerConverter.SetProperty(Obratia.Dib.CodeBookProperty.AudioMixConverter.NormalizeMatrix, true);

            _audioMixerConverter.SetProperty(Obratia.Dib.CodeBookProperty.MediaFilter.OutputFormat, Obratia.Dib.AudioFormat.Float32L);
            Obratia.Glimpse.Core.ResultEx.Check(_audioMixerConverter.Begin());

            using CAudioProperties mixerOutputProperties = (CAudioProperties)_audioMixerConverter.GetOutputProperties()!;

            // Configure the 32-bit to wav-format-specific audio format converter
            _audioFormatF32LOutputConverter = CAudioConverterInventory.CreateInstance(Obratia.Dib.FilterType.AudioFormatConverter);
            if (_audioFormatF32LOutputConverter == null)
                throw new Obratia.Glimpse.Core.CreationException();

            Obratia.Glimpse.Core.ResultEx.Check(_audioFormatF32LOutputConverter.AddInputMedia(mixerOutputProperties));

            _audioFormatF32LOutputConverter.SetProperty(Obratia.Dib.CodeBookProperty.MediaFilter.OutputFormat, wavFormat);
            Obratia.Glimpse.Core.ResultEx.Check(_audioFormatF32LOutputConverter.Begin());

            using CAudioProperties formatOutputProperties = (CAudioProperties)_audioFormatF32LOutputConverter.GetOutputProperties()!;

            // Configure the sample rate converter
            _sampleRateConverter = CAudioConverterInventory.CreateInstance(Obratia.Dib.FilterType.SampleRateConverter);
            if (_sampleRateConverter == null)
                throw new Obratia.Glimpse.Core.CreationException();

            Obratia.Glimpse.Core.ResultEx.Check(_sampleRateConverter.AddInputMedia(formatOutputProperties));

            _sampleRateConverter.SetProperty(Obratia.Dib.CodeBookProperty.SampleRateConverter.SampleRate, SampleRate);

            Obratia.Glimpse.Core.ResultEx.Check(_sampleRateConverter.Begin());

            using CAudioProperties sampleRateOutputProperties = (CAudioProperties)_sampleRateConverter.GetOutputProperties()!;

            // There's an inconsistency among speech recognizers: some expect floating point wavs; some PCM.
            // This creates a 2nd path in the pipeline producing 16-bit PCM, used when timing is to be refined.
            if (refineTiming)
            {
                // Configure the audio pcm_s16le format converter
                _audioFormatPcmOutputConverter = CAudioConverterInventory.CreateInstance(Obratia.Dib.FilterType.AudioFormatConverter);
                if (_audioFormatPcmOutputConverter == null)
                    throw new Obratia.Glimpse.Core.CreationException();

                Obratia.Glimpse.Core.ResultEx.Check(_audioFormatPcmOutputConverter.AddInputMedia(sampleRateOutputProperties));

                _audioFormatPcmOutputConverter.SetProperty(Obratia.Dib.CodeBookProperty.MediaFilter.OutputFormat, Obratia.Dib.AudioFormat.Int16L);
                Obratia.Glimpse.Core.ResultEx.Check(_audioFormatPcmOutputConverter.Begin());
            }
        }
    }

    /// <summary>
    /// Read input file samples; convert them to floating 32- and 16-bit PCM formats; and dispatch them to the given streams.
    /// Terminate at the end of the input or when the cancellation token is signalled. 
    /// </summary>
    /// <param name="cancellationToken">Cancellation token to terminate this investigation</param>
    public async Task Index(CancellationToken cancellationToken)
    {
        if (_reader==null)
            throw new ArgumentNullException();

        await Task.Run(async () =>
            {
                CAudioSample? sample = null;
                long time = 0;
                bool isEOF = false;
                try
                {
                while (true)
                {
                    if (cancellationToken.IsCancellationRequested)
                        cancellationToken.ThrowIfCancellationRequested();

                    _reader.WaitForMedia(1000);
                    // get duration
                    float durationInSec = _reader.GetDurationInMilliseconds() / 1000f;
                    if (durationInSec > _duration)
                    {
                        _duration = durationInSec;
                        // invoke callback
                        if (_durationCallback != null)
                        {
                            _durationCallback(durationInSec);
                        }
                    }

                    for (int i = 0; i < _reader.GetVideoMediaCount(); i++)
                        while (_reader.IsVideoReady(i))
                        {
                            CVideoSample? s;
                            Obratia.Glimpse.Core.ResultEx.Check(_reader.ReadVideoSample(i, out s));
                            if (s == null)
                                break;
                            s?.Dispose();
                        }

                    for (int i = 0; i < _reader.GetSubtitleMediaCount(); i++)
                        while (_reader.IsSubtitleReady(i))
                        {
                            CSubtitleSample? s;
                            Obratia.Glimpse.Core.ResultEx.Check(_reader.ReadSubtitleSample(i, out s));
                            if (s == null)
                                break;
                            s?.Dispose();
                        }

                    var valid = true;
                    // read, timestamp range-check and dispatch audio samples
                    if (!_isMultiTrackPcmUsed)
                    {
                        valid = TrimAndReadSample(_track, ref time, true, out sample);

                        for (int i = 0; i < _reader.GetAudioMediaCount(); i++)
                        {
                            if (i == _track)
                                continue;
                            while (_reader.IsAudioReady(i))
                            {
                                CAudioSample? s;
                                Obratia.Glimpse.Core.ResultEx.Check(_reader.ReadAudioSample(i, out s));
                                if (s == null)
                                    break;
                                s?.Dispose();
                            }
                        }
                    }
                    else
                    {
                        // read a sample from each track and pump them into the PCM MUX
                        while (true)
                        {
                            valid = true;
                            if (_fanIn == null)
                                break;
                            Obratia.Glimpse.Core.ResultEx.Check(_fanIn.ReadSample(0, out sample));
                            if (sample != null || isEOF)
                                break;

                            long sampleStart = time;
                            for (int track = 0; track < _reader.GetAudioMediaCount(); track++)
                            {
                                CAudioSample? s;
                                long trackTime = sampleStart;
                                valid = TrimAndReadSample(track, ref trackTime, true, out s);
                                if (track == 0)
                                    time = trackTime;
                                if (s == null)
                                {
                                    isEOF = true;
                                }

                                if (valid)
                                    _fanIn.WriteSample(track, s);
                                s?.Dispose();
                            }
                        }
                    }

                    if (valid)
                    {
                        await ProcessIndexerSample(sample!);
                    }

                    // a null sample denotes the end of the input
                    sample?.Dispose();

                    if (sample == null)
                        break;
                }
                }
                finally
                {
                    try { Dispose(); } finally { dibStillIndexing = false; }
                }
                return;
            }
        );
    }

    /// <summary>
    /// Read an audio sample from the given track and trim it to the marked in/out range.
    /// </summary>
    /// <param name="track">Which audio track to use</param>
    /// <param name="time">Running time of the samples read so far, in the track's time scale.</param>
    /// <param name="incrementTime">are we the master track -- maintain running sample count.</param>
    /// <param name="sample">Reference to audio sample.</param>
    /// <returns>True if the sample is to be processed, or the end of the input was reached. False if the sample lies outside the marked range.</returns>
    private bool TrimAndReadSample(int track, ref long time, bool incrementTime, out CAudioSample? sample)
    {
        if (_reader == null)
            throw new Exception("_reader==null");

        Obratia.Glimpse.Core.ResultEx.Check(_reader.ReadAudioSample(track, out sample));
        if (sample == null)
            return (true);

        using (var audioProps = _reader.GetAudioProperties(track))
        {
            var startTime = (long)(((_markInTime??0) * audioProps!.GetTimeScale()) + 0.5);
            var endTime = (long)(((_markOutTime??Math.Max(_duration,86400d)) * audioProps!.GetTimeScale()) + 0.5);

            var sampleDur = sample!.GetCompositionDuration();

            var diffStart = startTime - time;
            var diffEnd = (time+sampleDur) - endTime;

            if (incrementTime)
                time += sampleDur;

            if (diffEnd>=sampleDur)
             {
                sample!.Dispose();
                sample = null;
                return (true);
            }

            if ((diffStart <=0)
                && (diffEnd <=0 ))
            {
                Obratia.Glimpse.Core.ResultEx.Check(_reader.ReadAudioData(track, sample!));
            }
            else if (
                     diffStart < sampleDur
                     && diffEnd < sampleDur)
            {
                // trim samples past start and end
                if (diffStart < 0)
                    diffStart = 0;
                if (diffEnd < 0)
                    diffEnd = 0;
                var range = new Obratia.Dib.Range32((int)diffStart!, (int)diffEnd!);
                Obratia.Glimpse.Core.ResultEx.Check(sample!.SetTrim(range));
                Obratia.Glimpse.Core.ResultEx.Check(_reader.ReadAudioData(track, sample!));
            }
            else
                return (false);
        }
        return (true);
    }

    /// <summary>
    /// Copy data buffer's content to managed memory.
    /// </summary>
    /// <param name="dataPtr">Pointer to buffer</param>
    /// <param name="length">Buffer's length</param>
    private unsafe byte[] ToMemory(IntPtr dataPtr, int length)
    {
        var span = new ReadOnlySpan<byte>(dataPtr.ToPointer(), length);
        return (span.ToArray());
    }

    /// <summary>
    /// Write given audio sample to the sample rate converter.
    /// Pass each 16 kHz output sample on for 16-bit conversion, then write it to the f32 WAV stream.
    /// </summary>
    private async Task ProcessFormattedSample(CAudioSample? sample)
    {
        if (_sampleRateConverter == null)
            throw new ArgumentNullException();

        Obratia.Glimpse.Core.ResultEx.Check(_sampleRateConverter.WriteSample(0, sample));

        while (true)
        {
            // Read a sample from the sample rate converter
            CAudioSample? convertedSample;
            Obratia.Glimpse.Core.ResultEx.Check(_sampleRateConverter.ReadSample(out convertedSample));
            if (convertedSample == null)
                break;

            await ProcessRateConvertedSample(convertedSample);

            using (CLockedDataReference lockRef = convertedSample.GetLockedDataReference())
            {
                IntPtr dataPtr = lockRef.GetData();
                var buffer = ToMemory(dataPtr, lockRef.GetLength());
                await _f32WavStream!.WriteAsync(buffer);

                // Tell the object system it can dispose of the new sample now. All its information has already been handled.
                convertedSample.Dispose();
            }
            convertedSample = null;
        }
    }

    /// <summary>
    /// Write given audio sample to i16 WAV file if enabled.
    /// </summary>
    private async Task ProcessRateConvertedSample(CAudioSample sample)
    {
        // HACK: Vosk (as well as Azure) do not recognize i32 WAVs. Some other recognizers do.  
        if (_audioFormatPcmOutputConverter != null)
        {
            Obratia.Glimpse.Core.ResultEx.Check(_audioFormatPcmOutputConverter.WriteSample(0, sample));

            while (true)
            {
                // Read a sample from the format converter
                CAudioSample? convertedSample;
                Obratia.Glimpse.Core.ResultEx.Check(_audioFormatPcmOutputConverter.ReadSample(out convertedSample));
                if (convertedSample == null)
                    break;

                using (CLockedDataReference lockRef = convertedSample.GetLockedDataReference())
                {
                    IntPtr dataPtr = lockRef.GetData();
                    var buffer = ToMemory(dataPtr, lockRef.GetLength());
                    await _i16WavStream!.WriteAsync(buffer);

                    // Tell the object system it can dispose of the new sample now. All its information has already been handled.
                    convertedSample.Dispose();
                }
                convertedSample = null;
            }
        }
    }

    /// <summary>
    /// Write given mono audio sample to the output format converter.
    /// Pass each converted sample on for sample rate conversion.
    /// A null sample flushes the converter.
    /// </summary>
    private async Task ProcessMixedSample(CAudioSample? sample)
    {
        if (_audioFormatF32LOutputConverter == null)
            throw new ArgumentNullException();

        Obratia.Glimpse.Core.ResultEx.Check(_audioFormatF32LOutputConverter.WriteSample(0, sample));

        while (true)
        {
            // Read a sample from the ATC filter
            CAudioSample? convertedSample;
            Obratia.Glimpse.Core.ResultEx.Check(_audioFormatF32LOutputConverter.ReadSample(out convertedSample));
            if (convertedSample == null)
            {
                if (sample == null)
                    await ProcessFormattedSample(null);
                break;
            }

            await ProcessFormattedSample(convertedSample);

            // Tell the object system it can dispose of the new sample now. All its information has already been handled.
            convertedSample.Dispose();
            convertedSample = null;
        }
    }

    /// <summary>
    /// Write given audio sample to the mixer object.
    /// Pass each mixed mono sample on for format conversion.
    /// A null sample flushes the mixer.
    /// </summary>
    private async Task ProcessConvertedSample(CAudioSample? sample)
    {
        if (_audioMixerConverter == null)
            throw new ArgumentNullException();

        Obratia.Glimpse.Core.ResultEx.Check(_audioMixerConverter.WriteSample(0, sample));

        while (true)
        {
            // Read a sample from the ATC filter
            CAudioSample? convertedSample;
            Obratia.Glimpse.Core.ResultEx.Check(_audioMixerConverter.ReadSample(out convertedSample));
            if (convertedSample == null)
            {
                if (sample == null)
                    await ProcessMixedSample(null);
                break;
            }

            await ProcessMixedSample(convertedSample);

            // Tell the object system it can dispose of the new sample now. All its information has already been handled.
            convertedSample.Dispose();
            convertedSample = null;
        }
    }

    /// <summary>
    /// Write specified audio sample to the 32-bit float format converter.
    /// Pass each converted sample on for mixing.
    /// A null sample flushes the converter.
    /// </summary>
    private async Task ProcessDecompressedSample(CAudioSample? sample)
    {
        if (_audioFormatF32LConverter == null)
            throw new ArgumentNullException();

        Obratia.Glimpse.Core.ResultEx.Check(_audioFormatF32LConverter.WriteSample(0, sample));

        while (true)
        {
            // Read a sample from the ATC filter
            CAudioSample? convertedSample;
            Obratia.Glimpse.Core.ResultEx.Check(_audioFormatF32LConverter.ReadSample(out convertedSample));
            if (convertedSample == null)
            {
                if (sample == null)
                    await ProcessConvertedSample(null);
                break;
            }

            await ProcessConvertedSample(convertedSample);

            // Tell the object system it can dispose of the new sample now. All its information has already been handled.
            convertedSample.Dispose();
            convertedSample = null;
        }
    }
    /// <summary>
    /// Write specified audio sample to the decompressor object, if any.
    /// Pass each decompressed sample on for format conversion.
    /// A null sample flushes the pipeline.
    /// </summary>
    /// <param name="sample">Reference to input audio sample</param>
    private async Task ProcessIndexerSample(CAudioSample? sample)
    {
        if (_audioDecompressor != null)
        {
            Obratia.Glimpse.Core.ResultEx.Check(_audioDecompressor.WriteSample(sample));

            while (true)
            {
                // Read a sample from the media decode filter
                CAudioSample? decompressedSample;
                Obratia.Glimpse.Core.ResultEx.Check(_audioDecompressor.ReadSample(out decompressedSample));
                if (decompressedSample == null)
                {
                    if (sample == null)
                        await ProcessDecompressedSample(null);
                    break;
                }

                await ProcessDecompressedSample(decompressedSample);

                // Tell the object system it can dispose of the new sample now. All its information has already been handled.
                decompressedSample.Dispose();
                decompressedSample = null;
            }
        }
        else
        {
            await ProcessDecompressedSample(sample);
        }
    }

    /// <summary>
    /// Terminate dib subsystem, flushing caches, etc.
    /// </summary>
    private void Dispose()
    {
        _reader?.EndIndex();
        _reader?.Dispose();

        if (_sampleRateConverter != null)
            Obratia.Glimpse.Core.ResultEx.Check(_sampleRateConverter.End());
        _sampleRateConverter?.Dispose();

        if (_audioFormatF32LConverter != null)
            Obratia.Glimpse.Core.ResultEx.Check(_audioFormatF32LConverter.End());
        _audioFormatF32LConverter?.Dispose();

        if (_audioFormatF32LOutputConverter != null)
            Obratia.Glimpse.Core.ResultEx.Check(_audioFormatF32LOutputConverter.End());
        _audioFormatF32LOutputConverter?.Dispose();

        if (_audioFormatPcmOutputConverter != null)
            Obratia.Glimpse.Core.ResultEx.Check(_audioFormatPcmOutputConverter.End());
        _audioFormatPcmOutputConverter?.Dispose();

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

    /// <summary>
    /// Check whether given file has 2 or more LPCM audio tracks with the same sample rate and format (these comprise a multichannel track.)
    /// If so, return the audio properties of the combined multichannel stream of those tracks.
    /// If not, return null.
    /// </summary>
    /// <param name="reader">Reference to opened media file</param>
    /// <returns>True if the file contains multiple LPCM tracks of the same format, false if not</returns>
    static private bool IsMultiTrackPcm(CContainerReader reader, out CAudioProperties? audioProperties)
    {
        audioProperties = null;
        var audioMediaCount = reader.GetAudioMediaCount();
        if (audioMediaCount <= 1)
            return false;

        using (var props = reader.GetAudioProperties(0))
        {
            if (AudioFormat.IsFormat(props!.GetFormat(), Obratia.Dib.AudioFormat.LPCM))
            {
                CAudioProperties multiProps = new CAudioProperties(props);
                // do other tracks conform to same raw format
                int channels;
                try
                {
                    channels = 0;
                    for (int i = 0; i < audioMediaCount; i++)
                    {
                        using (var p = reader.GetAudioProperties(i))
                        {
                            if ((p!.GetFormat() != props.GetFormat()) ||
                                (p.GetSampleRate() != props.GetSampleRate()))
                                return (false);
                                
                            for (int ch = 0; ch < p.GetChannels(); ch++)
                            {
                                multiProps.SetChannelLabel(channels++, p.GetChannelLabel(ch));
                            }
                        }
                    }
                    multiProps.SetChannels(channels);
                    audioProperties = CAudioProperties.Upcast(multiProps);
                    return (true);
                }
                finally
                {
                    multiProps?.Dispose();
                }
            }
        }
        return (false);
    }

    /// <summary>
    /// Create a channel map filter interleaving all the audio tracks and channels of the opened media file.
    /// </summary>
    /// <returns>The started channel map filter</returns>
    private CAudioFanInConverter? GetAudioChannelMap()
    {
        if (_reader == null)
            throw new ArgumentNullException();

        var audioMediaCount = _reader.GetAudioMediaCount();

        var c = CAudioFanInConverterInventory.CreateInstance(Obratia.Dib.FilterType.AudioChannelMapConverter);
        using (var p1 = _reader.GetAudioProperties(0))
        {
            c!.SetProperty(CodeBookProperty.MediaFilter.OutputFormat, p1!.GetFormat());

            // build input mapping on property values
            int channelCount = 0;
            for (int track = 0; track < audioMediaCount; track++)
            {
                using (var p = _reader.GetAudioProperties(track))
                {
                    channelCount += p!.GetChannels();
                    c.AddInputMedia(p);
                }
            }

            // build output mapping

            var channels = new CVariantArray(channelCount);
            try
            {
                channelCount = 0;
                for (int t = 0; t < audioMediaCount; t++)
                {
                    using (var p = _reader.GetAudioProperties(t))
                    {
                        for (int i = 0; i < p!.GetChannels(); i++)
                        {
                            using (var props = new CProperties())
                            {
                                using (var v = new CVariant(props))
                                {
                                    props?.SetProperty(CodeBookProperty.AudioChannelMapConverter.Track, t);
                                    props?.SetProperty(CodeBookProperty.AudioChannelMapConverter.ChannelIndex, i);
                                    channels?.Set(channelCount++, v);
                                }
                            }
                        }
                    }
                }
                c.SetProperty(CodeBookProperty.AudioChannelMapConverter.Channels, channels);
                Obratia.Glimpse.Core.ResultEx.Check(c.Begin());
                return(c);
            }
            finally
            {
                channels?.Dispose();
            }
        }
    }

    /// <summary>
    /// Retrieve an audio decoder-decompression filter object for the given track.  Keep a dictionary of track to AudioDecompressor codec used.
    /// </summary>
    /// <param name="track">track in container to get decompressor for</param>
    /// <returns>The started decompressor, or null if none is available for the track</returns>
    private CAudioDecompressor? GetAudioDecompressor(int track)
    {
        if (_reader == null)
            throw new ArgumentNullException();

        CAudioDecompressor? audioDecompressor;
        CAudioProperties? srcAudioProps = _reader.GetAudioProperties(track);

        try
        {
            lock (_audioDecompressorTypes)
            {
                uint oType;
                if (!_audioDecompressorTypes.TryGetValue(track, out oType))
                {
                    using (var listOfDecompressors = CAudioDecompressorFilterInventory.GetValidComponents(srcAudioProps))
                    {
                        audioDecompressor = listOfDecompressors?.GetFirst();
                        if (audioDecompressor != null)
                            _audioDecompressorTypes[track] = audioDecompressor.GetCObjectType();
                    }
                }
                else
                {
                    audioDecompressor = CAudioDecompressorInventory.CreateInstance(oType);
                }
            }

            audioDecompressor?.SetInputProperties(srcAudioProps!);
            audioDecompressor?.Begin();

            return (audioDecompressor);
        }
        finally
        {
            srcAudioProps?.Dispose();
        }
    }

    Action<double>? _durationCallback;
    public void SetDurationCallback(Action<double> action)
    {
        _durationCallback = action;
    }
}
