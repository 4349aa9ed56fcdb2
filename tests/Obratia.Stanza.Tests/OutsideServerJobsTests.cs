/*
 * Runs jobs that depend on outside servers, each one replaced by a server on this machine. The
 * jobs are workflow submission of TTML exports, cloud account login and project choice, cloud
 * speech-to-text through two recognizers, capture that sends captions as locators to an asset
 * server, and media read from S3 buckets. StandIn starts web servers in this process on free
 * loopback ports, using https when given a certificate, and a shell script makes and trusts that
 * certificate once. Settings are changed through the service's settings writers or hubs. Each test
 * then waits with Until for the options monitor to show the new value before relying on it.
 * Operations are started over HTTP or the project hub and polled to an end with Ended.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Builder;
using System.Diagnostics;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using System.Xml.Linq;
using Obratia.Stanza.AppSettings;
using Obratia.Stanza.AppSettingsMigrator;
using Obratia.Stanza.Avid;
using Obratia.Glimpse.Core;
using Obratia.Glimpse.Locations.Aliases;
using Obratia.Stanza.Settings;
using Xunit;

namespace Obratia.Stanza.Tests;

/// <summary>Jobs that talk to outside servers, run through the service against the stand-ins in stubs/ on this machine.</summary>
[Collection("service")]
public class OutsideServerJobsTests(ServiceHost service)
{
    private HttpClient Client => service.Client;

    private static string TempFile(string extension, string content)
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>A stand-in started in this process on a free loopback port (https when it is given a certificate).</summary>
    private static async Task<(WebApplication App, int Port)> StandIn(Func<string[], WebApplication> build, params string[] args)
    {
        var port = ServiceHost.FreePort();
        // https is chosen when the certificate path option is present, which only SpeechCloud
        // adds.
        var scheme = args.Contains("--Kestrel:Certificates:Default:Path") ? "https" : "http";
        // The listen URL is appended after the caller's arguments.
        var app = build([.. args, "--urls", $"{scheme}://127.0.0.1:{port}"]);
        await app.StartAsync();
        return (app, port);
    }

    /// <summary>The folder of the local certificate for 127.0.0.1 that the speech cloud's start script makes and has this machine trust.</summary>
    private static readonly Lazy<string> Certificate = new(() =>
    {
        // The script path climbs five folders up from the test binaries. Because the Lazy caches
        // its result, the trust step runs at most once per test run.
        using (var trust = Process.Start("bash", [Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/SpeechCloud/start.sh"), "trust"]))
            trust.WaitForExit();
        // The folder is fixed, and the script is expected to have written standin.crt and
        // standin.key there.
        return "/tmp/obratia-standin-cert";
    });

    /// <summary>The speech cloud stand-in on https, with the certificate its start script makes and has this machine trust.</summary>
    private static Task<(WebApplication App, int Port)> SpeechCloud(params string[] args)
    {
        var certs = Certificate.Value;
        // Besides the certificate, the server gets one account with two projects, p1 News and p2
        // Sport. The login and project tests read these back.
        return StandIn(SpeechCloudStandIn.Program.Build, [.. args, "--Kestrel:Certificates:Default:Path", $"{certs}/standin.crt",
            "--Kestrel:Certificates:Default:KeyPath", $"{certs}/standin.key", "--Accounts:0:Email", "cap@example.org", "--Accounts:0:Password", "pw",
            "--Accounts:0:Projects:0:Id", "p1", "--Accounts:0:Projects:0:Name", "News", "--Accounts:0:Projects:1:Id", "p2", "--Accounts:0:Projects:1:Name", "Sport"]);
    }

    /// <summary>Writes the TtsCredentials host as the settings hub's writer does, and waits until the service reads it.</summary>
    private async Task UseCloud(int port)
    {
        // The host is written through the settings writer. The wait holds until the options
        // monitor reports it, because the service picks the change up later.
        service.Service<IStanzaSettingsWriter>().UpdateTtsHostName($"127.0.0.1:{port}");
        await Until(() => service.Service<IOptionsMonitor<TtsSettings>>().CurrentValue.HostName == $"127.0.0.1:{port}");
    }

    private static async Task Until(Func<bool> condition)
    {
        // Checks up to 100 times, 100 ms apart, then asserts once more, so a timeout fails the
        // test at the caller's step.
        for (var i = 0; i < 100 && !condition(); i++)
            await Task.Delay(100);
        Assert.True(condition());
    }

    private async Task<JObject> PostJson(string url, object? body = null)
    {
        var response = await Client.PostAsJsonAsync(url, body);
        response.EnsureSuccessStatusCode();
        return JObject.Parse(await response.Content.ReadAsStringAsync());
    }

    private async Task<(string Project, string Program)> NewProject(string? videoFile = null)
    {
        var project = await PostJson("/api/projects/add-project", new { projectName = "outside", language = "en", videoFile });
        var program = await PostJson($"/api/projects/{project["id"]}/add-program", new
        {
            name = "Captions",
            ttml = "<tt xmlns=\"http://www.w3.org/ns/ttml\" xml:lang=\"en\"><body><div><p begin=\"00:00:01.000\" end=\"00:00:02.000\">Hello there</p></div></body></tt>"
        });
        return (project["id"]!.ToString(), program["entity"]!["id"]!.ToString());
    }

    private async Task<JObject> Ended(string id, int seconds = 60)
    {
        for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; await Task.Delay(200))
        {
            var operation = JObject.Parse(await Client.GetStringAsync($"/api/operations/{id}"));
            if (operation["status"]!.ToString() is "Finished" or "Failed" or "Cancelled")
                return operation;
        }
        throw new TimeoutException($"operation {id} did not end");
    }

    /// <summary>Exports the program's TTML to the location through the project hub, with the workflow's inputs, and waits for the end.</summary>
    private async Task<JObject> ExportTtml(string project, string program, ExportLocation location, JArray inputs)
    {
        await using var hub = await service.Hub("/hubs/projects");
        // InvokeCoreAsync takes the arguments as an array in the hub method's order. The inputs go
        // as JSON text and the location as its id string.
        var started = await hub.InvokeCoreAsync<JObject>("ExportTtml", [project, new[] { program }, 0, 0, false, 0.0, false, 0, 0, new[] { "en" },
            "vantage", "ttml", location.Id.ToString(), inputs.ToString(), false]);
        // The hub answers entity as an array of operations, and the first one is awaited.
        return await Ended(started["entity"]![0]!["id"]!.ToString());
    }

    [Fact]
    public async Task VantageWorkflow_InputsComeFromTheServer_AnExportIsSubmittedAsAJob()
    {
        var workflow = Guid.NewGuid();
        // A workflow definition keyed by a new id, with one media input and one Int32 variable
        // whose default is 2. The $$ raw string keeps single braces as literal JSON.
        var workflows = TempFile(".json", $$"""
            {"{{workflow}}": {"Medias": [{"Identifier": "{{Guid.NewGuid()}}", "Name": "Source", "Description": "captions"}],
              "Variables": [{"Identifier": "{{Guid.NewGuid()}}", "Name": "Copies", "TypeCode": "Int32", "DefaultValue": "2"}], "Labels": []} }
            """);
        var (vantage, port) = await StandIn(VantageStandIn.Program.Build, "--workflows", workflows);
        await using var _ = vantage;
        await using var settings = await service.Hub("/hubs/settings");
        var location = new ExportLocation { Name = "Vantage", Path = Path.Combine(service.Data, "vantage"), IsVantageWorkflow = true, WorkflowId = workflow, Host = "127.0.0.1", Port = port };
        // A second location points at a workflow id the server does not hold, for the failing half
        // of the test.
        var unknown = new ExportLocation { Name = "Vantage unknown", Path = location.Path, IsVantageWorkflow = true, WorkflowId = Guid.NewGuid(), Host = "127.0.0.1", Port = port };
        foreach (var added in new[] { location, unknown })
            Assert.Equal("Success", (await settings.InvokeAsync<JObject>("AddExportLocation", added))["resultType"]!.ToString());
        // Both locations must be present in the options before routes are called with their ids.
        await Until(() => service.Service<IOptionsMonitor<List<ExportLocation>>>().CurrentValue.Count(l => l.Id == location.Id || l.Id == unknown.Id) == 2);

        var inputs = (JArray)JObject.Parse(await Client.GetStringAsync($"/api/vantage/workflow/{location.Id}"))["entity"]!;
        // Inputs come back from the server in order, each with name, type code, required flag and
        // default. The media input has no default, which is why the text is trimmed.
        Assert.Equal(["Source Media True", "Copies Int32 False 2"], inputs.Select(i => $"{i["name"]} {i["typeCode"]} {i["required"]} {i["defaultValue"]}".Trim()));

        // The export's result goes to the workflow: the media input takes the exported file, the variable its value.
        inputs[0]["value"] = "Export File";
        inputs[1]["value"] = "3";
        var (project, program) = await NewProject();
        Task<JObject> Export(ExportLocation location) => ExportTtml(project, program, location, inputs);

        var exported = await Export(location);
        Assert.True(exported["status"]!.ToString() == "Finished", exported["error"]?.ToString());
        // The job list is read straight from the workflow server and must hold exactly one job.
        // Its media file must be the exported path and its variable must be the value 3.
        var job = Assert.Single(JArray.Parse(await new HttpClient().GetStringAsync($"http://127.0.0.1:{port}/rest/Workflows/{workflow}/Jobs")));
        Assert.Equal(exported["downloadFilePath"]!.ToString(), job["Medias"]![0]!["Files"]![0]!.ToString());
        Assert.Equal(3, (int)job["Variables"]![0]!["Value"]!);

        // A workflow the server doesn't hold: no inputs, and the submit fails the export.
        Assert.Equal("Failure", JObject.Parse(await Client.GetStringAsync($"/api/vantage/workflow/{unknown.Id}"))["resultType"]!.ToString());
        // Submitting to the unknown workflow fails the operation, with the service's submit error
        // in its error text.
        var failed = await Export(unknown);
        Assert.Equal("Failed", failed["status"]!.ToString());
        Assert.Contains("Vantage submit failed", failed["error"]!.ToString());
    }

    [Fact]
    public async Task CloudAccount_LogInListAndChooseProjects_LogOut()
    {
        // The server is started without a recognition model, since login and project listing do
        // not need one.
        var (cloud, port) = await SpeechCloud("--model", "none");
        await using var _ = cloud;
        await UseCloud(port);
        await using var hub = await service.Hub("/hubs/projects");
        var options = service.Service<IOptionsMonitor<TtsSettings>>();
        // Logs out first, so the test starts with no stored key whatever an earlier test left.
        await hub.InvokeAsync("TtsLogout");
        await Until(() => string.IsNullOrEmpty(options.CurrentValue.LegacyAccessKey));

        // A wrong password returns false and leaves the service logged out.
        Assert.False(await hub.InvokeAsync<bool>("TtsLogin", "cap@example.org", "wrong"));
        Assert.False(await hub.InvokeAsync<bool>("IsUserLogged"));
        Assert.True(await hub.InvokeAsync<bool>("TtsLogin", "cap@example.org", "pw"));
        Assert.True(await hub.InvokeAsync<bool>("IsUserLogged"));
        Assert.Equal(["p1 News", "p2 Sport"], (await hub.InvokeAsync<JArray>("GetTtsProjects")).Select(p => $"{p["id"]} {p["name"]}"));
        // The chosen project reaches the service through its settings, so the wait is on
        // TtsSettings.ProjectId.
        await hub.InvokeAsync("SetTtsProject", "p2");
        await Until(() => options.CurrentValue.ProjectId == "p2");
        Assert.Equal("p2", await hub.InvokeAsync<string>("GetCurrentTtsProject"));

        // The route signs in with the credentials it is given, without keeping them.
        var projects = JArray.Parse(await Client.GetStringAsync($"/api/projects/get-tts-projects?username=cap@example.org&password=pw&hostname=127.0.0.1:{port}"));
        Assert.Equal(["News", "Sport"], projects.Select(p => p["name"]!.ToString()));
        // A wrong password gives an empty list rather than an error status.
        Assert.Empty(JArray.Parse(await Client.GetStringAsync($"/api/projects/get-tts-projects?username=cap@example.org&password=no&hostname=127.0.0.1:{port}")));

        await hub.InvokeAsync("TtsLogout");
        await Until(() => string.IsNullOrEmpty(options.CurrentValue.LegacyAccessKey));
        Assert.False(await hub.InvokeAsync<bool>("IsUserLogged"));
        // Once the service is logged out, listing projects through the hub throws HubException to
        // the caller.
        await Assert.ThrowsAsync<HubException>(() => hub.InvokeAsync<JArray>("GetTtsProjects"));
    }

    /// <summary>Spoken audio (espeak-ng) and a tiny random-weight Whisper model: the stand-in's text is computed from the audio, not meaningful.</summary>
    private static readonly Lazy<(string Speech, string Model)> Speech = new(() =>
    {
        // Both files go to fixed temp paths. The Lazy makes them once, and every test that needs
        // speech shares them.
        var speech = Path.Combine(Path.GetTempPath(), "outside-speech.wav");
        using (var espeak = Process.Start("espeak-ng", ["-w", speech, "Speech recognition in the cloud turns spoken words into captions. The weather today is mild."]))
            espeak.WaitForExit();
        var model = Path.Combine(Path.GetTempPath(), "outside-ggml-tiny.bin");
        TinyWhisperModel.Write(model);
        return (speech, model);
    });

    /// <summary>The speech cloud stand-in, recognizing with Whisper, signed in to through the hub with project p1 chosen.</summary>
    private async Task<(WebApplication App, int Port)> LoggedInSpeechCloud(string? model = null)
    {
        // The server is started with the tiny model file or the given model name, and with the
        // token that the second recognizer checks.
        var (cloud, port) = await SpeechCloud("--model", model ?? Speech.Value.Model, "--SpeechmaticsToken", "sm-token");
        await UseCloud(port);
        await using var hub = await service.Hub("/hubs/projects");
        Assert.True(await hub.InvokeAsync<bool>("TtsLogin", "cap@example.org", "pw"));
        await hub.InvokeAsync("SetTtsProject", "p1");
        await Until(() => service.Service<IOptionsMonitor<TtsSettings>>().CurrentValue.ProjectId == "p1");
        return (cloud, port);
    }

    /// <summary>
    /// Starts cloud speech-to-text on a new project whose media is the spoken WAV. Only when the
    /// run finishes does it also require a caption paragraph in the program.
    /// </summary>
    private async Task<JObject> CloudSpeechToText(string sttProject = "")
    {
        var (project, program) = await NewProject(Speech.Value.Speech);
        var started = await PostJson($"/api/projects/{project}/{program}/speech-to-text?selectedChannels=0&trackNumber=0&isOffsetted=false&selectedSttProjectId={sttProject}");
        var operation = await Ended(started["entity"]!["id"]!.ToString(), 120);
        if (operation["status"]!.ToString() == "Finished")
            Assert.Contains("<p ", await Client.GetStringAsync($"/api/projects/{project}/{program}/ttml"));
        return operation;
    }

    private async Task UseSpeechmatics(string? url, string? token)
    {
        // Writes the second recognizer's URL and token, then waits until the token is read.
        // Passing null and null, as the finally block below does, clears them so later runs use
        // the account's recognizer.
        service.Service<IAppsettingsWriter>().UpdateKey<SpeechmaticsSettings, SpeechmaticsSettings>("Speechmatics", _ => new() { Url = url, Token = token }, new());
        await Until(() => service.Service<IOptionsMonitor<SpeechmaticsSettings>>().CurrentValue.Token == token);
    }

    [Fact]
    public async Task CloudSpeechToText_AudioRecognizedByTheTtsServiceOrSpeechmatics_BecomesCaptions()
    {
        var (cloud, port) = await LoggedInSpeechCloud();
        await using var _ = cloud;
        var operation = await CloudSpeechToText();
        Assert.True(operation["status"]!.ToString() == "Finished", operation["error"]?.ToString());
        // A project id that is not in the account fails the operation.
        Assert.Equal("Failed", (await CloudSpeechToText("not-in-the-account"))["status"]!.ToString());

        try
        {
            // The second recognizer is reached over wss at the same server's /v2 path. It accepts
            // sm-token and refuses any other token.
            await UseSpeechmatics($"wss://127.0.0.1:{port}/v2", "sm-token");
            operation = await CloudSpeechToText();
            Assert.True(operation["status"]!.ToString() == "Finished", operation["error"]?.ToString());
            await UseSpeechmatics($"wss://127.0.0.1:{port}/v2", "wrong-token");
            Assert.Equal("Failed", (await CloudSpeechToText())["status"]!.ToString());
        }
        finally
        {
            await UseSpeechmatics(null, null);
        }

        // Recognition failing on the server ends the operation as failed.
        var (broken, _) = await LoggedInSpeechCloud("none");
        await using (broken)
            Assert.Equal("Failed", (await CloudSpeechToText())["status"]!.ToString());
    }

    [Fact]
    public async Task Capture_EachCaptionOfTheCloudSpeechToTextGoesToTheAssetServerAsALocator()
    {
        var (cloud, _) = await LoggedInSpeechCloud();
        await using var __ = cloud;
        // The asset server accepts only the editor/pw login in workgroup WG.
        var (interplay, port) = await StandIn(InterplayStandIn.Program.Build, "--UserName", "editor", "--Password", "pw", "--Workgroup", "WG");
        await using var ___ = interplay;

        async Task<(string[] Captions, JArray Locators)> Capture(string password)
        {
            // Each capture rewrites the general settings' single server entry with the given
            // password, then waits until the options show that password.
            service.Service<IAppsettingsWriter>().UpdateFile<JObject, JObject>(SettingsFiles.GeneralSettings, settings =>
            {
                settings["Avid"] = JObject.FromObject(new { Servers = new[] { new { ServerId = "srv1", InterplayAddress = "127.0.0.1", InterplayPort = port, UserName = "editor", Password = password, Workgroup = "WG", Color = "Yellow" } } });
                return settings;
            });
            await Until(() => service.Service<IOptionsMonitor<AvidSettings>>().CurrentValue.Servers?.SingleOrDefault()?.Password == password);
            // A new mob id for each capture keeps the locator lists of the two runs apart, since
            // the asset server is queried by that id.
            var mob = $"060a2b340101010101010f0013-000000-{Guid.NewGuid():N}";
            var project = await PostJson("/api/capture", new { projectName = "capture", videoFile = Speech.Value.Speech, avidMobId = mob, avidServerId = "srv1", selectedChannels = new[] { 0 } });
            // The capture route returns the project, and its operation is found in the operation
            // list by project id.
            var operation = JArray.Parse(await Client.GetStringAsync("/api/operations")).Single(o => o["projectId"]!.ToString() == project["id"]!.ToString());
            var ended = await Ended(operation["id"]!.ToString(), 120);
            Assert.True(ended["status"]!.ToString() == "Finished", ended["error"]?.ToString());
            var ttml = XDocument.Parse(await Client.GetStringAsync($"/api/projects/{project["id"]}/{project["programs"]![0]!["id"]}/ttml"));
            // Locators are listed by an asset URI built from the workgroup and the mob id, escaped
            // for the query.
            var uri = Uri.EscapeDataString($"interplay://WG?mobid={mob}");
            return (ttml.Descendants().Where(e => e.Name.LocalName == "p").Select(p => p.Value).ToArray(),
                JArray.Parse(await new HttpClient().GetStringAsync($"http://127.0.0.1:{port}/services/Assets/locators?uri={uri}")));
        }

        var (captions, locators) = await Capture("pw");
        Assert.NotEmpty(captions);
        // Each locator's comment, with line breaks removed, must equal a caption's text, in the
        // same order.
        Assert.Equal(captions, locators.Select(l => l["Comment"]!.ToString().Replace("\n", "")));
        // Timecodes may use ; as well as : before the frames. Each locator must carry the user,
        // track V1 and the configured color.
        Assert.All(locators, l => Assert.Matches(@"^\d\d:\d\d:\d\d[:;]\d\d editor V1 Yellow$", $"{l["Timecode"]} {l["Username"]} {l["Track"]} {l["Color"]}"));

        // The server refuses the locators: the captions are still made.
        (captions, locators) = await Capture("wrong");
        Assert.NotEmpty(captions);
        Assert.Empty(locators);

        // An unknown server id is answered with 400.
        Assert.Equal(System.Net.HttpStatusCode.BadRequest, (await Client.PostAsJsonAsync("/api/capture", new { projectName = "capture", avidServerId = "nope" })).StatusCode);
    }

    /// <summary>A program the test starts (moto) on a free port, ended with the test.</summary>
    private static async Task<(Process Process, int Port)> Server(string file, Func<int, string[]> args)
    {
        var port = ServiceHost.FreePort();
        // Starts the program, then tries a TCP connect up to 100 times, 200 ms apart. It returns
        // even if the port never answers.
        var process = Process.Start(new ProcessStartInfo(file, args(port)) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        for (var i = 0; i < 100 && !await Answers(port); i++)
            await Task.Delay(200);
        return (process, port);
    }

    private static async Task<bool> Answers(int port)
    {
        try
        {
            using var tcp = new System.Net.Sockets.TcpClient();
            await tcp.ConnectAsync("127.0.0.1", port);
            return true;
        }
        catch (System.Net.Sockets.SocketException)
        {
            return false;
        }
    }

    [Fact]
    public async Task CloudStorage_MediaFromS3Locations()
    {
        // The S3 server runs on https with the same certificate folder as the speech server.
        var (moto, motoPort) = await Server("python3", p => ["-m", "moto.server", "-H", "127.0.0.1", "-p", p.ToString(), "-c", $"{Certificate.Value}/standin.crt", "-k", $"{Certificate.Value}/standin.key"]);
        try
        {
            var wav = await File.ReadAllBytesAsync(Speech.Value.Speech);
            var motoUrl = $"https://127.0.0.1:{motoPort}";
            // ForcePathStyle puts the bucket in the URL path, which is the /media/clips/clip.wav
            // form the job check expects later.
            using (var s3 = new Amazon.S3.AmazonS3Client("test", "test", new Amazon.S3.AmazonS3Config { ServiceURL = motoUrl, ForcePathStyle = true }))
            {
                await s3.PutBucketAsync("media");
                await s3.PutObjectAsync(new Amazon.S3.Model.PutObjectRequest { BucketName = "media", Key = "clips/clip.wav", InputStream = new MemoryStream(wav) });
            }

            var writer = service.Service<IStanzaSettingsWriter>();
            // An S3 bucket alias names only a region: the AWS SDK reaches S3 at the endpoint this setting names.
            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", motoUrl);
            // Two aliases reach the same bucket and folder: the first through its region and the
            // endpoint variable, the second through an explicit service URL.
            writer.AddAlias(new S3BucketAlias { Name = "s3", Path = "clips", Bucket = "media", Region = "us-east-1", AccessKey = "test", SecretAccessKey = "test" });
            writer.AddAlias(new GenericS3Alias { Name = "gs3", Path = "clips", Bucket = "media", ServiceUrl = motoUrl, AccessKey = "test", SecretAccessKey = "test" });
            var resolver = service.Service<IPhysicalPathResolver>();
            bool Resolves(string path)
            {
                // A path counts as resolved only when it maps to something other than a local
                // path. A missing directory while the aliases load counts as not yet resolved.
                try { return resolver.ResolvePath(path) is not LocalPath; }
                catch (DirectoryNotFoundException) { return false; }
            }
            await Until(() => Resolves("::s3/clip.wav") && Resolves("::gs3/clip.wav"));

            // S3 and generic S3 media reach a workflow server as pre-signed URLs, which it fetches.
            var workflow = Guid.NewGuid();
            var (vantage, vantagePort) = await StandIn(VantageStandIn.Program.Build, "--workflows", TempFile(".json", $$"""{"{{workflow}}": {"Medias": []} }"""));
            await using var _ = vantage;
            var location = new ExportLocation { Name = "Vantage S3", Path = Path.Combine(service.Data, "vantage"), IsVantageWorkflow = true, WorkflowId = workflow, Host = "127.0.0.1", Port = vantagePort };
            await using (var settings = await service.Hub("/hubs/settings"))
                await settings.InvokeAsync<JObject>("AddExportLocation", location);
            await Until(() => service.Service<IOptionsMonitor<List<ExportLocation>>>().CurrentValue.Any(l => l.Id == location.Id));
            var (project, program) = await NewProject();
            foreach (var media in new[] { "::s3/clip.wav", "::gs3/clip.wav" })
            {
                // Each alias path is passed as the value of the single media input.
                var inputs = new JArray(new JObject { ["identifier"] = Guid.NewGuid(), ["name"] = "Source", ["typeCode"] = "Media", ["value"] = media });
                var exported = await ExportTtml(project, program, location, inputs);
                Assert.True(exported["status"]!.ToString() == "Finished", media + ": " + exported["error"]);
            }
            var jobs = JArray.Parse(await new HttpClient().GetStringAsync($"http://127.0.0.1:{vantagePort}/rest/Workflows/{workflow}/Jobs"));
            Assert.Equal(2, jobs.Count);
            // Both jobs must have received a URL to the object followed by a query string, which
            // is the pre-signed form.
            Assert.All(jobs, job => Assert.StartsWith($"{motoUrl}/media/clips/clip.wav?", job["Medias"]![0]!["Files"]![0]!.ToString()));
        }
        finally
        {
            // The environment variable is process-wide, so it is cleared, and the S3 server
            // killed, even when the test fails.
            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", null);
            moto.Kill();
        }
    }
}
