/*
 * Turns a JSON alias object into the AliasDto subclass that its Type field names, so members that
 * only a subclass has, such as a bucket or container, are not lost. The object is loaded whole,
 * its Type is read, a matching empty DTO is created, and the serializer then fills it from the
 * same JSON. Only reading goes through here.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Obratia.Glimpse.Locations.Aliases;
using Obratia.Stanza.Appsettings.Dto;

namespace Obratia.Stanza.AppSettings;

/// <summary>
/// Reads an AliasDto argument (settings hub) as the DTO class its Type names; writing is left to
/// the default serializer.
/// </summary>
public class AliasDtoConverter : JsonConverter
{
    public override bool CanWrite => false;

    public override bool CanConvert(Type objectType) => objectType == typeof(AliasDto);

    public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
    {
        if (reader.TokenType == JsonToken.Null)
        {
            return null;
        }

        var json = JObject.Load(reader);
        // The Type key matches in any letter case, so "type" and "TYPE" both work; a missing key
        // throws rather than falling back to a default type.
        var typeToken = json.GetValue(nameof(AliasDto.Type), StringComparison.OrdinalIgnoreCase)
                        ?? throw new JsonSerializationException("Alias has no Type");
        // A number is cast directly, so an integer with no named AliasType member reaches the
        // default arm below and throws there; a name is parsed ignoring case, and an unknown name
        // makes Enum.Parse throw.
        var type = typeToken.Type == JTokenType.Integer
            ? (AliasType)typeToken.Value<int>()
            : Enum.Parse<AliasType>(typeToken.Value<string>()!, ignoreCase: true);

        AliasDto alias = type switch
        {
            AliasType.Physical => new PhysicalAliasDto(),
            AliasType.Network => new NetworkAliasDto(),
            AliasType.S3Bucket => new S3BucketAliasDto(),
            AliasType.GenericS3 => new GenericS3AliasDto(),
            AliasType.AzureContainer => new AzureContainerAliasDto(),
            AliasType.GoogleCloudBucket => new GoogleCloudBucketAliasDto(),
            AliasType.WebDAV => new WebDAVAliasDto(),
            _ => throw new JsonSerializationException($"Unknown alias type {type}")
        };

        // The original reader has already moved past this object, so a fresh reader over the
        // loaded JSON feeds Populate, which sets the members on the chosen instance.
        using var aliasReader = json.CreateReader();
        serializer.Populate(aliasReader, alias);
        return alias;
    }

    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer) =>
        throw new NotSupportedException();
}
