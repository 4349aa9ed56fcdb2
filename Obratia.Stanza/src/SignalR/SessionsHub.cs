/*
 * SignalR hub for session administration. Every new connection joins a shared statistics group and
 * triggers a session-limit refresh on the session manager. Callers with the ManageSessions
 * permission can force-close another session. CloseSession removes the session through the session
 * manager and then tells the affected client through the ProjectHub context, because the
 * connection id being closed belongs to that hub.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;
using Obratia.Stanza.Authentication;
using Obratia.Stanza.Sessions;

namespace Obratia.Stanza.SignalR
{
    public class SessionsHub : Hub<ISessionsClient>
    {
        /// <summary>
        /// Group that every connection to this hub joins on connect.
        /// </summary>
        public const string SessionStatsWatchers = "SessionStatsWatchers";
        private readonly IUserAuthenticator _userAuthenticator;
        private readonly ISessionManager _sessionManager;
        private readonly IHubContext<ProjectHub, IUpdatesClient> _projectsHubContext;
        public SessionsHub(IUserAuthenticator userAuthenticator, ISessionManager sessionManager, IHubContext<ProjectHub, IUpdatesClient> projectsHubContext)
        {
            _userAuthenticator = userAuthenticator;
            _sessionManager = sessionManager;
            _projectsHubContext = projectsHubContext;
        }

        public override async Task OnConnectedAsync()
        {
            await Groups.AddToGroupAsync(Context.ConnectionId, SessionStatsWatchers);
            // The refresh runs synchronously after the group join, so it finishes before the
            // connect handler completes.
            UpdateSessionsStats();
        }

        private void UpdateSessionsStats() 
        {
            _sessionManager.TryUpdateSessionLimit();
        }

        /// <summary>
        /// ForceClose a session with the specified connectionId.
        /// </summary>
        /// <param name="connectionId">The connectionId of the session to force close.</param>
        /// <returns>A `Result` object indicating the success or failure of the operation.</returns>
        public async Task<Result> CloseSession(string connectionId, Guid projectId)
        {
            if (!_userAuthenticator.CanPerformAction(ActionType.ManageSessions))
            {
                return new NotAuthorized();
            }

            var isSessionRemoved = await _sessionManager.AdminRemoveSessionAsync(connectionId, projectId.ToString());
            // This notification is sent whether or not the removal succeeded, so the client is
            // told it was disconnected even when no session was found.
            await _projectsHubContext.Clients.Client(connectionId).DisconnectedByAdmin(projectId);

            return isSessionRemoved;
        }
    }
}
