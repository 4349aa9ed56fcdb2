/*
 * Sends an updated set of export locations, with the time they were updated, to every client
 * connected to ManagerHub. It goes through the injected hub context, so it can be called from code
 * outside a hub.
 */
using Microsoft.AspNetCore.SignalR;
using System.Collections.Generic;
using System.Threading.Tasks;
using System;
using Obratia.Stanza.Settings;
using Obratia.Stanza.SignalR;

namespace Obratia.Stanza.AppSettings.ExportLocationsBroadcasting
{
    public class ExportLocationsBroadcaster : IExportLocationsBroadcaster
        {
        private readonly IHubContext<ManagerHub, IManagerClient> _hubContext;

        /// <summary>
        /// Ctor
        /// </summary>
        public ExportLocationsBroadcaster(IHubContext<ManagerHub, IManagerClient> hubContext)
        {
            _hubContext = hubContext;
        }

        /// <summary>
        /// Ask all the clients to update Export Locations
        /// </summary>
        public async Task BroadcastUpdatedExportLocations(DateTime updateTimestamp, IEnumerable<ExportLocation> exportLocations)
        {
            // Clients.All reaches each connection open at the time of the call; clients that
            // connect later do not receive it.
            await _hubContext.Clients.All.UpdateExportLocations(updateTimestamp, exportLocations);
        }
    }
}
