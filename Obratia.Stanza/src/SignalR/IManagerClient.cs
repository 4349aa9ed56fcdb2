/*
 * Contract for notifying about media loaded locally and on remote hosts, host connections and
 * disconnections, media and session statistics, active worker nodes and configuration lists. The
 * remote media calls repeat the local ones with a host name added.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Obratia.Glimpse.Locations.Aliases;
using Obratia.Stanza.ManagerModel;
using Obratia.Stanza.Sessions;
using ExportLocation = Obratia.Stanza.Settings.ExportLocation;

namespace Obratia.Stanza.SignalR
{
    public interface IManagerClient
    {
        Task AddMedia(LoadedMedia media);
        Task RemoveMedia(string path);
        Task AddRemoteMedia(string host, LoadedMedia media);
        Task RemoveRemoteMedia(string host, string path);
        Task Connect(string host);
        Task Disconnect(string host);
        Task UpdateStatistics(LoadedMedia media);
        Task UpdateSessionStats(SessionStat sessionStats);
        Task UnloadFileFromWorker(string filePath);
        /// <summary>
        /// Alias and export location updates each send a whole collection together with an update
        /// timestamp.
        /// </summary>
        Task UpdateLocationAliases(DateTime updateTimestamp, IEnumerable<AliasWrapper> aliases);
        Task UpdateExportLocations(DateTime updateTimestamp, IEnumerable<ExportLocation> exportLocations);
        Task UpdateActiveWorkerNodes(LoadBalanceStats workers);
    }
}
