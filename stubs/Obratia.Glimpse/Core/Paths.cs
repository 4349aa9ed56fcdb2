// Stand-in for Obratia.Glimpse.Core paths: GlimPath and its kinds, IPhysicalPathResolver and its alias-based resolver.
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Obratia.Glimpse.Locations.Aliases;

namespace Obratia.Glimpse.Core;

/// <summary>A resolved media location; OriginalPath is the string as the user gave it.</summary>
[JsonConverter(typeof(GlimPathConverter))]
public abstract class GlimPath
{
    public string Path { get; init; }
    public string OriginalPath { get; init; }

    public override string ToString() => OriginalPath;
}

public sealed class LocalPath : GlimPath { }

public sealed class NetworkPath : GlimPath { }

public sealed class HttpPath : GlimPath { }

public sealed class S3Path : GlimPath
{
    public string AccessKey { get; init; }
    public string SecretAccessKey { get; init; }
    public string Region { get; init; }
    public string Bucket { get; init; }
}

public sealed class GenericS3Path : GlimPath
{
    public string AccessKey { get; init; }
    public string SecretAccessKey { get; init; }
    public string ServerUrl { get; init; }
    public string Bucket { get; init; }
}

public sealed class GoogleCloudPath : GlimPath
{
    public string ConnectionString { get; init; }
    public string Bucket { get; init; }
}

public sealed class AzurePath : GlimPath
{
    public string ConnectionString { get; init; }
    public string Container { get; init; }
}

/// <summary>Writes a GlimPath as its kind name plus its string properties, and reads it back.</summary>
public class GlimPathConverter : JsonConverter
{
    private const string KindKey = "Kind";

    public override bool CanConvert(Type objectType) => typeof(GlimPath).IsAssignableFrom(objectType);

    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
    {
        var o = new JObject { [KindKey] = value!.GetType().Name };
        foreach (var p in value.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            o[p.Name] = (string?)p.GetValue(value);
        }
        o.WriteTo(writer);
    }

    public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
    {
        if (reader.TokenType == JsonToken.Null)
        {
            return null;
        }
        var o = JObject.Load(reader);
        var kind = o.GetValue(KindKey, StringComparison.OrdinalIgnoreCase)?.Value<string>();
        var type = typeof(GlimPath).Assembly.GetType($"{typeof(GlimPath).Namespace}.{kind}");
        if (type == null || !typeof(GlimPath).IsAssignableFrom(type))
        {
            throw new JsonSerializationException($"Unknown path kind '{kind}'");
        }
        var path = Activator.CreateInstance(type)!;
        foreach (var p in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            p.SetValue(path, o.GetValue(p.Name, StringComparison.OrdinalIgnoreCase)?.Value<string>());
        }
        return path;
    }
}

public interface IPhysicalPathResolver
{
    GlimPath ResolvePath(string path);
}

/// <summary>
/// "::alias/rest" becomes the path kind of that location alias, with rest below the alias root;
/// any other string is a local path. An unknown alias throws.
/// </summary>
public class PhysicalPathResolver : IPhysicalPathResolver
{
    private const string AliasPrefix = "::";
    private readonly Func<List<Alias>> _aliases;

    public PhysicalPathResolver(Func<List<Alias>> aliases)
    {
        _aliases = aliases;
    }

    public GlimPath ResolvePath(string path)
    {
        if (path == null || !path.StartsWith(AliasPrefix))
        {
            return new LocalPath { Path = path, OriginalPath = path };
        }

        var rest = path[AliasPrefix.Length..];
        var separator = rest.IndexOfAny(new[] { '/', '\\' });
        var name = separator < 0 ? rest : rest[..separator];
        var relative = separator < 0 ? "" : rest[(separator + 1)..];

        var alias = _aliases().FirstOrDefault(a => a.Name == name)
                    ?? throw new DirectoryNotFoundException($"Location alias '{name}' not found");

        return alias switch
        {
            PhysicalAlias => new LocalPath { Path = Combine(alias.Path, relative), OriginalPath = path },
            NetworkAlias => new NetworkPath { Path = Combine(alias.Path, relative), OriginalPath = path },
            WebDAVAlias => new HttpPath { Path = UrlCombine(alias.Path, relative), OriginalPath = path },
            S3BucketAlias s3 => new S3Path
            {
                Path = KeyCombine(s3.Path, relative), OriginalPath = path, Bucket = s3.Bucket, Region = s3.Region,
                AccessKey = s3.AccessKey, SecretAccessKey = s3.SecretAccessKey,
            },
            GenericS3Alias gs3 => new GenericS3Path
            {
                Path = KeyCombine(gs3.Path, relative), OriginalPath = path, Bucket = gs3.Bucket, ServerUrl = gs3.ServiceUrl,
                AccessKey = gs3.AccessKey, SecretAccessKey = gs3.SecretAccessKey,
            },
            AzureContainerAlias azure => new AzurePath
            {
                Path = KeyCombine(azure.Path, relative), OriginalPath = path, Container = azure.Container,
                ConnectionString = azure.ConnectionString,
            },
            GoogleCloudBucketAlias google => new GoogleCloudPath
            {
                Path = KeyCombine(google.Path, relative), OriginalPath = path, Bucket = google.Bucket,
                ConnectionString = google.ConnectionString,
            },
            _ => throw new NotSupportedException($"Location alias type {alias.Type} is not supported"),
        };
    }

    private static string Combine(string root, string relative) =>
        relative.Length == 0 ? root : System.IO.Path.Combine(root ?? "", relative);

    private static string UrlCombine(string root, string relative) =>
        relative.Length == 0 ? root : $"{root.TrimEnd('/')}/{relative.Replace('\\', '/')}";

    /// <summary>Object key in a bucket or container, with the leading "/" callers strip.</summary>
    private static string KeyCombine(string root, string relative)
    {
        var parts = new[] { root?.Trim('/', '\\'), relative.Replace('\\', '/') }.Where(s => !string.IsNullOrEmpty(s));
        return "/" + string.Join('/', parts);
    }
}
