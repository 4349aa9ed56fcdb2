/*
 * SignalR hub that exposes system settings: authentication type, location aliases, export
 * locations, load-balancing topology, project statuses and user preferences. Reads go straight to
 * the matching settings manager or database context and carry no permission check. Most writes
 * first ask the user authenticator for an area-specific permission and return NotAuthorized
 * without touching the manager when it is missing. Project status changes go through the mediator
 * as commands instead of through a manager, and GetSettings is the only method here that adds the
 * caller to the SettingsObservers group.
 */
using Mediator;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Obratia.Stanza.Appsettings.Dto;
using Obratia.Stanza.Authentication;
using Obratia.Stanza.Domain.Commands.ProjectStatuses;
using Obratia.Stanza.Persistence;
using Obratia.Stanza.Settings;
using Obratia.Stanza.Settings.Managers;
using static Obratia.Stanza.Settings.LoadBalanceSettings;

namespace Obratia.Stanza.SignalR
{
    public class SettingsHub : Hub<ISettingsClient>
    {
        private readonly IUserAuthenticator _userAuthenticator;
        private readonly IMediator _mediator;
        private readonly ISettingsRestartState _restartState;
        private readonly IAdminPasswordState _adminPasswordState;
        private readonly ILoadBalanceSettingsManager _loadBalanceSettingsManager;
        private readonly IAliasSettingsManager _aliasSettingsManager;
        private readonly IExportLocationsSettingsManager _exportLocationsSettingsManager;
        private readonly IUserPreferencesSettingsManager _userPreferencesSettingsManager;
        private readonly IAuthenticationSettingsManager _authenticationSettingsManager;
        /// <summary>
        /// Has the same string value as WorkerSettingsHub's constant, but SignalR scopes groups to
        /// their hub, so the two names refer to separate groups.
        /// </summary>
        public const string SettingsObservers = "SettingsObservers";

        /// <summary>
        /// Any caller can read this, unlike the alias-changing methods below, which need
        /// ManageAliases.
        /// </summary>
        public IEnumerable<AliasDto> GetAliases()
        {
            return _aliasSettingsManager.GetAliases();
        }

        /// <summary>
        /// Adding takes the full Alias type, while the partial edit below takes the AliasDto
        /// returned by GetAliases.
        /// </summary>
        public Result AddAlias(Obratia.Glimpse.Locations.Aliases.Alias alias)
        {
            if (_userAuthenticator.CanPerformAction(ActionType.ManageAliases))
                return _aliasSettingsManager.AddAlias(alias);
            else
                return new NotAuthorized();
        }

        /// <summary>
        /// Forwards the DTO form, so only what AliasDto carries can be changed this way, whereas
        /// EditAliasFully takes a whole Alias.
        /// </summary>
        public Result EditAliasPartially(AliasDto alias)
        {
            if (_userAuthenticator.CanPerformAction(ActionType.ManageAliases))
                return _aliasSettingsManager.EditAliasPartially(alias);
            else
                return new NotAuthorized();
        }

        public Result EditAliasFully(Obratia.Glimpse.Locations.Aliases.Alias alias)
        {
            if (_userAuthenticator.CanPerformAction(ActionType.ManageAliases))
                return _aliasSettingsManager.EditAliasFully(alias);
            else
                return new NotAuthorized();
        }

        public Result RemoveLocationAlias(Guid aliasId)
        {
            if (_userAuthenticator.CanPerformAction(ActionType.ManageAliases))
                return _aliasSettingsManager.RemoveLocationAlias(aliasId);
            else
                return new NotAuthorized();
        }

        /// <summary>
        /// Both connection tests have no permission check, and timeoutSeconds is passed on as
        /// given, with no range check here.
        /// </summary>
        public Result TestAliasDtoConnection(AliasDto aliasDto, int timeoutSeconds)
        {
            return _aliasSettingsManager.TestAliasDtoConnection(aliasDto, timeoutSeconds);
        }

        public Result TestAliasConnection(Obratia.Glimpse.Locations.Aliases.Alias alias, int timeoutSeconds)
        {
            return _aliasSettingsManager.TestAliasConnection(alias, timeoutSeconds);
        }

        /// <summary>
        /// Changing the authentication type needs ManageSystem, not an area-specific permission
        /// like the other setters.
        /// </summary>
        public Result SetAuthentication(AuthenticationType authenticationType)
        {
            if (_userAuthenticator.CanPerformAction(ActionType.ManageSystem))
                return _authenticationSettingsManager.UpdateAuthentication(authenticationType);
            else
                return new NotAuthorized();
        }

        public AuthenticationType GetAuthentication()
        {
            return _authenticationSettingsManager.GetAuthenticationType();
        }

