/*
 * Transfer shape for Google Cloud bucket aliases: it adds bucket and delimiter and fixes Type to
 * GoogleCloudBucket.
 */
using Obratia.Glimpse.Locations.Aliases;

namespace Obratia.Stanza.Appsettings.Dto;

public class GoogleCloudBucketAliasDto : AliasDto
{
    public override AliasType Type => AliasType.GoogleCloudBucket;
    
    public string Delimiter { get; set; } = null!;
    
    public string Bucket { get; set; } = null!;
}
