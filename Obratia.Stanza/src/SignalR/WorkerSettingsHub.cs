/*
 * SignalR hub offering only the load-balancing settings. Changes are gated on this node's own role
 * rather than on user permissions: each change method runs only while the load-balance settings
 * manager reports the role as Worker, and otherwise returns NotAuthorized. Reading the settings is
 * ungated. GetSettings returns the same SettingsDto shape as SettingsHub, with the
 * non-load-balancing parts fixed or empty, and adds the caller to this hub's SettingsObservers
 * group.
 */
using Microsoft.AspNetCore.SignalR;
using System;
using System.Threading.Tasks;
using Obratia.Stanza.Appsettings.Dto;
using Obratia.Stanza.Settings.Managers;
using Obratia.Stanza.Settings;
using static Obratia.Stanza.Settings.LoadBalanceSettings;
using Obratia.Stanza.SignalR.Dto;

namespace Obratia.Stanza.SignalR
{
    public class WorkerSettingsHub : Hub<ISettingsClient>
    {
        private readonly ILoadBalanceSettingsManager _settingsManager;
        private readonly ISettingsRestartState _restartState;
        /// <summary>
        /// Same string as SettingsHub.SettingsObservers, but SignalR groups are scoped per hub, so
        /// members here are not in that hub's group.
        /// </summary>
        public const string SettingsObservers = "SettingsObservers";

        public WorkerSettingsHub(ILoadBalanceSettingsManager settingsManager, ISettingsRestartState restartState)
        {
            _settingsManager = settingsManager;
            _restartState = restartState;
        }

        #region LoadBalancing

        public Result EnableLoadBalancing(bool enable)
        {
            if (IsWorkerRole())
                return _settingsManager.EnableLoadBalancing(enable);
            else
                return new NotAuthorized();
        }

        /// <summary>
        /// The role is read again on every call. After this switches the node away from Worker,
        /// every later change through this hub returns NotAuthorized.
        /// </summary>
        public Result ChangeNodeRole(RoleType nodeRole)
        {
            if (IsWorkerRole())
                return _settingsManager.ChangeNodeRole(nodeRole);
            else
                return new NotAuthorized();
        }

        /// <summary>
        /// Named differently from SettingsHub's methods but calls the same worker-node operations
        /// on the manager; RemoveLoadBalanceNode below does the same.
        /// </summary>
        public Result AddLoadBalanceNode(string host, int port, string redirectUri)
        {
            if (IsWorkerRole())
                return _settingsManager.AddLoadBalanceWorkerNode(new(host, port, redirectUri));
            else
                return new NotAuthorized();
        }

        public Result UpdateLoadBalanceWorkerNode(Node nodeToUpdate)
        {
            if (IsWorkerRole())
                return _settingsManager.UpdateLoadBalanceWorkerNode(nodeToUpdate);
            else
                return new NotAuthorized();
        }

        public Result UpdateLoadBalanceMainNode(Node nodeToUpdate)
        {
            if (IsWorkerRole())
                return _settingsManager.UpdateLoadBalanceMainNode(nodeToUpdate);
            else
                return new NotAuthorized();
        }

        public Result UpdateLoadBalanceRedirectUri(string uri)
        {
            if (IsWorkerRole())
                return _settingsManager.UpdateLoadBalanceRedirectUri(uri);
            else
                return new NotAuthorized();
        }

        public Result RemoveLoadBalanceNode(Guid nodeId)
        {
            if (IsWorkerRole())
                return _settingsManager.RemoveLoadBalanceWorkerNode(nodeId);
            else
                return new NotAuthorized();
        }

        public LoadBalanceSettings GetLoadBalanceSettings()
        {
            return _settingsManager.GetLoadBalanceSettings();
        }

        #endregion

        public async Task<Result> GetSettings()
        {
            await Groups.AddToGroupAsync(Context.ConnectionId, SettingsObservers);

            var loadBalanceSettings = GetLoadBalanceSettings();

            // ExportLocations and LocationAliases are null here rather than empty arrays, so a
            // client shared with SettingsHub must handle null. Authentication is fixed at None and
            // AdminPasswordChangeNeeded is always false.
            return new SuccessWithPayload<Dto.SettingsDto>(new Dto.SettingsDto
            {
                Authentication = Authentication.AuthenticationType.None,
                ExportLocations = null,
                LoadBalanceSettings = loadBalanceSettings,
                LocationAliases = null,
                RestartNeeded = _restartState.RestartRequired,
                AdminPasswordChangeNeeded = false
            });
        }

        /// <summary>
        /// Queried fresh on every call with no caching, so a role change takes effect on the next
        /// invocation.
        /// </summary>
        private bool IsWorkerRole()
        {
            return _settingsManager.GetLoadBalanceRole() == RoleType.Worker;
        }
    }
}
