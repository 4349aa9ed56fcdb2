// Stand-in for Obratia.Glimpse.Core.Models: ManagerModel, IndexerWrapper, IndexerModel, reading media (a file, an http(s) address or a temp copy of a blob) through the Obratia.Dib stand-in.
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using Azure.Storage.Blobs;
using Google.Apis.Auth.OAuth2;
using Google.Cloud.Storage.V1;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Obratia.Dib;
using Obratia.Glimpse.Core.DataAccess;
using Obratia.Glimpse.Core.Dto;
using Obratia.Glimpse.Core.IndexerNotifications;
using Obratia.Glimpse.Core.Settings;

namespace Obratia.Glimpse.Core.Models;

/// <summary>
/// One open media file: its container stays open (indexed) for the model's life, and the model
/// raises OnIdle when nothing has reset its idle timer for a while. A file the stand-in engine
/// can't read stays playable as bytes, with no tracks reported.
/// </summary>
public class ManagerModel : IManagerModel, IDisposable
{
    private static readonly TimeSpan IdleTimeout = TimeSpan.FromMinutes(5);

    private readonly ILogger<ManagerModel> _logger;
    private readonly IIndexerProgressNotificationQueue _indexerProgress;
    private readonly FileIdentifier _file;
    private readonly string _mediaPath;
    private readonly bool _isTempFile;
    private readonly int _readTimeoutMs;
    private readonly CContainerReader? _reader;
    private readonly Timer? _idleTimer;
    private readonly object _lock = new();
    private MediaProperties? _mediaProperties;
    private int _openIndexers;
    private bool _disposed;

    public event Action<FileIdentifier>? OnIdle;

    /// <summary>Raised with the number of indexer sessions open on the file.</summary>
    public event Action<FileIdentifier, int>? OnStatistics;

    public Device Device { get; }

    /// <param name="noIdleTimeout">When true, the model never goes idle.</param>
    public ManagerModel(ILogger<ManagerModel> logger, IPhysicalPathResolver physicalPathResolver,
        EncodeSettings encodeSettings, IOptionsMonitor<OverlaySettings> overlaySettings,
        ContainerSettings containerSettings, SurroundChannelMapper surroundChannelMapper,
        IIndexerProgressNotificationQueue indexerProgress, Device device, IDataAccessFacade dataAccessFacade,
        GlimPath path, bool open, bool noIdleTimeout)
    {
        _logger = logger;
        _indexerProgress = indexerProgress;
        Device = device;
        _file = new FileIdentifier(path.OriginalPath, open);
        (_mediaPath, _isTempFile) = EngineMedia.Locate(path);
        _readTimeoutMs = containerSettings.ReadTimeout * 1000;

        if (!MediaSource.IsAddress(_mediaPath) && !File.Exists(_mediaPath))
        {
            throw new FileNotFoundException("Media file not found", _mediaPath);
        }
        _indexerProgress.Report(_mediaPath, 0);
        _reader = TryOpenReader(_mediaPath, _readTimeoutMs);
        if (_reader != null)
        {
            _logger.LogInformation("Opened {Path} on {Device}", _mediaPath, device);
        }
        else
        {
            _logger.LogWarning("The stand-in engine can't read {Path}; it is served without tracks", _mediaPath);
        }
        _indexerProgress.Report(_mediaPath, 1);

        if (!noIdleTimeout)
        {
            _idleTimer = new Timer(_ => OnIdle?.Invoke(_file), null, IdleTimeout, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>The file's container, indexed; null when the engine can't read the file.</summary>
    internal static CContainerReader? TryOpenReader(string path, int readTimeoutMs)
    {
        var reader = CContainerReader.Create(path);
        if (reader == null)
        {
            return null;
        }
        try
        {
            reader.SetProperty(ContainerProperty.ContainerReader.ReadTimeout, readTimeoutMs).Check();
            reader.BeginIndex().Check();
            return reader;
        }
        catch
        {
            reader.Dispose();
            throw;
        }
    }

    public void ResetIdleTimer()
    {
        _idleTimer?.Change(IdleTimeout, Timeout.InfiniteTimeSpan);
    }

    /// <summary>A new indexer session on the file; the caller disposes it.</summary>
    public IndexerWrapper GetIndexerWrapper()
    {
        var wrapper = new IndexerWrapper(new IndexerModel(_mediaPath, _readTimeoutMs), () =>
            OnStatistics?.Invoke(_file, Interlocked.Decrement(ref _openIndexers)));
        OnStatistics?.Invoke(_file, Interlocked.Increment(ref _openIndexers));
        return wrapper;
    }

    public MediaProperties GetMediaProperties()
    {
        lock (_lock)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return _mediaProperties ??= _reader == null
                ? new MediaProperties(new(), new(), new(), new(), Array.Empty<Item>())
                : MediaPropertiesReader.Read(_reader);
        }
    }

    /// <summary>
    /// Closes the file now: goes idle (so its owner drops it), closes, and reports it through
    /// <paramref name="unloaded"/>.
    /// </summary>
    public void Unload(Action<FileIdentifier> unloaded)
    {
        OnIdle?.Invoke(_file);
        Dispose();
        unloaded(_file);
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            _idleTimer?.Dispose();
            _reader?.EndIndex();
            _reader?.Dispose();
            if (_isTempFile)
            {
                File.Delete(_mediaPath);
            }
        }
    }
}

/// <summary>An indexer session handed out by a model.</summary>
public class IndexerWrapper : IDisposable
{
    private readonly Action _closed;
    private int _disposed;

