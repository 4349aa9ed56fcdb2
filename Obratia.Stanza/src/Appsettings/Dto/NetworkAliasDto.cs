/*
 * Transfer shape for network aliases: it adds only the username and fixes Type to Network.
 */
using Obratia.Glimpse.Locations.Aliases;

namespace Obratia.Stanza.Appsettings.Dto;

public class NetworkAliasDto : AliasDto
{
    public override AliasType Type => AliasType.Network;
    
    public string Username { get; set; } = null!;
}
