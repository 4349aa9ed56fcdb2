/*
 * Snapshot of session usage: sessions used, the limit, and the active sessions.
 */
namespace Obratia.Stanza.Sessions
{
    public record SessionStat(int UsedSessions, int SessionLimit, IReadOnlyCollection<Session> ActiveSessions)
    {
        public static readonly SessionStat Empty = new(0, 0, Array.Empty<Session>());
    }
}
