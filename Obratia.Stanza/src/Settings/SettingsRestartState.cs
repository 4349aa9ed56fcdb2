/*
 * Tracks whether saved settings have moved away from the ones the process started with in a way
 * that needs a restart, and pushes that flag to clients of two SignalR hubs. The constructor
 * records the starting load balance settings and authentication type, then folds every value from
 * the writer's SettingsStates stream into one State. Only changes of the combined flag pass
 * through; each one sets RestartRequired and is sent to the "SettingsObservers" group of both
 * hubs, one send at a time. Dispose ends the subscription.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Obratia.Glimpse.SignalR;
using Obratia.Stanza.AppSettings;
using Obratia.Stanza.Authentication;
using Obratia.Stanza.SignalR;

namespace Obratia.Stanza.Settings
{
    public class SettingsRestartState : ISettingsRestartState, IDisposable
    {
        private readonly IHubContext<SettingsHub, ISettingsClient> _settingsHub;
        private readonly IHubContext<WorkerSettingsHub, ISettingsClient> _workerSettingsHub;

        private readonly IDisposable _settingsChanges;

        public bool RestartRequired { get; private set; }

        public SettingsRestartState(
            IOptionsMonitor<LoadBalanceSettings> loadBalanceSettingsMonitor,
            IConfiguration configuration,
            IAppsettingsWriter appSettingsWriter,
            IHubContext<SettingsHub, ISettingsClient> settingsHub,
            IHubContext<WorkerSettingsHub, ISettingsClient> workerSettingsHub,
            ILogger<SettingsRestartState> logger)
        {
            var loadBalanceSettings = loadBalanceSettingsMonitor.CurrentValue;
            // A missing Authentication section gives null here, and the State seed below treats
            // that as AuthenticationType.None.
            var authenticationSettings = configuration.GetSection("Authentication").Get<AuthenticationSettings>();

            _settingsHub = settingsHub;
            _workerSettingsHub = workerSettingsHub;

            // Scan reuses and mutates one State for the whole subscription, so each flag keeps its
            // last value; for example, a changed Role sets the load balance flag, and a later
            // authentication update does not clear it.
            _settingsChanges =
                appSettingsWriter.SettingsStates
                    .Scan(
                        new State(loadBalanceSettings, authenticationSettings?.Type ?? AuthenticationType.None),
                        (state, newSettingsValue) =>
                        {
                            state.CalculateRestartStates(newSettingsValue);
                            return state;
                        }
                    )
                    .Select(state => state.RestartRequired)
                    .DistinctUntilChanged()
                    .Select(restartRequired =>
                    {
                        // Set before the send so UpdateRestartRequired reads the new value; Concat
                        // runs the sends in order, and Catch logs a failed send and ends it empty
                        // so the subscription survives.
                        RestartRequired = restartRequired;
                        return Observable.FromAsync(UpdateRestartRequired)
                            .Catch<Unit, Exception>(ex =>
                            {
                                NotificationsErrors.LogSendException(
                                    logger,
                                    ex,
                                    nameof(ISettingsClient.IsRestartNeeded), new { restartRequired });
                                return Observable.Empty<Unit>();
                            });
                    })
                    .Concat()
                    .Subscribe();
        }

        /// <summary>
        /// Sends to the settings hub first; if that send throws, the worker hub is not notified.
        /// </summary>
        public async Task UpdateRestartRequired()
        {
            await _settingsHub.Clients.Group("SettingsObservers").IsRestartNeeded(RestartRequired);
            await _workerSettingsHub.Clients.Group("SettingsObservers").IsRestartNeeded(RestartRequired);
        }

        public void Dispose()
        {
            _settingsChanges.Dispose();
        }

        private class State
        {
            private readonly LoadBalanceSettings _startingLoadBalanceSettings;
            private readonly AuthenticationType _startingAuthentication;

            public bool RestartRequired => _loadBalancingSettingsRequireRestart || _authenticationRequireRestart;

            private bool _loadBalancingSettingsRequireRestart;
            private bool _authenticationRequireRestart;

            public State(LoadBalanceSettings startingLoadBalanceSettings, AuthenticationType startingAuthentication)
            {
                _startingLoadBalanceSettings = startingLoadBalanceSettings;
                _startingAuthentication = startingAuthentication;
            }

            /// <summary>
            /// Values of any other type fall through the switch and leave both flags unchanged.
            /// </summary>
            public void CalculateRestartStates(object newSettingsValue)
            {
                switch (newSettingsValue)
                {
                    case LoadBalanceSettings newLoadBalanceSettings:
                        var loadBalanceEqualityComparer = new LoadBalanceSettingsEqualityComparer();
                        _loadBalancingSettingsRequireRestart = !loadBalanceEqualityComparer.Equals(newLoadBalanceSettings, _startingLoadBalanceSettings);
                        break;
                    case AuthenticationSettings newAuthenticationSettings:
                        // Only the Type is compared, so changes to other authentication fields
                        // never call for a restart.
                        _authenticationRequireRestart = !newAuthenticationSettings.Type.Equals(_startingAuthentication);
                        break;
                }
            }
        }

        /// <summary>
        /// Compares only the worker nodes, Role and Enabled, so differences in RedirectUri or
        /// MainNode count as equal.
        /// </summary>
        private class LoadBalanceSettingsEqualityComparer : IEqualityComparer<LoadBalanceSettings>
        {
            public bool Equals(LoadBalanceSettings x, LoadBalanceSettings y)
            {
                // A null on either side, even when both are null, counts as unequal, so a null
                // starting value makes every load balance update require a restart.
                if (x is null || y is null)
                {
                    return false;
                }

                if (x.WorkersNodes.Count != y.WorkersNodes.Count)
                {
                    return false;
                }

                // Order matters: nodes [A, B] and [B, A] are unequal.
                if (!x.WorkersNodes.SequenceEqual(y.WorkersNodes))
                {
                    return false;
                }

                return x.Role == y.Role && x.Enabled == y.Enabled;
            }

            public int GetHashCode(LoadBalanceSettings obj)
            {
                return obj.GetHashCode();
            }
        }
    }
}
