/*
 * Runs moto and Azurite as local child processes and then drives the service's cloud aliases
 * against them, for generic S3, plain HTTP and Azure blob. CloudStores is an xUnit class fixture,
 * so one instance serves every test in CloudStorageJobsTests: it picks its ports when constructed
 * and starts both emulators in InitializeAsync, before the tests use the S3Url and AzureConnection
 * it exposes. Each test first writes objects straight into an emulator. It then registers aliases
 * through the settings hub and waits until the service's alias resolver sees them. Finally it
 * reads the objects back by "::alias/file" paths through the service's REST API and its projects
 * and manager hubs.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using Azure.Storage.Blobs;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Obratia.Glimpse.Locations.Aliases;
using Xunit;

namespace Obratia.Stanza.Tests;

/// <summary>The stores' emulators on free loopback ports: moto's server mode for S3 and generic S3, Azurite for Azure blob.</summary>
public sealed class CloudStores : IAsyncLifetime
{
    // Azurite's published development account
    public const string AzureKey = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";
    /// <summary>
    /// Ports are chosen when the fixture is constructed but bound only later by the child
    /// processes, which receive them on their command lines.
    /// </summary>
    public int S3Port { get; } = ServiceHost.FreePort();
    public int BlobPort { get; } = ServiceHost.FreePort();
    public string S3Url => $"http://127.0.0.1:{S3Port}";
    public string AzureConnection =>
        $"DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;AccountKey={AzureKey};BlobEndpoint=http://127.0.0.1:{BlobPort}/devstoreaccount1;";
    private readonly List<Process> _processes = [];
    /// <summary>
    /// A fresh GUID-named folder per fixture keeps Azurite's storage separate from any earlier run;
    /// DisposeAsync deletes it.
    /// </summary>
    private readonly string _azuriteData = Path.Combine(Path.GetTempPath(), "azurite-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Azurite is installed into the repository's .ci folder only when its launcher script is
    /// missing, so later runs reuse it. Both servers are then started, and the method returns only
    /// once each port accepts a TCP connection.
    /// </summary>
    public async Task InitializeAsync()
    {
        var azurite = Path.Combine(RepoRoot(), ".ci", "azurite");
        var bin = Path.Combine(azurite, "node_modules", ".bin", "azurite-blob");
        if (!File.Exists(bin))
            await Run("npm", $"install --no-audit --no-fund --prefix \"{azurite}\" azurite@3.37.0");
        Start("python3", $"-m moto.server -H 127.0.0.1 -p {S3Port}");
        Start(bin, $"--blobHost 127.0.0.1 --blobPort {BlobPort} --location \"{_azuriteData}\" --skipApiVersionCheck --loose --silent");
        await WaitForPort(S3Port);
        await WaitForPort(BlobPort);
    }

    /// <summary>
    /// Kill(true) ends each process together with its child processes. This matters for launchers
    /// such as the npm .bin script, which may leave the actual server running in a child.
    /// </summary>
    public Task DisposeAsync()
    {
        foreach (var process in _processes)
        {
            process.Kill(true);
            process.Dispose();
        }
        if (Directory.Exists(_azuriteData))
            Directory.Delete(_azuriteData, true);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Walks up from the test binaries' folder until it finds the solution file, so the tests must
    /// run from inside the repository tree.
    /// </summary>
    private static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir!.FullName, "Obratia.Stanza.slnx")))
            dir = dir.Parent;
        return dir.FullName;
    }

    /// <summary>
    /// Both output streams are redirected and read into empty handlers. Draining them keeps a
    /// chatty server from blocking once its pipe buffers fill.
    /// </summary>
    private void Start(string file, string arguments)
    {
        var info = new ProcessStartInfo(file, arguments) { RedirectStandardOutput = true, RedirectStandardError = true };
        var process = Process.Start(info)!;
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        _processes.Add(process);
    }

    /// <summary>
    /// Waits at most five minutes; WaitAsync throws a TimeoutException past that. The exit code is
    /// not checked, so a failed install shows up later, when the launcher is started.
    /// </summary>
    private static async Task Run(string file, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(file, arguments))!;
        await process.WaitForExitAsync().WaitAsync(TimeSpan.FromMinutes(5));
    }

    /// <summary>
    /// Retries a TCP connect every 200 ms. The exception filter lets a SocketException escape once
    /// 30 seconds have passed, which fails fixture initialisation.
    /// </summary>
    private static async Task WaitForPort(int port)
    {
        var until = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync("127.0.0.1", port);
                return;
            }
            catch (SocketException) when (DateTime.UtcNow < until)
            {
                await Task.Delay(200);
            }
        }
    }
}

/// <summary>
/// The "service" collection shares one running ServiceHost with the other test classes in it, while
/// CloudStores is created once for this class.
/// </summary>
[Collection("service")]
public class CloudStorageJobsTests(ServiceHost service, CloudStores stores) : IClassFixture<CloudStores>
{
    /// <summary>
    /// The TTML holds a single paragraph, and the tests find its text in a project's TTML after an
    /// import.
    /// </summary>
    private const string Captions = """
        <?xml version="1.0" encoding="UTF-8"?>
        <tt xmlns="http://www.w3.org/ns/ttml" xml:lang="en"><body><div><p begin="1s" end="2s">Caption from the cloud</p></div></body></tt>
        """;

    /// <summary>
    /// The null-forgiving operators mean that a reply without a "resultType" string throws here
    /// instead of comparing as null.
    /// </summary>
    private static string ResultType(JObject result) => result["resultType"]!.Value<string>()!;

    /// <summary>
    /// Posts through the REST API rather than a hub. subtitleFile is serialised even when null, and
    /// a non-null alias path makes the service load that subtitle into the new project.
    /// </summary>
    private async Task<(Guid Project, Guid Program)> AddProject(string name, string? subtitleFile = null)
    {
        var response = await service.Client.PostAsync("api/projects/add-project", new StringContent(JsonConvert.SerializeObject(new
        {
            projectName = name, language = "en-US", dueDateTime = "2030-01-01 12:00:00", subtitleFile,
            configuration = new { mode = "CEA_608", maxLineCount = 4, maxLineLength = 32 }
        }), Encoding.UTF8, "application/json"));
        var project = JToken.Parse(await response.Content.ReadAsStringAsync());
        // Returns the project id and the id of its first program, which the import and TTML
        // endpoints take together.
        return ((Guid)project["id"]!, (Guid)project["programs"]![0]!["id"]!);
    }

    /// <summary>Adds the aliases as a user does and waits (bounded) until the settings file's reload hands them to the path resolver.</summary>
    private async Task AddAliases(params object[] aliases)
    {
        // Each alias must come back as Success from the settings hub before the test waits for it.
        await using var settings = await service.Hub("/hubs/settings");
        foreach (var alias in aliases)
            Assert.Equal("Success", ResultType(await settings.InvokeAsync<JObject>("AddAlias", alias)));
        // Names are read by serialising each anonymous object, so every alias object passed in
        // must have a "name" property.
        var names = aliases.Select(a => JObject.FromObject(a)["name"]!.Value<string>()).ToArray();
        var resolver = service.Service<Func<List<Alias>>>();
        // Polls the resolver taken from the service's container up to 100 times at 100 ms, about
        // ten seconds. If an alias is still missing after that, the loop simply ends and the test
        // goes on.
        for (var i = 0; i < 100 && !names.All(n => resolver().Any(a => a.Name == n)); i++)
            await Task.Delay(100);
    }

    /// <summary>A second of 16 kHz mono PCM16 silence as a RIFF WAV file.</summary>
    private static byte[] Wav()
    {
        var wav = new MemoryStream();
        using (var w = new BinaryWriter(wav, Encoding.ASCII, true))
        {
            // The RIFF size is 36 + 3200. The 36 is 4 bytes for "WAVE", 24 for the fmt chunk with
            // its header, and 8 for the data chunk header.
            w.Write("RIFF"u8); w.Write(36 + 3200); w.Write("WAVEfmt "u8);
            // The fmt fields are PCM, one channel, 16000 Hz, byte rate 16000 × 1 × 2 = 32000,
            // block align 2 and 16 bits per sample.
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(16000); w.Write(32000); w.Write((short)2); w.Write((short)16);
            // The data chunk holds 3200 zero bytes, that is 1600 samples of 16 bits.
            w.Write("data"u8); w.Write(3200); w.Write(new byte[3200]);
        }
        return wav.ToArray();
    }

    private Task PutS3(string bucket, string key, string text, bool anyoneMayRead = false) =>
        PutS3(bucket, key, Encoding.UTF8.GetBytes(text), anyoneMayRead);

    private async Task PutS3(string bucket, string key, byte[] bytes, bool anyoneMayRead = false)
    {
        using var http = new HttpClient();
        // This PUT creates the bucket. Its response is not checked, so a second call for a bucket
        // that already exists still goes on to upload the object.
        await http.PutAsync($"{stores.S3Url}/{bucket}", null);
        var content = new ByteArrayContent(bytes);
        // A public-read ACL lets the object be fetched over unsigned HTTP, which the WebDAV alias
        // uses; generic.txt is left private, so it is reachable only through the keyed GenericS3
        // alias.
        if (anyoneMayRead)
            content.Headers.Add("x-amz-acl", "public-read");
        (await http.PutAsync($"{stores.S3Url}/{bucket}/{key}", content)).EnsureSuccessStatusCode();
    }

    /// <summary>Plain text is fetched by the service; the media format, captions import, subtitle format and media properties are read by the engine from the address.</summary>
    [Fact]
    public async Task GenericS3AndHttpAliases_PlainTextMediaFormatAndCaptions_ReadFromPresignedUrlOrAddress()
    {
        await PutS3("media", "texts/generic.txt", "Words in generic S3.");
        await PutS3("media", "texts/http.txt", "Words over HTTP.", true);
        await PutS3("media", "texts/clip.wav", Wav(), true);
        await PutS3("media", "texts/captions.ttml", Captions, true);
        // Both aliases point at the same texts folder of the media bucket, one through signed S3
        // calls and one through its plain address.
        await AddAliases(
            new { type = "GenericS3", name = "minio", path = "texts", bucket = "media", serviceUrl = stores.S3Url, accessKey = "key", secretAccessKey = "secret" },
            new { type = "WebDAV", name = "web", path = $"{stores.S3Url}/media/texts" });

        var (id, program) = await AddProject("Cloud text");
        await using var hub = await service.Hub("/hubs/projects");
        // Both plain-text imports go into the same program, and after each import its text is
        // looked for in that program's TTML.
        foreach (var (file, words) in new[] { ("::minio/generic.txt", "Words in generic S3."), ("::web/http.txt", "Words over HTTP.") })
        {
            Assert.Equal("Success", ResultType(await hub.InvokeAsync<JObject>("ImportFromServer", id, program, ImportType.PLAINTEXT, file, "", "{}")));
            Assert.Contains(words, await service.Client.GetStringAsync($"api/projects/{id}/{program}/ttml"));
        }
        foreach (var alias in new[] { "::minio/", "::web/" })
        {
            // The container-format endpoint has to read the WAV header through each alias in order
            // to answer "wave".
            var format = await service.Client.PostAsync($"api/projects/container-format?path={Uri.EscapeDataString(alias + "clip.wav")}", null);
            Assert.Equal("wave", await format.Content.ReadAsStringAsync());
            // A new project per alias keeps each captions import from being hidden by the other
            // alias's caption, which has the same text.
            var (captionsId, captionsProgram) = await AddProject("Cloud captions " + alias);
            Assert.Equal("Success", ResultType(await hub.InvokeAsync<JObject>("ImportFromServer", captionsId, captionsProgram, ImportType.CAPTIONS, alias + "captions.ttml", "", "")));
            Assert.Contains(">Caption from the cloud</p>", await service.Client.GetStringAsync($"api/projects/{captionsId}/{captionsProgram}/ttml"));
            Assert.Equal(Obratia.Dib.SubtitleFormat.TTML, await hub.InvokeAsync<uint>("GetFileFormat", alias + "captions.ttml"));
        }
        // The engine opens the generic S3 media by a pre-signed address.
        await using var manager = await service.Hub("/hubs/manager");
        // The single audio entry must match the WAV header that Wav wrote: one channel at 16000
        // Hz.
        var audio = Assert.Single((await manager.InvokeAsync<JObject>("GetMediaProperties", "::minio/clip.wav", Array.Empty<string>(), false))["audioInformation"]!);
        Assert.Equal((1, 16000), ((int)audio["channels"]!, (int)audio["sampleRate"]!));
    }

    [Fact]
    public async Task AzureBlob_CaptionsImportNewProjectSubtitleAndMediaFormat_DownloadedToATempFile()
    {
        // Uses the Azure SDK directly against Azurite, with the same connection string the alias
        // is given.
        var container = new BlobContainerClient(stores.AzureConnection, "captions");
        await container.CreateIfNotExistsAsync();
        await container.GetBlobClient("shows/one.ttml").UploadAsync(BinaryData.FromString(Captions), true);
        // The blob sits under shows/, the alias's path. The test expects ::azurecaps/one.ttml to
        // resolve to shows/one.ttml.
        await AddAliases(new { type = "AzureContainer", name = "azurecaps", path = "shows", container = "captions", connectionString = stores.AzureConnection });

        // Passing the alias path as subtitleFile loads the captions while the project is being
        // created.
        var (id, program) = await AddProject("Azure captions", "::azurecaps/one.ttml");
        Assert.Contains(">Caption from the cloud</p>", await service.Client.GetStringAsync($"api/projects/{id}/{program}/ttml"));

        var (other, otherProgram) = await AddProject("Azure import");
        await using var hub = await service.Hub("/hubs/projects");
        Assert.Equal("Success", ResultType(await hub.InvokeAsync<JObject>("ImportFromServer", other, otherProgram, ImportType.CAPTIONS, "::azurecaps/one.ttml", "", "")));
        Assert.Contains(">Caption from the cloud</p>", await service.Client.GetStringAsync($"api/projects/{other}/{otherProgram}/ttml"));
        // A blob that does not exist under the alias makes the hub call fail, which reaches the
        // client as an exception.
        await Assert.ThrowsAnyAsync<Exception>(() => hub.InvokeAsync<JObject>("ImportFromServer", other, otherProgram, ImportType.CAPTIONS, "::azurecaps/none.ttml", "", ""));

        // Uploaded after the alias was registered, which shows that the blob is looked up when
        // requested.
        await container.GetBlobClient("shows/tone.wav").UploadAsync(new BinaryData(Wav()), true);
        var format = await service.Client.PostAsync($"api/projects/container-format?path={Uri.EscapeDataString("::azurecaps/tone.wav")}", null);
        Assert.Equal("wave", await format.Content.ReadAsStringAsync());
    }
}
