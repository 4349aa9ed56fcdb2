// Stand-in for Obratia.Glimpse.Locations.Aliases: location aliases, their settings-file/SignalR wrapper and JSON converter.
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Obratia.Glimpse.Locations.Aliases;

/// <summary>Read and written as its name under System.Text.Json too (the Newtonsoft side names it through StringEnumConverter).</summary>
[System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter<AliasType>))]
public enum AliasType
{
    Physical,
    Network,
    WebDAV,
    S3Bucket,
    GenericS3,
    AzureContainer,
    GoogleCloudBucket,
}

/// <summary>A named root ("::Name/...") for media paths.</summary>
public abstract class Alias
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; }
    public string Path { get; set; }
    public bool Hidden { get; set; }
    public abstract AliasType Type { get; }

    /// <summary>Makes the location reachable with the alias's credentials; nothing to do for most kinds.</summary>
    public virtual void Authenticate()
    {
    }

    public static AliasWrapper Wrap(Alias alias)
    {
        var wrapper = new AliasWrapper();
        AliasWrapper.CopyProperties(alias, wrapper);
        return wrapper;
    }

    public static Alias Create(AliasType type) => type switch
    {
        AliasType.Physical => new PhysicalAlias(),
        AliasType.Network => new NetworkAlias(),
        AliasType.WebDAV => new WebDAVAlias(),
        AliasType.S3Bucket => new S3BucketAlias(),
        AliasType.GenericS3 => new GenericS3Alias(),
        AliasType.AzureContainer => new AzureContainerAlias(),
        AliasType.GoogleCloudBucket => new GoogleCloudBucketAlias(),
        _ => throw new ArgumentOutOfRangeException(nameof(type), type, null),
    };
}

public class PhysicalAlias : Alias
{
    public override AliasType Type => AliasType.Physical;
}

public class WebDAVAlias : Alias
{
    public override AliasType Type => AliasType.WebDAV;
}

public class NetworkAlias : Alias
{
    public override AliasType Type => AliasType.Network;
    public string Username { get; set; }
    public string Password { get; set; }

    /// <summary>The stand-in expects the share to be mounted by the host already.</summary>
    public override void Authenticate()
    {
    }
}

public class S3BucketAlias : Alias
{
    public override AliasType Type => AliasType.S3Bucket;
    public string Bucket { get; set; }
    public string Region { get; set; }
    public string Delimiter { get; set; }
    public string AccessKey { get; set; }
    public string SecretAccessKey { get; set; }
}

public class GenericS3Alias : Alias
{
    public override AliasType Type => AliasType.GenericS3;
    public string Bucket { get; set; }
    public string ServiceUrl { get; set; }
    public string Delimiter { get; set; }
    public string AccessKey { get; set; }
    public string SecretAccessKey { get; set; }
}

public class AzureContainerAlias : Alias
{
    public override AliasType Type => AliasType.AzureContainer;
    public string Container { get; set; }
    public string Delimiter { get; set; }
    public string ConnectionString { get; set; }
}

public class GoogleCloudBucketAlias : Alias
{
    public override AliasType Type => AliasType.GoogleCloudBucket;
    public string Bucket { get; set; }
    public string Delimiter { get; set; }
    public string ConnectionString { get; set; }
}

/// <summary>
/// Flat form of any alias: the shape kept in the settings files (bound by the configuration binder
/// too) and sent over SignalR.
/// </summary>
public class AliasWrapper
{
    public AliasType Type { get; set; }
    public Guid Id { get; set; }
    public string Name { get; set; }
    public string Path { get; set; }
    public bool Hidden { get; set; }
    public string Username { get; set; }
    public string Password { get; set; }
    public string Bucket { get; set; }
    public string Region { get; set; }
    public string ServiceUrl { get; set; }
    public string Container { get; set; }
    public string Delimiter { get; set; }
    public string AccessKey { get; set; }
    public string SecretAccessKey { get; set; }
    public string ConnectionString { get; set; }

    public static Alias Unwrap(AliasWrapper wrapper)
    {
        var alias = Alias.Create(wrapper.Type);
        CopyProperties(wrapper, alias);
        return alias;
    }

    /// <summary>Copies every readable property of <paramref name="from"/> onto the writable one of the same name and type.</summary>
    internal static void CopyProperties(object from, object to)
    {
        foreach (var source in from.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            var target = to.GetType().GetProperty(source.Name, BindingFlags.Public | BindingFlags.Instance);
            if (target is { CanWrite: true } && target.PropertyType == source.PropertyType)
            {
                target.SetValue(to, source.GetValue(from));
            }
        }
    }
}

/// <summary>Reads an Alias of the kind its "type" field names; writes it as it is.</summary>
public class AliasConverter : JsonConverter
{
    public override bool CanWrite => false;

    public override bool CanConvert(Type objectType) => typeof(Alias).IsAssignableFrom(objectType);

    public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
    {
        if (reader.TokenType == JsonToken.Null)
        {
            return null;
        }
        var o = JObject.Load(reader);
        var typeToken = o.GetValue(nameof(Alias.Type), StringComparison.OrdinalIgnoreCase)
                        ?? throw new JsonSerializationException("Alias has no type");
        var type = typeToken.Type == JTokenType.Integer
            ? (AliasType)typeToken.Value<int>()
            : Enum.Parse<AliasType>(typeToken.Value<string>()!, true);
        var alias = Alias.Create(type);
        serializer.Populate(o.CreateReader(), alias);
        return alias;
    }

    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
    {
        throw new NotSupportedException();
    }
}
