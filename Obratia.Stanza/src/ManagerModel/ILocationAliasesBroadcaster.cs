using Obratia.Glimpse.Locations.Aliases;

namespace Obratia.Stanza.ManagerModel;

/// <summary>
/// Broadcaster used to update clients about changes in location aliases.
/// </summary>
public interface ILocationAliasesBroadcaster
{
    /// <summary>
    /// Sends message to all clients with update timestamp of location aliases and aliases.
    /// </summary>
    /// <param name="updateTimestamp"><see cref="DateTime"/> update timestamp of location aliases.</param>
    /// <param name="aliases"><see cref="IEnumerable{AliasWrapper}"/> enumerable of <see cref="AliasWrapper"/> aliases.</param>
    /// <returns><see cref="Task"/>.</returns>
    Task BroadcastUpdatedLocationAliases(DateTime updateTimestamp, IEnumerable<AliasWrapper> aliases);
}
