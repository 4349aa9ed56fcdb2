/*
 * Transfer shape for Azure container aliases: it adds container and delimiter and fixes Type to
 * AzureContainer.
 */
using Obratia.Glimpse.Locations.Aliases;

namespace Obratia.Stanza.Appsettings.Dto;

public class AzureContainerAliasDto : AliasDto
{
    public override AliasType Type => AliasType.AzureContainer;
    
    public string Delimiter { get; set; } = null!;
    
    public string Container { get; set; } = null!;
}
