/*
 * Sends an updated set of location aliases, with their update time, to every client connected to
 * ManagerHub through the injected hub context.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using Obratia.Glimpse.Locations.Aliases;
using Obratia.Stanza.SignalR;

namespace Obratia.Stanza.ManagerModel
{
    public class LocationAliasesBroadcaster : ILocationAliasesBroadcaster
    {
        private readonly IHubContext<ManagerHub, IManagerClient> _hubContext;

        public LocationAliasesBroadcaster(IHubContext<ManagerHub, IManagerClient> hubContext)
        {
            _hubContext = hubContext;
        }

        public async Task BroadcastUpdatedLocationAliases(DateTime updateTimestamp, IEnumerable<AliasWrapper> aliases)
        {
            // Clients.All reaches each connection open at the time of the call; nothing is kept
            // for clients that connect later.
            await _hubContext.Clients.All.UpdateLocationAliases(updateTimestamp, aliases);
        }
    }
}