    internal IndexerWrapper(IndexerModel indexer, Action closed)
    {
        Indexer = indexer;
        _closed = closed;
    }

    public IndexerModel Indexer { get; }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            Indexer.Dispose();
            _closed();
        }
    }
}

/// <summary>The engine's indexer over one media file, with the audio helpers the converters need.</summary>
public class IndexerModel : IDisposable
{
    private readonly CIndexer _indexer;

    internal IndexerModel(string path, int readTimeoutMs)
    {
        using var reader = ManagerModel.TryOpenReader(path, readTimeoutMs)
                           ?? throw new CreationException($"couldn't create reader for '{path}'");
        _indexer = CIndexer.Create(reader) ?? throw new CreationException($"couldn't create indexer for '{path}'");
        _indexer.SetProperty(IndexerProperty.EnableAudioData, true);
        _indexer.Begin().Check();
    }

    public int AudioMediaCount => _indexer.GetAudioMediaCount();

    /// <summary>
    /// True when the file has two or more LPCM tracks of one format and sample rate, which together
    /// make one multichannel track; <paramref name="audioProperties"/> then describes that track.
    /// </summary>
    public bool IsMultiTrackPcm(out CAudioProperties? audioProperties)
    {
        audioProperties = null;
        var count = AudioMediaCount;
        if (count <= 1)
        {
            return false;
        }
        using var first = _indexer.GetAudioProperties(0)!;
        if (!AudioFormat.IsFormat(first.GetFormat(), AudioFormat.LPCM))
        {
            return false;
        }
        using var combined = new CAudioProperties(first);
        var channels = 0;
        for (var track = 0; track < count; track++)
        {
            using var p = _indexer.GetAudioProperties(track)!;
            if (p.GetFormat() != first.GetFormat() || p.GetSampleRate() != first.GetSampleRate())
            {
                return false;
            }
            for (var ch = 0; ch < p.GetChannels(); ch++)
            {
                combined.SetChannelLabel(channels++, p.GetChannelLabel(ch));
            }
        }
        combined.SetChannels(channels);
        audioProperties = CAudioProperties.Upcast(combined);
        return true;
    }

    /// <summary>A started channel map interleaving every channel of every audio track.</summary>
    public CAudioFanInConverter? GetAudioChannelMap()
    {
        var count = AudioMediaCount;
        var map = CAudioFanInConverterInventory.CreateInstance(FilterType.AudioChannelMapConverter);
        if (map == null)
        {
            return null;
        }
        using (var first = _indexer.GetAudioProperties(0)!)
        {
            map.SetOutputFormat(first.GetFormat());
        }
        var channelCount = 0;
        for (var track = 0; track < count; track++)
        {
            using var p = _indexer.GetAudioProperties(track)!;
            channelCount += p.GetChannels();
            map.AddInputMedia(p);
        }
        using var channels = new CVariantArray(channelCount);
        channelCount = 0;
        for (var track = 0; track < count; track++)
        {
            using var p = _indexer.GetAudioProperties(track)!;
            for (var ch = 0; ch < p.GetChannels(); ch++)
            {
                using var entry = new CProperties();
                entry.SetProperty(Obratia.Dib.CodeBookProperty.AudioChannelMapConverter.Track, track);
                entry.SetProperty(Obratia.Dib.CodeBookProperty.AudioChannelMapConverter.ChannelIndex, ch);
                channels.Set(channelCount++, new CVariant(entry));
            }
        }
        map.SetProperty(Obratia.Dib.CodeBookProperty.AudioChannelMapConverter.Channels, channels);
        map.Begin().Check();
        return map;
    }

