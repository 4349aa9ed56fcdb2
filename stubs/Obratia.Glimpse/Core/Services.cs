// Stand-in for Obratia.Glimpse.Core's data-access facade, indexer progress queue and their IServiceCollection extensions.
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Obratia.Glimpse.Core.DataAccess;
using Obratia.Glimpse.Core.IndexerNotifications;

namespace Obratia.Glimpse.Core.DataAccess
{
    /// <summary>Reads media files for the player and drops what is held for a file when it is unloaded.</summary>
    public interface IDataAccessFacade
    {
        Stream OpenRead(string path);

        void UnloadFile(string path);
    }

    public class DataAccessFacade : IDataAccessFacade
    {
        private readonly ConcurrentDictionary<string, ConcurrentDictionary<Stream, byte>> _open = new();

        public Stream OpenRead(string path)
        {
            var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 16, useAsync: true);
            var streams = _open.GetOrAdd(path, _ => new());
            foreach (var closed in streams.Keys.Where(s => !s.CanRead))
            {
                streams.TryRemove(closed, out _);
            }
            streams.TryAdd(stream, 0);
            return stream;
        }

        /// <summary>Closes the streams still open on <paramref name="path"/>.</summary>
        public void UnloadFile(string path)
        {
            if (_open.TryRemove(path, out var streams))
            {
                foreach (var stream in streams.Keys)
                {
                    stream.Dispose();
                }
            }
        }
    }
}

namespace Obratia.Glimpse.Core.IndexerNotifications
{
    /// <summary>Indexing progress (0..1) of media files as the models open them.</summary>
    public interface IIndexerProgressNotificationQueue
    {
        void Report(string path, float progress);
    }

    public class IndexerProgressNotificationQueue : IIndexerProgressNotificationQueue
    {
        private readonly ILogger<IndexerProgressNotificationQueue> _logger;

        public IndexerProgressNotificationQueue(ILogger<IndexerProgressNotificationQueue> logger)
        {
            _logger = logger;
        }

        public void Report(string path, float progress) =>
            _logger.LogDebug("Indexing {Path}: {Progress:P0}", path, progress);
    }
}

namespace Obratia.Glimpse.Core
{
    public static class GlimpseCoreServiceExtensions
    {
        public static IServiceCollection AddIndexerProgressNotifications(this IServiceCollection services) =>
            services.AddSingleton<IIndexerProgressNotificationQueue, IndexerProgressNotificationQueue>();

        public static IServiceCollection AddDataAccessFacade(this IServiceCollection services) =>
            services.AddSingleton<IDataAccessFacade, DataAccessFacade>();
    }
}
