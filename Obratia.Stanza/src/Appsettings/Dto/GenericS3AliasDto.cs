/*
 * Alias data for a generic S3 location, fixed to the GenericS3 type, with bucket, service URL and
 * delimiter.
 */
using Obratia.Glimpse.Locations.Aliases;

namespace Obratia.Stanza.Appsettings.Dto;

public class GenericS3AliasDto : AliasDto
{
    public override AliasType Type => AliasType.GenericS3;

    public string Delimiter { get; set; }

    public string Bucket { get; set; }

    public string ServiceUrl { get; set; }
}
