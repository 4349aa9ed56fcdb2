/*
 * Adds and removes sessions and publishes stats: Sessions streams SessionStat updates, and
 * CurrentSummary gives one without subscribing. Sessions can be removed by key, by ip and
 * connection, or by an admin using connection and project.
 */
using Obratia.Glimpse.Core;
using Obratia.Stanza.Settings;

namespace Obratia.Stanza.Sessions
{
    public interface ISessionManager
    {
        IEnumerable<Session> GetActiveSessions();

        IObservable<SessionStat> Sessions { get; }

        SessionStat CurrentSummary { get; }

        Task<Result> AddSessionAsync(Session session);

        Task<Result> RemoveSessionAsync(string sessionKey);

        Task<Result> RemoveAllSessionForConnectionAsync(string ip, string connectionId);
    
        Task<Result> AdminRemoveSessionAsync(string connectionId, string projectId);

        void TryUpdateSessionLimit();
    }
}
