/*
 * Extends IManagerModelProvider with media, URI, token and worker queries for load balancing.
 */
using Obratia.Glimpse;
using Obratia.Glimpse.Core;
using Obratia.Glimpse.Core.Dto;

namespace Obratia.Stanza.ManagerModel;

public interface IManagerModelProviderWithLoadBalancing : IManagerModelProvider
{
    Task<MediaProperties> GetManagerModelMediaProperties(FileIdentifier file);

    Task<Uri> GetUriForFileAsync(string filePath, string user);

    LoadedMedia[] GetLoadedMedia();

    ICollection<RemoteMedia> GetRemoteMedia();

    /// <summary>
    /// GetLocalToken is synchronous and takes an explicit expiration; GetToken is asynchronous and
    /// takes none.
    /// </summary>
    string GetLocalToken(string path, string user, DateTime expiration);

    Task<string> GetToken(string path, string user);

    LoadBalanceStats UpdateActiveWorkers();

    Task<uint> GetSubtitleFormat(FileIdentifier file);
}
