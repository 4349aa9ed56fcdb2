/*
 * Contract for pushing changed summary statistics of active sessions.
 */
using System.Threading.Tasks;
using Obratia.Stanza.Sessions;

namespace Obratia.Stanza.SignalR
{
    public interface ISessionsClient
    {
        Task ActiveSessionStatsChanged(SessionStat sessionsSummary);
    }
}
