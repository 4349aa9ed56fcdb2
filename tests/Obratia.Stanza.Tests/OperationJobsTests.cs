/*
 * Tests long-running operations against a running service: exports, caption extraction, automatic
 * timing and cancellation. It also tests a two-process, load-balanced setup in which a main node
 * hands work to a remote worker node. OperationTestsBase holds the shared steps: it makes input
 * media in the temp folder, creates a project with a captions program, starts an operation by
 * route and collects its ids, and polls an operation until it is Finished, Failed or Cancelled.
 * OperationJobsTests runs these steps against the shared ServiceHost. RemoteWorkerTests starts its
 * own StanzaService processes and points the base at the main node through a static client.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Obratia.Stanza.Tests;

/// <summary>Media, projects and operation calls for the operation tests.</summary>
public abstract class OperationTestsBase(Func<HttpClient> client)
{
    /// <summary>
    /// Two captions, at 1.0–2.5 s and 3.0–4.0 s. Tests look for their text, and for the
    /// 00:00:01.000 begin time, in the results.
    /// </summary>
    protected const string Captions =
        "<tt xmlns=\"http://www.w3.org/ns/ttml\" xml:lang=\"en\"><body><div>" +
        "<p begin=\"00:00:01.000\" end=\"00:00:02.500\">Hello there</p>" +
        "<p begin=\"00:00:03.000\" end=\"00:00:04.000\">Second line</p></div></body></tt>";

    /// <summary>
    /// The client is taken from the delegate on each use rather than stored, so the derived class
    /// decides which service the calls reach.
    /// </summary>
    protected HttpClient Client => client();

    protected static string TempFile(string extension, byte[] content)
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);
        File.WriteAllBytes(path, content);
        return path;
    }

    /// <summary>A YUV4MPEG2 header and one black frame at 29.97 fps: video the engine reads properties from.</summary>
    protected static string Video() => TempFile(".y4m",
        [.. "YUV4MPEG2 W16 H16 F30000:1001 Ip A1:1 C420jpeg\nFRAME\n"u8, .. new byte[16 * 16 * 3 / 2]]);

    /// <summary>A mono 16 kHz WAV of a 440 Hz tone.</summary>
    protected static string Wav(int seconds)
    {
        // Same WAV layout as a 16 kHz mono 16-bit file, with sizes that scale with the length. For
        // 5 s, the data chunk is 5 × 32000 = 160000 bytes and the RIFF size is 160036.
        using var wav = new MemoryStream();
        // Disposing the writer flushes it before ToArray reads the stream, and
        // MemoryStream.ToArray still works on a closed stream.
        using (var writer = new BinaryWriter(wav))
        {
            writer.Write("RIFF"u8); writer.Write(36 + seconds * 32000); writer.Write("WAVEfmt "u8); writer.Write(16);
            writer.Write((short)1); writer.Write((short)1); writer.Write(16000); writer.Write(32000); writer.Write((short)2); writer.Write((short)16);
            writer.Write("data"u8); writer.Write(seconds * 32000);
            // One second of 440 Hz samples is built once as a 32000-byte buffer and written once
            // per second. A 900 s file therefore costs a single second of computation.
            var second = Enumerable.Range(0, 16000).SelectMany(i => BitConverter.GetBytes((short)(8000 * Math.Sin(2 * Math.PI * 440 * i / 16000)))).ToArray();
            for (var i = 0; i < seconds; i++)
            {
                writer.Write(second);
            }
        }
        return TempFile(".wav", wav.ToArray());
    }

    /// <summary>
    /// Returns the project id and the id of its added program. With the defaults, the project has
    /// no media and the program holds the two Captions lines.
    /// </summary>
    protected async Task<(string Project, string Program)> NewProject(string ttml = Captions, string? videoFile = null)
    {
        var project = await PostJson("/api/projects/add-project", new { projectName = "ops", language = "en", videoFile });
        var program = await PostJson($"/api/projects/{project["id"]}/add-program", new { name = "Captions", ttml });
        return (project["id"]!.ToString(), program["entity"]!["id"]!.ToString());
    }

    protected async Task<JObject> PostJson(string url, object? body = null)
    {
        var response = await Client.PostAsJsonAsync(url, body);
        response.EnsureSuccessStatusCode();
        return JObject.Parse(await response.Content.ReadAsStringAsync());
    }

    /// <summary>Starts an operation by its route and returns its id(s).</summary>
    protected async Task<string[]> Start(string url)
    {
        var result = await PostJson(url);
        Assert.Equal("Success", result["resultType"]?.ToString());
        // A route answers entity either as one operation object or as an array of them, and both
        // shapes come back as an id array. Callers usually pass it to Assert.Single.
        return result["entity"] is JArray many ? many.Select(o => o["id"]!.ToString()).ToArray() : [result["entity"]!["id"]!.ToString()];
    }

    protected async Task<JObject> Operation(string id) => JObject.Parse(await Client.GetStringAsync($"/api/operations/{id}"));

    protected async Task<JObject> Ended(string id, int seconds = 60)
    {
        // Polls every 200 ms. The delay runs as the loop's step, after each read that has not
        // ended.
        for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; await Task.Delay(200))
        {
            var operation = await Operation(id);
            if (operation["status"]!.ToString() is "Finished" or "Failed" or "Cancelled")
            {
                return operation;
            }
        }
        // The timeout message carries a fresh read of the status, which may differ from the last
        // one seen in the loop.
        throw new TimeoutException($"operation {id} still {(await Operation(id))["status"]}");
    }

}

/// <summary>Long-running operations from the service's routes and hub, run by its child worker.</summary>
[Collection("service")]
public class OperationJobsTests(ServiceHost service) : OperationTestsBase(() => service.Client)
{
    [Fact]
    public async Task Exports_RunOnTheWorker_LandInTheExportLocation_DownloadAndDelete()
    {
        // Both lists are filled from SignalR callbacks on other threads, hence the locks here and
        // at the checks below.
        var lists = new List<JArray>();
        var progress = new List<string>();
        await using var hub = await service.Hub("/hubs/projects", c =>
        {
            c.On<JArray>("NotifyProjectLongRunningOperations", list => { lock (lists) lists.Add(list); });
            c.On<Guid, float>("NotifyProjectLongRunningOperationsProgress", (id, _) => { lock (progress) progress.Add(id.ToString()); });
        });
        var (project, program) = await NewProject();
        var video = Video();
        // The teletext settings are a JSON array escaped for the query string. Page 888 comes back
        // later in the mxf operation's details.
        var teletext = Uri.EscapeDataString("[{\"Page\":888}]");
        // Each key is the expected file extension of its export. The key embed.mov stays distinct
        // from mov, while its last dot-part is the extension that gets checked.
        var exports = new Dictionary<string, string>
        {
            ["srt"] = $"export-subtitle-file?programIds={program}&format=srt",
            ["scc"] = $"export-caption-file?programIds={program}&format=scc&framerate=29.97",
            ["ttml"] = $"export-ttml?programIds={program}&profile=0&timeFormat=0",
            ["mcc"] = $"export-mcc?programIds={program}&framerate=29.97",
            ["zip"] = $"export-avid?programIds={program}&framerate=29.97",
            ["mov"] = $"export-subtitle-overlay?programIds={program}&framerate=25&width=320&height=180",
            ["mp4"] = $"export-subtitle-burn-in?programIds={program}&video={video}&width=320&height=180&format=mp4&bitrate=1000",
            ["embed.mov"] = $"export-embed-cc?programIds={program}&video={video}&format=mov&type=c608",
            ["mxf"] = $"export-teletext?programIds={program}&video={video}&settings={teletext}",
            ["ts"] = $"export-dvb-teletext?programIds={program}&video={video}&settings={teletext}",
        };
        var ids = new Dictionary<string, string>();
        foreach (var (extension, route) in exports)
        {
            // Every export is started before any is awaited, so they run on the worker at the same
            // time.
            ids[extension] = Assert.Single(await Start($"/api/projects/{project}/{route}"));
        }

        foreach (var (extension, id) in ids)
        {
            var operation = await Ended(id);
            Assert.True(operation["status"]!.ToString() == "Finished", $"{extension}: {operation["error"]}");
            var file = operation["downloadFilePath"]!.ToString();
            // Each result must land in the data folder's export directory. Its extension is the
            // key's last dot-part, so embed.mov expects .mov.
            Assert.Equal(Path.Combine(service.Data, "export"), Path.GetDirectoryName(file));
            Assert.Equal("." + extension.Split('.').Last(), Path.GetExtension(file));
            // processingHost must be a localhost URL, since the shared service runs its child
            // worker on this machine.
            Assert.StartsWith("http://localhost:", operation["processingHost"]!.ToString());

            // Both result routes must serve the same file, with its name in Content-Disposition
            // and its exact bytes.
            foreach (var route in new[] { $"/api/projects/{id}/result", $"/api/operations/{id}/result" })
            {
                var download = await Client.GetAsync(route);
                Assert.Equal(HttpStatusCode.OK, download.StatusCode);
                Assert.Equal(Path.GetFileName(file), download.Content.Headers.ContentDisposition!.FileName);
                Assert.Equal(await File.ReadAllBytesAsync(file), await download.Content.ReadAsByteArrayAsync());
            }
        }

        // Caption and subtitle files come from the program's captions; the Avid export is a zip of the AAF folder.
        Assert.Contains("Hello there", await File.ReadAllTextAsync((await Operation(ids["srt"]))["downloadFilePath"]!.ToString()));
        using (var zip = ZipFile.OpenRead((await Operation(ids["zip"]))["downloadFilePath"]!.ToString()))
        {
            Assert.NotEmpty(zip.Entries);
        }
        Assert.Contains((await Operation(ids["mxf"]))["details"]!, d => d.ToString() == "Teletext pages: 888");

        // Pushed to the hub's clients: progress, and the list with each operation finished.
        lock (lists)
        {
            // Each started operation must appear as Finished in at least one pushed list. Progress
            // is only required for the zip export.
            Assert.All(ids.Values, id => Assert.Contains(lists, l => l.Any(o => o["id"]!.ToString() == id && o["status"]!.ToString() == "Finished")));
        }
        lock (progress)
        {
            Assert.Contains(ids["zip"], progress);
        }

        var srt = (await Operation(ids["srt"]))["downloadFilePath"]!.ToString();
        // Deleting through the hub must remove the result file and drop the operation from the
        // list. Its result route then answers 404.
        var deleted = await hub.InvokeAsync<JObject>("DeleteOperationResult", ids["srt"], project);
        Assert.Equal("Success", deleted["resultType"]?.ToString());
        Assert.False(File.Exists(srt));
        Assert.DoesNotContain(JArray.Parse(await Client.GetStringAsync("/api/operations")), o => o["id"]!.ToString() == ids["srt"]);
        Assert.Equal(HttpStatusCode.NotFound, (await Client.GetAsync($"/api/projects/{ids["srt"]}/result")).StatusCode);
    }

    [Fact]
    public async Task ExtractEmbeddedCaptions_FillTheProgram_AndTheCombinedRoutesReturnTheExport()
    {
        // The project's media is the Captions TTML written as a file. After extraction on channel
        // 1, the program's TTML must contain its text.
        var media = TempFile(".ttml", System.Text.Encoding.UTF8.GetBytes(Captions));
        var project = await PostJson("/api/projects/add-project", new { projectName = "extract", videoFile = media });
        // Adding a project with media gives it a first program without any add-program call, and
        // extraction fills that program.
        var program = project["programs"]![0]!["id"];
        var id = Assert.Single(await Start($"/api/projects/{project["id"]}/{program}/extract-embedded-captions?channel=1"));
        Assert.Equal("Finished", (await Ended(id))["status"]!.ToString());
        Assert.Contains("Hello there", await Client.GetStringAsync($"/api/projects/{project["id"]}/{program}/ttml"));

        // Each combined route takes addProject plus one command object. It answers the exported
        // file directly in its response, with the listed extension.
        foreach (var (route, command, extension) in new (string, object, string)[]
                 {
                     ("captions", new { extractAndExportCaptions = new { channel = 1, format = "srt", framerate = 29.97 } }, ".srt"),
                     ("ttml", new { extractAndExportTtml = new { channel = 1 } }, ".ttml"),
                 })
        {
            // The body is built as a JObject so that addProject can be added next to the anonymous
            // command's own property.
            var body = JObject.FromObject(command);
            body["addProject"] = JObject.FromObject(new { projectName = "combined", videoFile = media });
            var response = await Client.PostAsync($"/api/projects/add-project-extract-and-export-{route}",
                new StringContent(body.ToString(), System.Text.Encoding.UTF8, "application/json"));
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal(extension, Path.GetExtension(response.Content.Headers.ContentDisposition!.FileName));
            Assert.Contains("Hello there", await response.Content.ReadAsStringAsync());
        }
    }

    [Fact]
    public async Task AutoTimeStamp_TimesTheCaptionsFromTheRecognizersWords()
    {
        // Five seconds of tone under the default two captions.
        var (project, program) = await NewProject(videoFile: Wav(5));
        var id = Assert.Single(await Start($"/api/projects/{project}/{program}/auto-time-stamp?language=en"));
        var operation = await Ended(id);
        Assert.True(operation["status"]!.ToString() == "Finished", operation["error"]?.ToString());
        var ttml = await Client.GetStringAsync($"/api/projects/{project}/{program}/ttml");
        // The stand-in recognizer spreads the script's words over the 5 s of tone.
        Assert.Contains("begin=\"00:00:00.000\" end=\"00:00:02.500\"", ttml);
        // The first caption now begins at 0 instead of its original 1.0 s, which shows the timing
        // came from the recognizer.
        Assert.Contains("confidence=\"1\"", ttml);
    }

    [Fact]
    public async Task CancelRunningOperation_StopsItsRunner()
    {
        // Runner processes are recognized by their executable path beside the test binaries.
        // Processes whose main module cannot be read are skipped.
        var runner = Path.Combine(AppContext.BaseDirectory, "Obratia.Stanza.AtsRunner");
        int[] Runners() => System.Diagnostics.Process.GetProcesses().Where(p =>
        {
            try { return p.MainModule?.FileName == runner; } catch { return false; }
        }).Select(p => p.Id).ToArray();
        // Runners already alive before the test are excluded, so only a runner that this operation
        // starts counts.
        var others = Runners();
        bool RunnerAlive() => Runners().Except(others).Any();
        // A 900 s file keeps the runner busy long enough to be cancelled while it is still
        // running.
        var (project, program) = await NewProject(videoFile: Wav(900));
        var id = Assert.Single(await Start($"/api/projects/{project}/{program}/auto-time-stamp?language=en"));
        // Waits up to 60 s for a new runner to appear. The next line then requires the operation
        // to report Running.
        for (var until = DateTime.UtcNow.AddSeconds(60); !RunnerAlive() && DateTime.UtcNow < until;)
        {
            await Task.Delay(100);
        }
        Assert.Equal("Running", (await Operation(id))["status"]!.ToString());

        Assert.Equal("Success", (await PostJson($"/api/operations/cancel/{id}"))["resultType"]!.ToString());
        // Cancelling must end the operation as Cancelled within 20 s, and then its runner process
        // must exit within 10 s.
        Assert.Equal("Cancelled", (await Ended(id, 20))["status"]!.ToString());
        for (var until = DateTime.UtcNow.AddSeconds(10); RunnerAlive() && DateTime.UtcNow < until;)
        {
            await Task.Delay(100);
        }
        Assert.False(RunnerAlive());
        // The program keeps its original first caption at 1.0 s, so the cancelled run wrote no
        // timing into it.
        Assert.Contains("begin=\"00:00:01.000\"", await Client.GetStringAsync($"/api/projects/{project}/{program}/ttml"));
        // Cancelling an unknown id answers Failure inside a success status, because PostJson would
        // throw on an error status.
        Assert.Equal("Failure", (await PostJson($"/api/operations/cancel/{Guid.NewGuid()}"))["resultType"]!.ToString());
    }

    [Fact]
    public async Task ResultOfAnUnknownOperation_IsNotFound()
    {
        // Random ids on both result routes answer 404.
        foreach (var route in new[] { $"/api/projects/{Guid.NewGuid()}/result", $"/api/operations/{Guid.NewGuid()}/result" })
        {
            Assert.Equal(HttpStatusCode.NotFound, (await Client.GetAsync(route)).StatusCode);
        }
    }
}

/// <summary>
/// A main node that load-balances to a remote worker node, both StanzaService processes on this machine
/// (out of this process: a host keeps process-wide state such as its database path).
/// </summary>
public sealed class RemoteWorkerTests : OperationTestsBase, IDisposable
{
    /// <summary>
    /// Ports are picked once per class through ServiceHost.FreePort. The main node listens on the
    /// loopback address.
    /// </summary>
    private static readonly string Main = $"http://127.0.0.1:{ServiceHost.FreePort()}";
    // By this machine's name: the main node treats a loopback address as one of its own child workers.
    private static readonly string Worker = $"http://{System.Net.Dns.GetHostName()}:{ServiceHost.FreePort()}";
    /// <summary>
    /// Static so the base constructor's delegate can return it. It serves both nodes, because Stats
    /// passes absolute URLs.
    /// </summary>
    private static readonly HttpClient MainClient = new() { BaseAddress = new Uri(Main) };
    /// <summary>
    /// Every node this class starts, so Dispose can kill each one.
    /// </summary>
    private readonly List<System.Diagnostics.Process> _services = [];

    public RemoteWorkerTests() : base(() => MainClient)
    {
    }

    /// <summary>Starts a node on a data folder of its own and returns that folder.</summary>
    private string StartService(string arguments)
    {
        // Each node runs the built StanzaService with its own STANZA_DATA folder under the temp
        // directory, so the two nodes share no data folder.
        var start = new System.Diagnostics.ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "StanzaService"), arguments) { UseShellExecute = false };
        start.Environment["STANZA_DATA"] = Path.Combine(Path.GetTempPath(), "stanza-" + Guid.NewGuid().ToString("N"));
        _services.Add(System.Diagnostics.Process.Start(start)!);
        return start.Environment["STANZA_DATA"]!;
    }

    /// <summary>
    /// Kills whole process trees, so each node's child workers end too.
    /// </summary>
    public void Dispose() => _services.ForEach(p => p.Kill(entireProcessTree: true));

    /// <summary>Waits for a node's worker statistics to satisfy a condition.</summary>
    private static async Task Stats(string node, Func<JObject, bool> condition)
    {
        var stats = new JObject();
        // Polls /worker/stats every 250 ms for up to 90 s. Connection errors while a node starts
        // are skipped, and on timeout the last stats read go into the failure message.
        for (var until = DateTime.UtcNow.AddSeconds(90); DateTime.UtcNow < until; await Task.Delay(250))
        {
            try { stats = JObject.Parse(await MainClient.GetStringAsync($"{node}/worker/stats")); } catch (HttpRequestException) { continue; }
            if (condition(stats)) return;
        }
        Assert.Fail($"{node}: {stats}");
    }

    [Fact]
    public async Task RemoteWorkerNode_TakesAnOperationFromTheMainNode()
    {
        // The remote worker node first, with its own child worker connected, then the main node.
        var workerData = StartService($"--urls {Worker} --LoadBalance:Enabled=true --LoadBalance:Role=Worker --LoadBalance:RedirectUri={Worker} --LoadBalance:MainNode:Host=127.0.0.1 " +
                     $"--LoadBalance:MainNode:Port={new Uri(Main).Port} --LoadBalance:MainNode:RedirectUri={Main}");
        // The worker node must report an active child worker before the main node is started.
        await Stats(Worker, stats => stats["workers"]!.Any(w => w["state"]!.ToString() == "Active"));
        StartService($"--urls {Main} --LoadBalance:Enabled=true --LoadBalance:WorkersNodes:0:Host={new Uri(Worker).Host} " +
                     $"--LoadBalance:WorkersNodes:0:Port={new Uri(Worker).Port} --LoadBalance:WorkersNodes:0:RedirectUri={Worker}");
        // The main node is ready once it lists the worker node under its URL with a string hub
        // connection id rather than null.
        await Stats(Main, stats => stats["remoteNodes"]!.Any(n => n["key"]!.ToString() == Worker && n["value"]!["exportHubWorkerConnectionId"]!.Type == JTokenType.String));

        // A location alias added on the main node reaches the remote node's own settings. A network alias: media on a
        // physical (local) one keeps an export on the main node's own worker.
        var video = Video();
        // Connects straight to the main node's settings hub by URL, using the Newtonsoft JSON
        // protocol.
        await using (var settings = new HubConnectionBuilder().WithUrl($"{Main}/hubs/settings").AddNewtonsoftJsonProtocol().Build())
        {
            await settings.StartAsync();
            var added = await settings.InvokeAsync<JObject>("AddAlias", new { type = "Network", name = "share", path = Path.GetDirectoryName(video) });
            Assert.Equal("Success", added["resultType"]!.ToString());
        }
        // The alias is detected on the worker node by polling that node's own
        // LocationsSettings.json for up to 30 s.
        var locations = Path.Combine(workerData, "LocationsSettings.json");
        for (var until = DateTime.UtcNow.AddSeconds(30); !(File.Exists(locations) && File.ReadAllText(locations).Contains("\"share\"")) && DateTime.UtcNow < until;)
        {
            await Task.Delay(250);
        }
        Assert.Contains("\"share\"", File.ReadAllText(locations));

        // A burn-in export takes a host's only slot, so of two at once one goes to the remote node (or both, while
        // the main node's own child worker is still starting), which finds the media through the alias; the main
        // node fetches the result from the remote node.
        var (project, program) = await NewProject();
        var media = Uri.EscapeDataString($"::share/{Path.GetFileName(video)}");
        var ids = new List<string>();
        for (var i = 0; i < 2; i++)
        {
            ids.Add(Assert.Single(await Start($"/api/projects/{project}/export-subtitle-burn-in?programIds={program}&video={media}&width=320&height=180&format=mp4&bitrate=1000")));
        }
        var operations = new List<JObject>();
        foreach (var id in ids)
        {
            operations.Add(await Ended(id, 90));
        }
        Assert.All(operations, o => Assert.True(o["status"]!.ToString() == "Finished", o["error"]?.ToString()));
        // First picks an operation that ran on the worker node and throws if none did. That
        // operation's result is then fetched through the main node's route.
        var remote = operations.First(o => o["processingHost"]!.ToString() == Worker);
        Assert.Contains("Hello there", await Client.GetStringAsync($"/api/projects/{remote["id"]}/result"));
    }
}
