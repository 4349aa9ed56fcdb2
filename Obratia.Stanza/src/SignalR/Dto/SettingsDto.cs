/*
 * Groups application settings into one object: the authentication type, read-only collections of
 * location aliases and export locations, load balancing and OpenID Connect settings, and two flags
 * for restart and admin password change.
 */
using System.Collections.Generic;
using Obratia.Stanza.Appsettings.Dto;
using Obratia.Stanza.Authentication;
using Obratia.Stanza.Settings;

namespace Obratia.Stanza.SignalR.Dto
{
    public class SettingsDto
    {
        public AuthenticationType Authentication { get; set; }
        public IReadOnlyCollection<AliasDto> LocationAliases { get; set; }
        public IReadOnlyCollection<ExportLocation> ExportLocations { get; set; }
        public LoadBalanceSettings LoadBalanceSettings { get; set; }
        public bool RestartNeeded { get; set; }
        public bool AdminPasswordChangeNeeded { get; set; }
        public OpenIdConnectSettings OpenIdConnect { get; set; }
    }
}