        /// <summary>
        /// Everything comes from dependency injection. ASP.NET Core SignalR creates a hub instance
        /// per invocation, so these fields hold no per-client state between calls, and shared state
        /// such as restart and password flags lives in the injected objects.
        /// </summary>
        public SettingsHub(IUserAuthenticator userAuthenticator, IMediator mediator, ISettingsRestartState restartState, IAdminPasswordState adminPasswordState, 
            ILoadBalanceSettingsManager loadBalanceSettingsManager, IAliasSettingsManager aliasSettingsManager, 
            IExportLocationsSettingsManager exportLocationsSettingsManager, IUserPreferencesSettingsManager userPreferencesSettingsManager, 
            IAuthenticationSettingsManager authenticationSettingsManager)
        {
            _userAuthenticator = userAuthenticator;
            _mediator = mediator;
            _restartState = restartState;
            _adminPasswordState = adminPasswordState;
            _loadBalanceSettingsManager = loadBalanceSettingsManager;
            _aliasSettingsManager = aliasSettingsManager;
            _exportLocationsSettingsManager = exportLocationsSettingsManager;
            _userPreferencesSettingsManager = userPreferencesSettingsManager;
            _authenticationSettingsManager = authenticationSettingsManager;
        }

        /// <summary>
        /// Has no permission check. The caller joins the observer group first, then each manager is
        /// read in turn and assembled into one SettingsDto. RestartNeeded and
        /// AdminPasswordChangeNeeded come from the shared state objects, not from stored settings.
        /// </summary>
        public async Task<Result> GetSettings()
        {
            await Groups.AddToGroupAsync(Context.ConnectionId, SettingsObservers);

            var authentication = _authenticationSettingsManager.GetAuthenticationType();

            var aliases = _aliasSettingsManager.GetAliases();

            var exportLocations = _exportLocationsSettingsManager.GetExportLocations();

            var loadBalanceSettings = _loadBalanceSettingsManager.GetLoadBalanceSettings();

            // Aliases and export locations are copied into arrays so the payload holds fixed
            // snapshots rather than deferred sequences.
            return new SuccessWithPayload<Dto.SettingsDto>(new Dto.SettingsDto
            {
                Authentication = authentication,
                ExportLocations = exportLocations.ToArray(),
                LoadBalanceSettings = loadBalanceSettings,
                LocationAliases = aliases.ToArray(),
                RestartNeeded = _restartState.RestartRequired,
                AdminPasswordChangeNeeded = _adminPasswordState.AdminPasswordChangeNeeded
            });
        }

        #region Export locations


        public IEnumerable<ExportLocation> GetExportLocations()
        {
            return _exportLocationsSettingsManager.GetExportLocations();
        }

        /// <summary>
        /// All three export-location changes are gated by ManageExportLocations and return the
        /// manager's Result unchanged.
        /// </summary>
        public Result AddExportLocation(ExportLocation exportLocation)
        {
            if (_userAuthenticator.CanPerformAction(ActionType.ManageExportLocations))
                return _exportLocationsSettingsManager.AddExportLocation(exportLocation);
            else
                return new NotAuthorized();
        }

        public Result RemoveExportLocation(Guid id)
        {
            if (_userAuthenticator.CanPerformAction(ActionType.ManageExportLocations))
                return _exportLocationsSettingsManager.RemoveExportLocation(id);
            else
                return new NotAuthorized();
        }

        public Result EditExportLocation(ExportLocation exportLocation)
        {
            if (_userAuthenticator.CanPerformAction(ActionType.ManageExportLocations))
                return _exportLocationsSettingsManager.EditExportLocation(exportLocation);
            else
                return new NotAuthorized();
        }

        #endregion

        #region LoadBalancing


        /// <summary>
        /// Every load-balancing change below needs ManageLoadBalanceSettings, and only
        /// GetLoadBalanceSettings is ungated.
        /// </summary>
        public Result EnableLoadBalancing(bool enable)
        {
            if (_userAuthenticator.CanPerformAction(ActionType.ManageLoadBalanceSettings))
                return _loadBalanceSettingsManager.EnableLoadBalancing(enable);
            else
                return new NotAuthorized();
        }

        public Result ChangeNodeRole(RoleType nodeRole)
        {
            if (_userAuthenticator.CanPerformAction(ActionType.ManageLoadBalanceSettings))
                return _loadBalanceSettingsManager.ChangeNodeRole(nodeRole);
            else
                return new NotAuthorized();
        }

        /// <summary>
        /// The target-typed new builds whatever node type AddLoadBalanceWorkerNode declares from
        /// host, port and redirectUri, so callers never send a node object for additions.
        /// </summary>
        public Result AddLoadBalanceWorkerNode(string host, int port, string redirectUri) 
        {
            if (_userAuthenticator.CanPerformAction(ActionType.ManageLoadBalanceSettings))
                return _loadBalanceSettingsManager.AddLoadBalanceWorkerNode(new(host, port, redirectUri));
            else
                return new NotAuthorized();
        }

        public Result UpdateLoadBalanceWorkerNode(Node nodeToUpdate)
        {
            if (_userAuthenticator.CanPerformAction(ActionType.ManageLoadBalanceSettings))
                return _loadBalanceSettingsManager.UpdateLoadBalanceWorkerNode(nodeToUpdate);
            else 
                return new NotAuthorized();
        }

