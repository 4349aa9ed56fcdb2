/*
 * Converts storage location aliases to and from transfer objects. FromAlias picks the DTO subclass
 * that matches the alias's runtime type, copies that backend's fields, then copies the shared Id,
 * Name, Path and Hidden. UpdateAliasFromAliasDto writes an edited DTO back onto an existing alias.
 * It relies on each subclass's fixed Type value agreeing with the alias being changed. Physical
 * and WebDAV aliases carry no backend fields here, so only the shared fields move for them.
 */
using Obratia.Glimpse.Locations.Aliases;

namespace Obratia.Stanza.Appsettings.Dto;


public abstract class AliasDto
{
    public Guid Id { get; set; }
    
    /// <summary>
    /// The base implementation returns the default AliasType value. Subclasses override it with a
    /// constant, and UpdateAliasFromAliasDto compares it against the alias's own type.
    /// </summary>
    public virtual AliasType Type { get; }
    
    /// <summary>
    /// null! only silences the nullable warning, and the value stays null until assigned. FromAlias
    /// always assigns it from the alias.
    /// </summary>
    public string Name { get; set; } = null!;
    
    public string Path { get; set; } = null!;
    
    public bool Hidden { get; set; }

    protected AliasDto()
    {
    }

    public static AliasDto FromAlias(Alias alias)
    {
        AliasDto aliasDto;
        
        // Matches on the alias's runtime type, and the first case whose type pattern fits wins.
        // Each case fills only the properties that its DTO adds.
        switch (alias)
        {
            case AzureContainerAlias azureContainerAlias:
                aliasDto = new AzureContainerAliasDto
                {
                    Container = azureContainerAlias.Container,
                    Delimiter = azureContainerAlias.Delimiter,
                };
                break;
            case GoogleCloudBucketAlias googleCloudBucketAlias:
                aliasDto = new GoogleCloudBucketAliasDto
                {
                    Bucket = googleCloudBucketAlias.Bucket,
                    Delimiter = googleCloudBucketAlias.Delimiter,
                };
                break;
            case S3BucketAlias s3BucketAlias:
                aliasDto = new S3BucketAliasDto
                {
                    Bucket = s3BucketAlias.Bucket,
                    Region = s3BucketAlias.Region,
                    Delimiter = s3BucketAlias.Delimiter,
                };
                break;
            case NetworkAlias networkAlias:
                aliasDto = new NetworkAliasDto
                {
                    Username = networkAlias.Username,
                };
                break;
            // Physical and WebDAV aliases contribute no extra fields, so their DTOs only receive
            // the shared values set after the switch.
            case PhysicalAlias:
                aliasDto = new PhysicalAliasDto();
                break;
            case WebDAVAlias:
                aliasDto = new WebDAVAliasDto();
                break;
            case GenericS3Alias genericS3Alias:
                aliasDto = new GenericS3AliasDto
                {
                    Bucket = genericS3Alias.Bucket,
                    ServiceUrl = genericS3Alias.ServiceUrl,
                    Delimiter = genericS3Alias.Delimiter,
                };
                break;
            default:
                // An alias subtype without a case here cannot be converted and raises this
                // exception instead of producing a partial DTO.
                throw new ArgumentOutOfRangeException(nameof(alias));
        }
        
        // Shared fields are copied after the switch so that every case gets them without repeating
        // the assignments.
        aliasDto.Id = alias.Id;
        aliasDto.Name = alias.Name;
        aliasDto.Path = alias.Path;
        aliasDto.Hidden = alias.Hidden;
        
        return aliasDto;
    }

    public static void UpdateAliasFromAliasDto(Alias alias, AliasDto aliasDto)
    {
        // Both checks run before any write, so a mismatched type or id leaves the alias untouched.
        // They throw a plain Exception rather than returning a result.
        if (alias.Type != aliasDto.Type)
        {
            throw new Exception("Alias types do not match");
        }
        
        if (alias.Id != aliasDto.Id)
        {
            throw new Exception("Alias ids do not match");
        }
        
        // Shared fields are written before the type-specific switch, so even the early returns
        // below leave Name, Path and Hidden updated.
        alias.Name = aliasDto.Name;
        alias.Path = aliasDto.Path;
        alias.Hidden = aliasDto.Hidden;
        
        // Alias kinds with no case here, such as PhysicalAlias and WebDAVAlias, only receive the
        // shared fields above.
        switch (alias)
        {
            case S3BucketAlias s3BucketAlias:
            {
                // Reached only if Type matched but the DTO is a different class. In that case the
                // backend fields are left as they were.
                if (aliasDto is not S3BucketAliasDto s3BucketAliasDto)
                {
                    return;
                }
                s3BucketAlias.Bucket = s3BucketAliasDto.Bucket;
                s3BucketAlias.Region = s3BucketAliasDto.Region;
                s3BucketAlias.Delimiter = s3BucketAliasDto.Delimiter;
                break;
            }
            case GenericS3Alias genericS3Alias:
            {
                if (aliasDto is not GenericS3AliasDto genericS3AliasDto)
                {
                    return;
                }
                genericS3Alias.ServiceUrl = genericS3AliasDto.ServiceUrl;
                genericS3Alias.Bucket = genericS3AliasDto.Bucket;
                genericS3Alias.Delimiter = genericS3AliasDto.Delimiter;
                break;
            }
            case AzureContainerAlias azureContainerAlias:
            {
                if (aliasDto is not AzureContainerAliasDto azureContainerAliasDto)
                {
                    return;
                }
                azureContainerAlias.Container = azureContainerAliasDto.Container;
                azureContainerAlias.Delimiter = azureContainerAliasDto.Delimiter;
                break;
            }
            case GoogleCloudBucketAlias googleCloudBucketAlias:
            {
                if (aliasDto is not GoogleCloudBucketAliasDto googleCloudBucketAliasDto)
                {
                    return;
                }
                googleCloudBucketAlias.Bucket = googleCloudBucketAliasDto.Bucket;
                googleCloudBucketAlias.Delimiter = googleCloudBucketAliasDto.Delimiter;
                break;
            }
            case NetworkAlias networkAlias:
            {
                if (aliasDto is not NetworkAliasDto networkAliasDto)
                {
                    return;
                }
                networkAlias.Username = networkAliasDto.Username;
                break;
            }
        }
    }
}
