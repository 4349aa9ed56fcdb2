/*
 * Produces the validation messages for a location alias lazily, one message per broken rule. A
 * domain Alias is first turned into its DTO, so both entry points share one set of rules. The name
 * is checked for every alias. The switch then runs at most one type-specific case, so a generic S3
 * alias with a blank name, a blank bucket and a bad service URL yields three messages.
 */
using Obratia.Glimpse.Locations.Aliases;
using Obratia.Stanza.Appsettings.Dto;

namespace Obratia.Stanza.AppSettings;

/// <summary>
/// Checks a location alias before the settings writer stores it; no message means valid.
/// </summary>
public static class AliasValidator
{
    public static IEnumerable<string> ValidateAlias(Alias alias) => ValidateDto(AliasDto.FromAlias(alias));

    public static IEnumerable<string> ValidateDto(AliasDto alias)
    {
        if (string.IsNullOrWhiteSpace(alias.Name))
        {
            yield return "Alias name must not be empty";
        }

        switch (alias)
        {
            // The path only has to be non-blank here; its form is not checked.
            case PhysicalAliasDto or NetworkAliasDto when string.IsNullOrWhiteSpace(alias.Path):
                yield return "Alias path must not be empty";
                break;
            case WebDAVAliasDto when !IsHttpUrl(alias.Path):
                yield return "WebDAV alias path must be an http or https URL";
                break;
            // Both bucket cases share one message; an S3 or Google bucket alias that has a bucket
            // matches no case and leaves the switch without a message.
            case S3BucketAliasDto s3 when string.IsNullOrWhiteSpace(s3.Bucket):
            case GoogleCloudBucketAliasDto google when string.IsNullOrWhiteSpace(google.Bucket):
                yield return "Alias bucket must not be empty";
                break;
            // The generic S3 case has no guard, so it checks both its rules and can yield two
            // messages.
            case GenericS3AliasDto genericS3:
                if (string.IsNullOrWhiteSpace(genericS3.Bucket))
                {
                    yield return "Alias bucket must not be empty";
                }
                if (!IsHttpUrl(genericS3.ServiceUrl))
                {
                    yield return "Alias service URL must be an http or https URL";
                }
                break;
            case AzureContainerAliasDto azure when string.IsNullOrWhiteSpace(azure.Container):
                yield return "Alias container must not be empty";
                break;
        }
    }

    /// <summary>
    /// TryCreate returns false for null, so a missing URL also counts as invalid.
    /// </summary>
    private static bool IsHttpUrl(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
}
