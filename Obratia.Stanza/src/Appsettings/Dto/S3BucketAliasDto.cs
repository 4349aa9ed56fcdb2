/*
 * Transfer shape for S3 bucket aliases: it adds bucket, region and delimiter and fixes Type to
 * S3Bucket, so updates only match S3 aliases.
 */
using Obratia.Glimpse.Locations.Aliases;

namespace Obratia.Stanza.Appsettings.Dto;

public class S3BucketAliasDto : AliasDto
{
    public override AliasType Type => AliasType.S3Bucket;
    
    public string Delimiter { get; set; } = null!;
    
    public string Bucket { get; set; } = null!;
    
    public string Region { get; set; } = null!;
}