    public CAudioIndexer GetAudioIndexer(int track) => _indexer.GetAudioIndexer(track);

    /// <summary>A started decoder for the track, or null when the track needs none.</summary>
    public CAudioDecompressor? GetAudioDecompressor(int track)
    {
        using var source = _indexer.GetAudioProperties(track);
        using var candidates = CAudioDecompressorFilterInventory.GetValidComponents(source);
        var decompressor = candidates?.GetFirst();
        if (decompressor != null)
        {
            decompressor.SetInputProperties(source!);
            decompressor.Begin().Check();
        }
        return decompressor;
    }

    public CAudioProperties GetAudioProperties(int track) => _indexer.GetAudioProperties(track)!;

    /// <summary>Walks the audio of all tracks from the start.</summary>
    public CIndexerTraverser GetAudioTraverser()
    {
        _indexer.Seek(0.0, CIndexerTraverser.Audio, out var traverser);
        return traverser ?? throw new CreationException("couldn't create audio traverser");
    }

    public CContainerReader GetContainerReader() => _indexer.GetContainerReader();

    public CVideoProperties GetVideoProperties()
    {
        using var reader = _indexer.GetContainerReader();
        return reader.GetVideoProperties(0)!;
    }

    public void Dispose()
    {
        _indexer.Dispose();
    }
}

/// <summary>
/// What the stand-in engine opens for a resolved path, as the service hands such media to the engine:
/// a file, an address (WebDAV, or a pre-signed one on S3 and generic S3) or a temp copy of an Azure or Google blob.
/// </summary>
internal static class EngineMedia
{
    /// <returns>The file or address, and whether it is a temp file to delete when done.</returns>
    public static (string Location, bool IsTempFile) Locate(GlimPath path)
    {
        // "main|sidecar|..." : the stand-in reads the main file only.
        var main = path.Path.Split('|')[0];
        switch (path)
        {
            case LocalPath or NetworkPath or HttpPath:
                return (main, false);
            case S3Path s3:
                var region = RegionEndpoint.GetBySystemName(s3.Region);
                var s3Client = string.IsNullOrEmpty(s3.AccessKey)
                    ? new AmazonS3Client(region)
                    : new AmazonS3Client(s3.AccessKey, s3.SecretAccessKey, region);
                return (PresignedUrl(s3Client, s3.Bucket, main, Protocol.HTTPS), false);
            case GenericS3Path gs3:
                var gs3Client = new AmazonS3Client(gs3.AccessKey, gs3.SecretAccessKey,
                    new AmazonS3Config { ServiceURL = gs3.ServerUrl, UseHttp = true, ForcePathStyle = true });
                return (PresignedUrl(gs3Client, gs3.Bucket, main, gs3.ServerUrl.StartsWith("https") ? Protocol.HTTPS : Protocol.HTTP), false);
            case AzurePath azure:
                return (TempCopy(stream => new BlobClient(azure.ConnectionString, azure.Container, main[1..]).DownloadTo(stream)), true);
            case GoogleCloudPath google:
                return (TempCopy(stream => StorageClient.Create(GoogleCredential.FromFile(google.ConnectionString))
                    .DownloadObject(google.Bucket, main[1..], stream)), true);
            default:
                throw new NotSupportedException($"{path.GetType().Name} media can't be opened by the stand-in engine");
        }
    }

    private static string PresignedUrl(AmazonS3Client client, string bucket, string key, Protocol protocol)
    {
        using (client)
        {
            return client.GetPreSignedURL(new GetPreSignedUrlRequest
            {
                BucketName = bucket, Key = key[1..], Expires = DateTime.Now.AddHours(23), Protocol = protocol,
            });
        }
    }

    private static string TempCopy(Action<Stream> download)
    {
        var file = Path.GetTempFileName();
        try
        {
            using var stream = File.Create(file);
            download(stream);
            return file;
        }
        catch
        {
            File.Delete(file);
            throw;
        }
    }
}
