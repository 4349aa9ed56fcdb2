using Obratia.Stanza.Settings;

namespace Obratia.Stanza.AppSettings.ExportLocationsBroadcasting;

/// <summary>
/// Broadcaster used to update clients about availability changes in export locations.
/// </summary>
public interface IExportLocationsBroadcaster
{
	/// <summary>
	/// Sends message to all clients with update timestamp of export locations and export locations, which weren't encrypted.
	/// </summary>
	/// <param name="updateTimestamp"><see cref="DateTime"/> update timestamp of export locations.</param>
	/// <param name="exportLocations"><see cref="IEnumerable{ExportLocation}"/> enumerable with <see cref="ExportLocation"/>.</param>
	/// <returns><see cref="Task"/>.</returns>
	Task BroadcastUpdatedExportLocations(DateTime updateTimestamp, IEnumerable<ExportLocation> exportLocations);
}