        public Result RemoveLoadBalanceWorkerNode(Guid nodeId)
        {
            if (_userAuthenticator.CanPerformAction(ActionType.ManageLoadBalanceSettings))
                return _loadBalanceSettingsManager.RemoveLoadBalanceWorkerNode(nodeId);
            else 
                return new NotAuthorized();
        }

        public Result UpdateLoadBalanceMainNode(Node nodeToUpdate)
        {
            if (_userAuthenticator.CanPerformAction(ActionType.ManageLoadBalanceSettings))
                return _loadBalanceSettingsManager.UpdateLoadBalanceMainNode(nodeToUpdate);
            else 
                return new NotAuthorized();
        }

        public Result UpdateLoadBalanceRedirectUri(string uri)
        {
            if (_userAuthenticator.CanPerformAction(ActionType.ManageLoadBalanceSettings))
                return _loadBalanceSettingsManager.UpdateLoadBalanceRedirectUri(uri);
            else 
                return new NotAuthorized();
        }

        public LoadBalanceSettings GetLoadBalanceSettings()
        {
            return _loadBalanceSettingsManager.GetLoadBalanceSettings();
        }

        #endregion

        #region ProjectStatuses

        /// <summary>
        /// The context is injected per call as a hub method parameter, not through the constructor.
        /// Rows are sorted by StepNumber ascending, and ToArray runs the query before the method
        /// returns. No permission check applies.
        /// </summary>
        public IEnumerable<ProjectStatus> GetProjectStatuses([FromServices] StanzaDbContext dbContext)
        {
            var statuses = dbContext.ProjectStatuses.OrderBy(status => status.StepNumber);
            return statuses.ToArray();
        }

        /// <summary>
        /// After the ManageProjectStatuses check, the command is handed to whichever mediator
        /// handler is registered for it, and that handler's Result is returned unchanged; the
        /// reorder, edit and remove methods below follow the same pattern.
        /// </summary>
        public async Task<Result> AddProjectStatus(AddProjectStatus command)
        {
            if (!_userAuthenticator.CanPerformAction(ActionType.ManageProjectStatuses))
            {
                return new NotAuthorized();
            }

            Result result = await _mediator.Send(command);
            return result;
        }

        public async Task<Result> ReorderProjectStatuses(ReorderProjectStatuses command)
        {
            if (!_userAuthenticator.CanPerformAction(ActionType.ManageProjectStatuses))
            {
                return new NotAuthorized();
            }

            Result result = await _mediator.Send(command);
            return result;
        }

        public async Task<Result> EditProjectStatus(EditProjectStatus command)
        {
            if (!_userAuthenticator.CanPerformAction(ActionType.ManageProjectStatuses))
            {
                return new NotAuthorized();
            }

            Result result = await _mediator.Send(command);
            return result;
        }

        public async Task<Result> RemoveProjectStatus(RemoveProjectStatus command)
        {
            if (!_userAuthenticator.CanPerformAction(ActionType.ManageProjectStatuses))
            {
                return new NotAuthorized();
            }

            Result result = await _mediator.Send(command);
            return result;
        }
        #endregion

        /// <summary>
        /// Any caller can read preferences; there is no permission check.
        /// </summary>
        public UserPreferences GetPreferences()
        {
            return _userPreferencesSettingsManager.GetUserPreferences();
        }

        /// <summary>
        /// Invalid input saves nothing and returns a new default UserPreferences instead of an
        /// error Result. For example, a warningThreshold of 1.2 or a timeformat of "24h" gets
        /// defaults back. Valid input is saved and the manager's returned object is passed back.
        /// This method has no permission check.
        /// </summary>
        public async Task<UserPreferences> UpdatePreferences(float warningThreshold, float errorThreshold, bool isInfoShow, string timeformat)
        {
            if (!IsCorrectThreshold(warningThreshold) || !IsCorrectThreshold(errorThreshold) ||
                !IsCorrectTimeFormat(timeformat))
                return new UserPreferences();

            var preferences = new UserPreferences(warningThreshold, errorThreshold, isInfoShow, timeformat);
            var updatedPreferences = await _userPreferencesSettingsManager.UpdateUserPreferences(preferences);

            return updatedPreferences;
        }

        /// <summary>
        /// Range is inclusive on both ends, so 0 and 1.0 pass and -0.1 fails. NaN fails both
        /// comparisons and is rejected.
        /// </summary>
        private static bool IsCorrectThreshold(float value)
        {
            return value >= 0 && value <= 1.0;
        }
        /// <summary>
        /// Exact, case-sensitive match, so "AMPM" is rejected, and null compares unequal without
        /// throwing.
        /// </summary>
        private static bool IsCorrectTimeFormat(string format)
        {
            return format == "ampm" || format == "24hr";
        }
    }
}
