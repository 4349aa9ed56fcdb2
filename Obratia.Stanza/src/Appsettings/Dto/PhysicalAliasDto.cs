/*
 * Transfer shape for physical aliases: it adds no fields and only fixes Type to Physical.
 */
using Obratia.Glimpse.Locations.Aliases;

namespace Obratia.Stanza.Appsettings.Dto;

public class PhysicalAliasDto : AliasDto
{
    public override AliasType Type => AliasType.Physical;
    
}
