/*
 * Pushes session statistics from the session manager's observable to every client in the
 * SessionStatsWatchers group for as long as the host runs. Updates are sampled, so watchers get at
 * most one summary per half second. Null summaries are dropped, and sends run one after another in
 * arrival order. A failed send is logged and skipped, and the stream keeps going.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Hosting;
using Obratia.Glimpse.SignalR;
using Obratia.Stanza.SignalR;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;

namespace Obratia.Stanza.Sessions
{
    public class SessionWatchersNotifications : BackgroundService
    {
        private readonly ISessionManager _sessionsManager;
        private readonly IHubContext<SessionsHub, ISessionsClient> _sessionClient;
        private readonly ILogger<SessionWatchersNotifications> _logger;
        private readonly TimeSpan _sampleInterval = TimeSpan.FromSeconds(0.5);

        public SessionWatchersNotifications(ISessionManager sessionsManager, 
            IHubContext<SessionsHub, ISessionsClient> sessionClient, 
            ILogger<SessionWatchersNotifications> logger)
        {
            _sessionsManager = sessionsManager;
            _sessionClient = sessionClient;
            _logger = logger;
        }

        protected override Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // FromAsync is lazy, so Concat starts each send only after the previous one has
            // finished. Catch wraps each send on its own, so one exception cannot end the outer
            // sequence.
            var stats = _sessionsManager.Sessions
                .Sample(_sampleInterval)
                .Where(sessionsSummary => sessionsSummary != null)
                .Select(sessionsSummary =>
                    Observable.FromAsync(() => SendNewSummary(sessionsSummary))
                        .Catch((Exception ex) =>
                        {
                            _logger.LogSendException(ex, nameof(ISessionsClient.ActiveSessionStatsChanged), sessionsSummary);
                            return Observable.Empty<System.Reactive.Unit>();
                        }))
                .Concat();

            var t = stats.ToTask(stoppingToken);

            // The stats task ends when the source completes or stoppingToken cancels it. WhenAny
            // completes when that task does but does not rethrow its fault or cancellation.
            return Task.WhenAny(new[] { t });
        }

        private Task SendNewSummary(SessionStat sessionsSummary) => _sessionClient.Clients
            .Group("SessionStatsWatchers")
            .ActiveSessionStatsChanged(sessionsSummary);
    }
}
