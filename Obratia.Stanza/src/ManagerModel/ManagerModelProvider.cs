/*
 * Keeps per-file media models and playback tokens, and acts in one of two roles chosen by
 * IsChildProcess. In a child process it creates, caches and evicts ManagerModel instances keyed by
 * path and open flag, and picks a GPU or software device for each. There it also answers
 * media-property and subtitle queries locally, issues short-lived tokens, and broadcasts AddMedia,
 * RemoveMedia and statistics to all SignalR clients. In the main process it picks a worker node
 * for each path, preferring one that already has the file and otherwise the least loaded, forwards
 * queries over that node's hub connection and caches the tokens it returns per path and user.
 * Tokens slide forward five minutes on each use, and an hourly timer purges expired ones from both
 * token maps.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Obratia.Dib;
using Obratia.Glimpse.Core;
using Obratia.Glimpse.Core.DataAccess;
using Obratia.Glimpse.Core.Dto;
using Obratia.Glimpse.Core.IndexerNotifications;
using Obratia.Glimpse.Core.Models;
using Obratia.Glimpse.Core.Settings;
using Obratia.Stanza.Settings;
using static Obratia.Stanza.Settings.LoadBalanceSettings;

namespace Obratia.Stanza.ManagerModel;

/// <summary>
/// One media entry as reported to and by nodes. As a struct without its own Equals it compares all
/// four properties by value, which is what the Contains check in CreateNewModel relies on.
/// </summary>
public struct LoadedMedia
{
    public string Path { get; set; }
    public bool Open { get; set; }
    public int Device { get; set; }
    public int Cache { get; set; }
}

/// <summary>
/// Snapshot of one non-local node's address and the media it reports, as built by GetRemoteMedia.
/// </summary>
public class RemoteMedia
{
    public string Address { get; set; }
    public ICollection<LoadedMedia> LoadedMedia { get; set; }
    public RemoteMedia(string address, ICollection<LoadedMedia> loadedMedia)
    {
        Address = address;
        LoadedMedia = loadedMedia;
    }
}

/// <summary>
/// Implements both the worker side (local models) and the coordinator side (node selection and
/// remote calls), branching on IsChildProcess in nearly every public method.
/// </summary>
public class ManagerModelProvider : IManagerModelProviderWithLoadBalancing
{
    /// <summary>
    /// Loaded models per file, where a FileIdentifier is a path plus an open flag. Entries are
    /// added only in a child process and removed in Model_OnIdle.
    /// </summary>
    private readonly ConcurrentDictionary<FileIdentifier, Obratia.Glimpse.Core.Models.ManagerModel> _pathModel = new();
    /// <summary>
    /// Lock object per file used to serialize model creation and lookup. Model_OnIdle drops the
    /// entry, so a later call gets a fresh object.
    /// </summary>
    private readonly ConcurrentDictionary<FileIdentifier, object> _pathLock = new();
    private readonly ILogger<Obratia.Glimpse.Core.Models.ManagerModel> _logger;
    private readonly IIndexerProgressNotificationQueue _indexerProgressNotificationQueue;
    private readonly IDataAccessFacade _dataAccessFacade;
    private readonly IOptionsMonitor<EncodeSettings> _encodeSettingsMonitor;
    private readonly IOptionsMonitor<OverlaySettings> _overlaySettings;
    private readonly IOptionsMonitor<ContainerSettings> _containerSettings;
    private readonly IPhysicalPathResolver _physicalPathResolver;
    private readonly SurroundChannelMapper _surroundChannelMapper;
    private readonly IHubContext<Obratia.Stanza.SignalR.ManagerHub, Obratia.Stanza.SignalR.IManagerClient> _hubContext;
    private readonly ILoadBalanceNodes _loadBalanceNodes;
    private readonly IProcessIsolationManager _localProcessManager;
    private readonly WorkersSettings _workersSettings;
    /// <summary>
    /// Round-robin counter over the configured GPUs, advanced only when a hardware device is
    /// chosen.
    /// </summary>
    private int _index = 0;
    /// <summary>
    /// Tokens issued by this process as a worker, keyed by path, with at most one reused token per
    /// user in each list.
    /// </summary>
    private readonly Dictionary<string, List<Token>> _tokens = new();
    /// <summary>
    /// Tokens fetched from worker nodes by the main process, keyed by path, so repeat requests by
    /// the same user skip the remote call.
    /// </summary>
    private readonly Dictionary<string, List<Token>> _cachedTokens = new();
    private readonly System.Timers.Timer _cleanupTimer;
    /// <summary>
    /// Sliding lifetime: each successful lookup pushes the expiration this far past the current
    /// time.
    /// </summary>
    private static readonly TimeSpan TokenLifetime = TimeSpan.FromMinutes(5);
    private readonly LoadBalanceSettings _loadBalanceSettings;

    public ManagerModelProvider(
        ILogger<Obratia.Glimpse.Core.Models.ManagerModel> logger,
        IOptionsMonitor<EncodeSettings> encodeSettingsMonitor,
        IOptionsMonitor<OverlaySettings> overlaySettings,
        IOptionsMonitor<ContainerSettings> containerSettings,
        IPhysicalPathResolver physicalPathResolver,
        SurroundChannelMapper surroundChannelMapper,
        IIndexerProgressNotificationQueue indexerProgressNotificationQueue,
        IDataAccessFacade dataAccessFacade,
        IHubContext<Obratia.Stanza.SignalR.ManagerHub, Obratia.Stanza.SignalR.IManagerClient> hubContext,
        ILoadBalanceNodes loadBalanceNodes,
        LoadBalanceSettings loadBalanceSettings,
        WorkersSettings workersSettings,
        IProcessIsolationManager localProcessManager)
    {
        _logger = logger;
        _encodeSettingsMonitor = encodeSettingsMonitor;
        _overlaySettings = overlaySettings;
        _containerSettings = containerSettings;
        _physicalPathResolver = physicalPathResolver;
        _surroundChannelMapper = surroundChannelMapper;
        _indexerProgressNotificationQueue = indexerProgressNotificationQueue;
        _dataAccessFacade = dataAccessFacade;
        _hubContext = hubContext;
        _loadBalanceNodes = loadBalanceNodes;
        _localProcessManager = localProcessManager;
        _loadBalanceSettings = loadBalanceSettings;
        _workersSettings = workersSettings;

        // Runs hourly on a thread-pool thread, which is why the token maps are locked everywhere
        // they are touched.
        _cleanupTimer = new System.Timers.Timer(TimeSpan.FromHours(1));
        _cleanupTimer.Elapsed += (_, _) => { CleanUpCache(_tokens); CleanUpCache(_cachedTokens); };
        _cleanupTimer.Start();
    }

    /// <summary>
    /// Counts models already on a hardware device and uses a GPU only if Gpu is above zero and
    /// MaxGpuSessions is zero (no cap) or not yet reached. With Gpu = 2, successive picks give
    /// Hardware0, Hardware1, Hardware0. With MaxGpuSessions = 2 and two hardware models loaded, the
    /// next pick is Software. The model being created is not yet in _pathModel, so it is not
    /// counted.
    /// </summary>
    private Device SelectDevice(EncodeSettings encodeSettings)
    {
        var device = Device.Software;
        var count = _pathModel.Values.Count(m => (int)m.Device >= (int)Device.Hardware0);
        if (encodeSettings.Gpu > 0 && (encodeSettings.MaxGpuSessions == 0 || count < encodeSettings.MaxGpuSessions))
        {
            device = Device.Hardware0 + (_index % encodeSettings.Gpu);
            _index++;
        }
        return device;
    }

    private object GetPathLock(FileIdentifier model) => _pathLock.GetOrAdd(model, _ => new object());

    /// <summary>
    /// Worker-only entry point that returns the cached model for the file or creates one. The
    /// per-file lock makes concurrent callers for the same lock object wait, so the factory, which
    /// subscribes events and may broadcast AddMedia, does not run twice for one missing entry.
    /// </summary>
    public Obratia.Glimpse.Core.IManagerModel GetManagerModelForFile(FileIdentifier file)
    {
        if (!_localProcessManager.IsChildProcess())
        {
            throw new NotSupportedException();
        }

        if (string.IsNullOrWhiteSpace(file.Path))
        {
            // Also thrown for empty or whitespace paths, not only null.
            throw new ArgumentNullException(nameof(file.Path));
        }

        lock (GetPathLock(file))
        {
            return _pathModel.GetOrAdd(file, CreateNewModel);
        }
    }

    /// <summary>
    /// A worker answers from its own models. The main process picks a node and invokes the hub
    /// method GetMediaProperties with the path, a null second argument and the open flag.
    /// </summary>
    public async Task<MediaProperties> GetManagerModelMediaProperties(FileIdentifier file)
    {
        if (_localProcessManager.IsChildProcess())
        {
            return GetLocalManagerModelMediaProperties(file);
        }

        var node = await GetNodeForPath(file.Path);

        MediaProperties mediaProperties = await node.Value.ManagerHubConnection.InvokeAsync<MediaProperties>("GetMediaProperties", file.Path, null, file.Open);
        return mediaProperties;
    }

    /// <summary>
    /// Reuses a loaded model if there is one. Otherwise it builds a throwaway model with
    /// isGetMediaProperty set, so no AddMedia is broadcast and nothing is stored in _pathModel, and
    /// disposes it once the properties are read.
    /// </summary>
    private MediaProperties GetLocalManagerModelMediaProperties(FileIdentifier file)
    {
        if (!_localProcessManager.IsChildProcess())
        {
            throw new NotSupportedException();
        }

        if (string.IsNullOrWhiteSpace(file.Path))
        {
            throw new ArgumentNullException(nameof(file.Path));
        }

        lock (GetPathLock(file))
        {
            if (_pathModel.TryGetValue(file, out var model))
            {
                return model.GetMediaProperties();
            }
            else
            {
                var newModel = CreateNewModel(file, true);
                try
                {
                    return newModel.GetMediaProperties();
                }
                finally
                {
                    newModel.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Same routing as GetManagerModelMediaProperties: answered locally in a worker, otherwise
    /// forwarded to the chosen node's hub.
    /// </summary>
    public async Task<uint> GetSubtitleFormat(FileIdentifier file)
    {
        if (_localProcessManager.IsChildProcess())
        {
            return GetLocalSubtitleFormat(file);
        }

        var node = await GetNodeForPath(file.Path);

        return await node.Value.ManagerHubConnection.InvokeAsync<uint>("GetSubtitleFormat", file.Path);
    }

    /// <summary>
    /// Reads the subtitle format straight from a container reader without creating a ManagerModel.
    /// It indexes the file with TTML subtitle segmentation turned off and returns the format of the
    /// first subtitle stream, or Unknown when there is none.
    /// </summary>
    private uint GetLocalSubtitleFormat(FileIdentifier file)
    {
        if (!_localProcessManager.IsChildProcess())
        {
            throw new NotSupportedException();
        }

        using CProperties containerReaderProperties = new();
        containerReaderProperties.SetProperty(ContainerProperty.TtmlContainerReader.SubtitleSegmentation, false);

        // A null reader from Create becomes a CreationException, so the code below never sees a
        // null reader.
        using var reader = CContainerReader.Create(file.Path) ?? throw new CreationException();
        reader.SetProperties(containerReaderProperties).Check();

        try
        {
            reader.BeginIndex().Check();

            if (reader.GetSubtitleMediaCount() > 0)
            {
                using CSubtitleProperties subtitleProperties = reader.GetSubtitleProperties(0) ?? throw new CreationException();
                return (uint)subtitleProperties.GetFormat();
            }
            else
            {
                return (uint)SubtitleFormat.Unknown;
            }
        }
        finally
        {
            // Paired with BeginIndex and runs even when indexing or property reads throw; the
            // using declarations dispose the reader after this block.
            reader?.EndIndex();
        }
    }

    private Obratia.Glimpse.Core.Models.ManagerModel CreateNewModel(FileIdentifier file) => CreateNewModel(file, false);

    /// <summary>
    /// Snapshots the current encode and container settings, chooses a device and resolves the
    /// physical path, then builds the model and hooks its idle and statistics events. It broadcasts
    /// AddMedia only when no active node already lists an equal entry and the model is not a
    /// temporary properties probe.
    /// </summary>
    private Obratia.Glimpse.Core.Models.ManagerModel CreateNewModel(FileIdentifier file, bool isGetMediaProperty)
    {
        if (!_localProcessManager.IsChildProcess())
        {
            throw new NotSupportedException();
        }

        var (path, open) = file;

        var encodeSettings = _encodeSettingsMonitor.CurrentValue;

        var device = SelectDevice(encodeSettings);

        var pathResolution = _physicalPathResolver.ResolvePath(path);

        var result = new Obratia.Glimpse.Core.Models.ManagerModel(
            _logger,
            _physicalPathResolver,
            encodeSettings,
            _overlaySettings,
            _containerSettings.CurrentValue,
            _surroundChannelMapper,
            _indexerProgressNotificationQueue,
            device,
            _dataAccessFacade,
            pathResolution,
            open,
            false);

        result.OnIdle += Model_OnIdle;
        result.OnStatistics += Model_OnStatistics;

        // Cache stays 0 here, so the Contains check below matches only node entries whose Cache is
        // also 0.
        var currentMedia = new LoadedMedia()
        {
            Path = path,
            Open = open,
            Device = (int)result.Device
        };

        var isMediaLoaded = false;
        var activeNodes = _loadBalanceNodes.GetActiveNodes();
        foreach(var a in activeNodes)
        {
            if (a.Value.LoadedMedia.Contains(currentMedia))
            {
                isMediaLoaded = true;
            }
        }
        if (!isMediaLoaded && !isGetMediaProperty)
        {
            _hubContext.Clients.All.AddMedia(currentMedia);
        }

        return result;
    }

    /// <summary>
    /// Evicts a model: drops its lock object first, then, if the model was still present, disposes
    /// it, tells all clients to remove the path and discards every local token for that path.
    /// Tokens are keyed by path alone, so both open-flag variants lose them.
    /// </summary>
    private void Model_OnIdle(FileIdentifier file)
    {
        _logger.LogInformation("ManagerModel.OnIdle triggered, file: {FileName}, open: {Open}", file.Path, file.Open);
        _pathLock.Remove(file, out var unused);
        if (_pathModel.TryRemove(file, out var model))
        {
            model.Dispose();

            _hubContext.Clients.All.RemoveMedia(file.Path);

            lock (_tokens)
            {
                _tokens.Remove(file.Path, out var _);
            }
        }
    }

    /// <summary>
    /// Forwards a model's count to clients as the Cache field; Device is left at 0 in this message.
    /// </summary>
    private void Model_OnStatistics(FileIdentifier file, int count)
    {
        _hubContext.Clients.All.UpdateStatistics(new LoadedMedia()
        {
            Path = file.Path,
            Open = file.Open,
            Cache = count
        });
    }

    /// <summary>
    /// Worker branch: asks the loaded model to unload and returns true, or runs the callback
    /// immediately and returns false when nothing is loaded. Main branch: forgets cached tokens for
    /// the path and sends UnloadFileFromWorker to all clients without awaiting it.
    /// </summary>
    public bool TryUnloadFile(FileIdentifier file, Action<FileIdentifier>? unloaded = null)
    {
        if (_localProcessManager.IsChildProcess())
        {
            // The caller's callback, or a no-op, comes first, and the data-access unload is
            // appended, so a combined delegate invokes them in that order.
            unloaded ??= DoNothing;
            unloaded += _ => _dataAccessFacade.UnloadFile(file.Path);

            if (_pathModel.TryGetValue(file, out var model))
            {
                model.Unload(unloaded);
                _hubContext.Clients.All.RemoveMedia(file.Path);
                return true;
            }
            else
            {
                unloaded(file);
                return false;
            }
        }
        else
        {
            lock (_cachedTokens)
            {
                _cachedTokens.Remove(file.Path, out var _);
            }

            try
            { 
                // The send is not awaited, so the catch only sees failures in starting the task
                // and not errors from the hub call itself.
                _ = Task.Run(async () => await _hubContext.Clients.All.UnloadFileFromWorker(file.Path));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Generic no-op inferred as Action&lt;FileIdentifier&gt; when assigned to unloaded.
    /// </summary>
    private static void DoNothing<T>(T _) { }

    /// <summary>
    /// Stops the cleanup timer, then evicts every loaded model as if it went idle.
    /// ConcurrentDictionary.Keys returns a snapshot, so removing entries inside the loop is
    /// allowed.
    /// </summary>
    public void Dispose()
    {
        _cleanupTimer.Stop();
        _cleanupTimer.Dispose();
        foreach (var file in _pathModel.Keys)
        {
            Model_OnIdle(file);
        }
    }

    /// <summary>
    /// Purges expired tokens for the path and, if this user still has one, extends it and returns
    /// it. For example, a token fetched at 10:00 expires at 10:05, a hit at 10:03 moves that to
    /// 10:08, and a request at 10:09 finds it purged and fetches anew. The lock is released around
    /// the remote GetToken call. Two concurrent misses for one user may each fetch and store a
    /// token, and later lookups return the first stored.
    /// </summary>
    private async Task<string> GetCachedToken(string filePath, string user, KeyValuePair<string, ActiveNode> node)
    {
        lock (_cachedTokens)
        {
            if (_cachedTokens.TryGetValue(filePath, out var cachedUserSet))
            {
                cachedUserSet.RemoveAll(t => DateTime.Now > t.Expiration);

                var firstCachedToken = cachedUserSet.FirstOrDefault(t => t.User == user);
                if (firstCachedToken is not null)
                {
                    firstCachedToken.Refresh(DateTime.Now.Add(TokenLifetime));
                    return firstCachedToken.Key;

                }
            }
        }

        var result = await node.Value.ManagerHubConnection.InvokeAsync<string>("GetToken", filePath, user);

        List<Token> userSet;
        lock (_cachedTokens)
        {
            if (!_cachedTokens.TryGetValue(filePath, out userSet))
            {
                userSet = new();
                _cachedTokens.Add(filePath, userSet);
            }
            userSet.Add(new(result, user, DateTime.Now.Add(TokenLifetime)));
        }

        return result;
    }

    /// <summary>
    /// Scheme, host and port come from the chosen node's key; the path is "/link" followed by the
    /// token and a trailing slash.
    /// </summary>
    private async Task<Uri> GetUri(string filePath, string user)
    {
        var node = await GetNodeForPath(filePath);

        var token = await GetCachedToken(filePath, user, node);

        var builder = new UriBuilder(node.Key)
        {
            Path = $"/link{token}/"
        };
        return builder.Uri;
    }

    /// <summary>
    /// A worker simply takes its next local node. The main process waits for workers, keeps nodes
    /// the process manager reports active, and in the Worker role excludes the main node's redirect
    /// address. It then prefers a node already holding the file with Open false, and keeps local or
    /// unresolvable files on a local node. Otherwise it compares the least loaded node against
    /// local load.
    /// </summary>
    private async Task<KeyValuePair<string, ActiveNode>> GetNodeForPath(string filePath)
    {
        if (_localProcessManager.IsChildProcess())
        {
            return _localProcessManager.GetNextActiveNode();
        }

        // Wait up to 30 seconds for the workers to be ready
        await _localProcessManager.WaitForReady(30000);

        // activeNodes is a deferred query, so each later Count, foreach and OrderBy calls
        // GetActiveNodes again.
        var activeNodes = _loadBalanceNodes.GetActiveNodes().Where(node => _localProcessManager.IsActiveNode(node.Key));

        if (_loadBalanceSettings.Role == RoleType.Worker)
        {
            activeNodes = activeNodes.Where(node => node.Key != _loadBalanceSettings.MainNode.RedirectUri);
        }

        int activeNodesCount = activeNodes.Count();
        if (activeNodesCount == 0)
        {
            _logger.LogWarning("No active nodes to delegate playback of {path}", filePath);
        }

        //prefer a node that already has the file loaded
        foreach (var i in activeNodes)
        {
            if (i.Value.LoadedMedia.Any(l => l.Path == filePath && l.Open == false))
            {
                return i;
            }
        }

        //local files are not delegated; one of the local nodes is chosen
        if (IsLocalFile(filePath))
        {
            _logger.LogDebug("{path} is local media; won't delegate", filePath);
            return _localProcessManager.GetNextActiveNode();
        }

        //number of media loaded on local nodes
        var currentLoadedMedia = GetLoadedMedia();

        // With no local workers allowed, loopback nodes are dropped from the candidates for
        // delegation.
        if (_workersSettings.MaxCount == 0)
        {
            activeNodes = activeNodes.Where(node => !IsLocalhost(node.Key));
        }

        // With no candidates this is the default pair, whose null Value triggers the local
        // fallback below.
        var leastLoadedEntry = activeNodes.OrderBy(n => n.Value.LoadedMedia.Count).FirstOrDefault();
        var leastLoadedNode = leastLoadedEntry.Value;
        if (leastLoadedNode == null)
        {
            return _localProcessManager.GetNextActiveNode();
        }

        // Stays local when the least loaded node holds more media than all local workers together.
        // For example, 4 remote against 3 local keeps the file local, while 2 remote against 3
        // local delegates it.
        if (leastLoadedNode.LoadedMedia.Count > currentLoadedMedia.Length && _workersSettings.MaxCount > 0)
        {
            var nextActiveNode = _localProcessManager.GetNextActiveNode();
            if (nextActiveNode.Value != null)
            {
                _logger.LogDebug("This node least loaded, won't delegate");
                return nextActiveNode;
            }
        }

        //use the least loaded node
        if (!IsLocalhost(leastLoadedEntry.Key))
        {
            _logger.LogInformation("Delegate {path} to {node}", filePath, leastLoadedEntry.Key);
        }

        return leastLoadedEntry;
    }

    /// <summary>
    /// Throws UriFormatException if the node key is not an absolute URI.
    /// </summary>
    private bool IsLocalhost(string uri)
    {
        return new Uri(uri).IsLoopback;
    }

    /// <summary>
    /// Any failure to resolve the path counts as local, so such files are never delegated.
    /// </summary>
    private bool IsLocalFile(string filePath)
    {
        try
        {
            return _physicalPathResolver.ResolvePath(filePath) is LocalPath;
        }
        catch (Exception)
        {
            return true;
        }
    }

    public async Task<Uri> GetUriForFileAsync(string filePath, string user)
    {
        return await GetUri(filePath, user);
    }

    /// <summary>
    /// Active nodes whose key does not match any connected local worker, each with its media copied
    /// into an array.
    /// </summary>
    public ICollection<RemoteMedia> GetRemoteMedia()
    {
        var res = new List<RemoteMedia>();
        var nodes = _loadBalanceNodes.GetActiveNodes();
        var localWorkers = _localProcessManager.GetConnectedLocalNodes();
        var remoteWorkers = nodes.Where(node => !localWorkers.Any(lw => lw.Key == node.Key));

        foreach (KeyValuePair<string, ActiveNode> node in remoteWorkers)
        {
            res.Add(new RemoteMedia(node.Key, node.Value.LoadedMedia.ToArray()));
        }

        return res;
    }

    /// <summary>
    /// A worker lists its own models. The main process concatenates the media of active nodes that
    /// are connected local workers, and GetNodeForPath uses that total as the local load.
    /// </summary>
    public LoadedMedia[] GetLoadedMedia()
    {
        if (_localProcessManager.IsChildProcess())
        {
            lock (this)
            {
                return _pathModel.Select(m => new LoadedMedia()
                {
                    Path = m.Key.Path,
                    Open = m.Key.Open,
                    Device = (int)m.Value.Device
                }).ToArray();
            }
        }
        else
        {
            var nodes = _loadBalanceNodes.GetActiveNodes();
            var localWorkers = _localProcessManager.GetConnectedLocalNodes();
            var localWorkerNodes = nodes.Where(node => localWorkers.Any(lw => lw.Key == node.Key));
            var loadedMedia = new List<LoadedMedia>();
            foreach(var node in localWorkerNodes)
            {
                loadedMedia.AddRange(node.Value.LoadedMedia);
            }
            return loadedMedia.ToArray();
        }
    }

    /// <summary>
    /// Main process: same node and cache path as GetUri, without building the URI. Worker: loads
    /// the file with the open flag false (creating and announcing it if needed) and calls
    /// ResetIdleTimer on it before issuing a local token.
    /// </summary>
    public async Task<string> GetToken(string path, string user)
    {
        if (!_localProcessManager.IsChildProcess())
        {
            var node = await GetNodeForPath(path);
            var token = await GetCachedToken(path, user, node);
            return token;
        }
        else
        {
            var model = GetManagerModelForFile(new FileIdentifier(path, false));
            if (model is null)
            {
                return null;
            }

            model.ResetIdleTimer();
            return GetLocalToken(path, user, DateTime.Now.Add(TokenLifetime));
        }
    }

    /// <summary>
    /// Returns the user's existing token for the path with its expiration moved to the given time.
    /// Otherwise it creates a 12-character key from the first six bytes of a new GUID, each written
    /// as two uppercase hex digits. The lock is released while the key is built, so the second
    /// section re-registers the list if Model_OnIdle or cleanup removed the path in between, or
    /// adopts whatever list is there now.
    /// </summary>
    public string GetLocalToken(string path, string user, DateTime expiration)
    {
        List<Token> userList;
        lock (_tokens)
        {
            if (_tokens.TryGetValue(path, out userList))
            {
                var firstToken = userList.FirstOrDefault(token => token.User == user);
                if (firstToken is not null)
                {
                    firstToken.Refresh(expiration);
                    return firstToken.Key;
                }
            }
            else
            {
                userList = new List<Token>();
                _tokens.Add(path, userList);
            }
        }

        var guid = Guid.NewGuid().ToByteArray();
        var tokenString = new System.Text.StringBuilder(12);
        for (int i = 0; i < 6; i++)
        {
            tokenString.AppendFormat("{0:X2}", guid[i]);
        }
        var key = tokenString.ToString();

        lock (_tokens)
        {
            if (!_tokens.TryAdd(path, userList))
            {
                userList = _tokens[path];
            }
            // Expired tokens of other users are dropped here too, so the list does not grow
            // between hourly cleanups.
            userList.RemoveAll(token => DateTime.Now > token.Expiration);
            userList.Add(new Token(key, user, expiration));
        }

        return key;
    }

    /// <summary>
    /// Locks the same dictionary object the other methods lock, removes expired tokens from every
    /// list (Sum only forces RemoveAll to run on each entry), then deletes paths whose list is null
    /// or empty. ToList gives a copy to iterate while removing from the dictionary.
    /// </summary>
    private void CleanUpCache(Dictionary<string, List<Token>> cache)
    {
        lock (cache)
        {
            var _ = cache.Sum(path => path.Value?.RemoveAll(token => DateTime.Now > token.Expiration));

            var count = 0;
            foreach (var path in cache.ToList())
            {
                if (path.Value?.Any() == true)
                {
                    continue;
                }

                if (cache.Remove(path.Key, out var _))
                {
                    count++;
                }
            }
        }
    }

    /// <summary>
    /// Returns the statistics reported by the load-balance node registry without changing local
    /// state.
    /// </summary>
    public LoadBalanceStats UpdateActiveWorkers()
    {
        return _loadBalanceNodes.GetWorkersStats();
    }
}
