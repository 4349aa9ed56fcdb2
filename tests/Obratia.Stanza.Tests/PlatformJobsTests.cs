/*
 * Integration tests against the shared service host from the "service" collection, using its HTTP
 * client, SignalR hubs and resolved services. Two tests build LicenseController or
 * WorkerController by hand with a DefaultHttpContext so they can set the remote and local
 * addresses. The host, its data folder and its projects are shared by every test in the
 * collection. One test also changes the process-wide PATH for the time it runs and restores it
 * afterwards.
 */
using System.IdentityModel.Tokens.Jwt;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using Obratia.Glimpse.Core.Settings;
using Obratia.Stanza.Authentication;
using Obratia.Stanza.Controllers;
using Obratia.Stanza.Licensing;
using Obratia.Stanza.ManagerModel;
using Obratia.Stanza.Settings;
using Obratia.Stanza.SignalR;
using Obratia.Stanza.Telemetry;
using Xunit;

namespace Obratia.Stanza.Tests;

/// <summary>Licence, fonts, backup, support bundle, version and worker routes of the running service.</summary>
[Collection("service")]
public class PlatformJobsTests(ServiceHost service)
{
    /// <summary>
    /// A key in the accepted format. The hub test swaps its last character for "!" to get a parse
    /// error.
    /// </summary>
    private const string Key = "SZ00-1111-2222-3333-4444";

    private static JObject Json(string text) => JObject.Parse(text);

    [Fact]
    public async Task Licence_EveryRouteAndHubCallIsRefused_ProductStaysInDemoMode()
    {
        var client = service.Client;
        // Demo mode shows up as a null licenseState and an empty entitlementStates object.
        var entitlement = Json(await client.GetStringAsync("/license/entitlement"));
        Assert.Equal(JTokenType.Null, entitlement["licenseState"]!.Type);
        Assert.Empty((JObject)entitlement["entitlementStates"]!);
        var id = await client.GetStringAsync($"/license/id?key={Key}");
        Assert.NotEmpty(id);
        // The installation id for a key must be the same on repeated calls.
        Assert.Equal(id, await client.GetStringAsync($"/license/id?key={Key}"));

        var offline = Path.Combine(service.Data, "offline.lic");
        // A file with placeholder content gives offline activation a path to read.
        await File.WriteAllTextAsync(offline, "server-result");
        foreach (var answer in new[]
                 {
                     await (await client.PostAsync($"/license/activate?key={Key}", null)).Content.ReadAsStringAsync(),
                     await client.GetStringAsync($"/license/activate-offline?key={Key}&license={Uri.EscapeDataString(offline)}"),
                     await (await client.PostAsync("/license/deactivate", null)).Content.ReadAsStringAsync(),
                 })
        {
            // Activation, offline activation and deactivation through REST must all report
            // something other than Success.
            Assert.NotEqual("Success", (string)Json(answer)["activationResult"]!);
        }

        var licensed = new TaskCompletionSource<bool>();
        // The handler captures the first LoadBalanceLicense value pushed by the hub.
        await using var hub = await service.Hub("/hubs/license", c => c.On<bool>("LoadBalanceLicense", v => licensed.TrySetResult(v)));
        // WaitAsync throws if nothing arrives within 10 seconds, so this needs the hub to push the
        // message, and the value must be false.
        Assert.False(await licensed.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        // The "!" makes the key malformed, and the description has to say so.
        var badKey = await hub.InvokeAsync<JObject>("Activate", "SZ00-1111-2222-3333-444!");
        Assert.Contains("unexpected character", (string)badKey["description"]!);
        Assert.NotEqual("Success", (string)(await hub.InvokeAsync<JObject>("Activate", Key))["activationResult"]!);
        Assert.NotEqual("Success", (string)(await hub.InvokeAsync<JObject>("ActivateOffline", Key, "server-result"))["activationResult"]!);
        Assert.NotEqual("Success", (string)(await hub.InvokeAsync<JObject>("Deactivate"))["activationResult"]!);
        // The hub must return the same installation id as the REST route.
        Assert.Equal(id, await hub.InvokeAsync<string>("GetInstallationID", Key));
        Assert.Null((await hub.InvokeAsync<JObject>("GetEntitlement"))["licenseState"]!.ToObject<string>());

        await hub.InvokeAsync("UpdateDemoOverlay", "640", "360");
        // The overlay settings hold the generated overlay as base64. It is decoded here to check
        // the DEMO text and the requested width.
        var overlay = Encoding.UTF8.GetString(Convert.FromBase64String(service.Service<IOptionsMonitor<OverlaySettings>>().CurrentValue.FileContent));
        Assert.Contains("DEMO", overlay);
        Assert.Contains("width='640px'", overlay);
        Assert.False(service.Service<ILicenseProvider>().HasValidLicense);
    }

    [Fact]
    public void Licence_ActivationFromAnotherHost_IsForbidden()
    {
        // A scope lets scoped services be resolved for a controller that is built outside the
        // request pipeline.
        using var scope = service.Host.Services.CreateScope();
        var controller = new LicenseController(scope.ServiceProvider.GetRequiredService<ILicenseProvider>(),
            scope.ServiceProvider.GetRequiredService<IUserAuthenticator>());
        var context = new DefaultHttpContext();
        // The remote address lies in the documentation range while the local address is loopback,
        // so the request looks as if it came from another host.
        context.Connection.RemoteIpAddress = IPAddress.Parse("203.0.113.5");
        context.Connection.LocalIpAddress = IPAddress.Loopback;
        controller.ControllerContext = new ControllerContext { HttpContext = context };

        var activate = Assert.IsType<JsonResult>(controller.Activate(Key));
        Assert.Equal(403, activate.StatusCode);
        // The controller must return the very result object the hub uses for refusals from other
        // hosts, with status 403.
        Assert.Same(LicenseHub.NotLocalhostActivateResult, activate.Value);
        Assert.Equal(403, Assert.IsType<JsonResult>(controller.Deactivate()).StatusCode);
        // Offline activation is refused with a ForbidResult rather than a JsonResult.
        Assert.IsType<ForbidResult>(controller.ActivateOffline(Key, "/etc/hostname"));
    }

    [Fact]
    public async Task Fonts_ListsMachineFontsAndServesFile()
    {
        var fonts = JArray.Parse(await service.Client.GetStringAsync("/api/fonts"));
        // The machine must have DejaVu Sans installed, and the test reads its file from the usual
        // Linux path below.
        var dejaVu = fonts.Single(f => (string)f["family"]! == "DejaVu Sans");
        Assert.Equal("/api/fonts/DejaVuSans.ttf", (string)dejaVu["url"]!);

        var file = await service.Client.GetAsync("/api/fonts/DejaVuSans.ttf");
        Assert.Equal(HttpStatusCode.OK, file.StatusCode);
        Assert.Equal("font/ttf", file.Content.Headers.ContentType!.MediaType);
        Assert.Equal(await File.ReadAllBytesAsync("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf"), await file.Content.ReadAsByteArrayAsync());
        // A name with a non-font extension gets Forbidden, and a font name that does not exist
        // gets NotFound.
        Assert.Equal(HttpStatusCode.Forbidden, (await service.Client.GetAsync("/api/fonts/evil.exe")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await service.Client.GetAsync("/api/fonts/NoSuchFont.ttf")).StatusCode);
    }

    /// <summary>
    /// A new project comes with at least one program. The ids of the project and its first program
    /// are returned so that later checks can compare them.
    /// </summary>
    private async Task<(string Id, string ProgramId)> AddProject(string name)
    {
        var response = await service.Client.PostAsJsonAsync("/api/projects/add-project", new { projectName = name, language = "en-US" });
        var project = Json(await response.Content.ReadAsStringAsync());
        return ((string)project["id"]!, (string)project["programs"]![0]!["id"]!);
    }

    private async Task<JArray> Projects() => JArray.Parse(await service.Client.GetStringAsync("/api/projects"));

    private async Task<JObject> Upload(byte[] backup)
    {
        // The backup is posted as the multipart field "file" with the name bk.db.
        using var form = new MultipartFormDataContent { { new ByteArrayContent(backup), "file", "bk.db" } };
        return Json(await (await service.Client.PostAsync("/api/backup/upload", form)).Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Backup_CreateUploadRestoreWithAndWithoutClearing()
    {
        var client = service.Client;
        var (id, programId) = await AddProject("Backed up");
        await AddProject("Not backed up");

        // Only the first project is backed up, and the server adds the .db extension to the
        // requested name.
        var create = await client.PostAsJsonAsync("/api/backup/create", new { backupFileName = "bk", projectsToBackup = new[] { id } });
        Assert.Equal("bk.db", create.Content.Headers.ContentDisposition!.FileName);
        var backup = await create.Content.ReadAsByteArrayAsync();
        // The first 15 bytes of any SQLite database file are this header text.
        Assert.StartsWith("SQLite format 3", Encoding.ASCII.GetString(backup, 0, 15));

        var listed = await Upload(backup);
        Assert.Equal("Success", (string)listed["resultType"]!);
        Assert.Equal(new[] { id }, listed["entity"]!.Select(p => (string)p["id"]!));
        // The same id already exists, so the restore without clearing adds a copy named
        // "(imported)" with new ids for both the project and its program.
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/backup/restore-projects", new { clearDatabase = false, projectsToRestore = new[] { id } })).StatusCode);
        var imported = (await Projects()).Single(p => (string)p["name"]! == "Backed up (imported)");
        Assert.NotEqual(id, (string)imported["id"]!);
        Assert.NotEqual(programId, (string)imported["programs"]![0]!["id"]!);

        // The backup is uploaded again because a restore uses up the loaded backup; the last call
        // below shows this.
        await Upload(backup);
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/backup/restore-projects", new { clearDatabase = true, projectsToRestore = Array.Empty<string>() })).StatusCode);
        // After clearing, only the single project from the backup remains, with its original
        // project and program ids.
        var restored = Assert.Single(await Projects());
        Assert.Equal(id, (string)restored["id"]!);
        Assert.Equal(programId, (string)restored["programs"]![0]!["id"]!);

        var again = await client.PostAsJsonAsync("/api/backup/restore-projects", new { clearDatabase = false, projectsToRestore = Array.Empty<string>() });
        // A third restore without a fresh upload has to fail with BadRequest.
        Assert.Equal(HttpStatusCode.BadRequest, again.StatusCode);
        Assert.Contains("Backup file should be loaded first", await again.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task SupportBundle_ZipsDataFolderLogsAndSettings()
    {
        // A marker file in the data folder that must appear in the bundle.
        await File.WriteAllTextAsync(Path.Combine(service.Data, "support-test.txt"), "log line");
        // Requests in the same second each get their own bundle.
        var responses = await Task.WhenAll(service.Client.GetAsync("/api/support/logs-and-config"), service.Client.GetAsync("/api/support/logs-and-config"));
        Assert.All(responses, r => Assert.Equal(HttpStatusCode.OK, r.StatusCode));
        var response = responses[0];
        Assert.Equal("application/zip", response.Content.Headers.ContentType!.MediaType);
        Assert.StartsWith("Obratia-Stanza-logs-", response.Content.Headers.ContentDisposition!.FileName);
        using var zip = new ZipArchive(await response.Content.ReadAsStreamAsync());
        var names = zip.Entries.Select(e => e.FullName).ToList();
        Assert.Contains("support-test.txt", names);
        Assert.Contains("StanzaSettings.json", names);
        // The database file is left out of the bundle even though it sits in the data folder.
        Assert.DoesNotContain("stanza.db", names);
    }

    [Fact]
    public async Task VersionAndWorkerRoutes()
    {
        var version = Json(await service.Client.GetStringAsync("/version"));
        Assert.Equal(RuntimeInformation.RuntimeIdentifier, (string)version["platform"]!);
        Assert.True(version.ContainsKey("version"));

        var stats = Json(await service.Client.GetStringAsync("/worker/stats"));
        // The key of the first active local node must appear as a worker uri in the stats.
        var child = service.Service<IProcessIsolationManager>().GetActiveLocalNodes().First().Key;
        Assert.Contains(stats["workers"]!, w => (string)w["uri"]! == child);
        // Authentication None: no token is needed
        Assert.Equal("", await service.Client.GetStringAsync("/worker/token?name=http://localhost:5123"));

        // A page from another origin on this machine may read with credentials, but not post.
        foreach (var method in new[] { "GET", "POST" })
        {
            var preflight = new HttpRequestMessage(HttpMethod.Options, "/api/projects");
            preflight.Headers.Add("Origin", "http://localhost:5123");
            preflight.Headers.Add("Access-Control-Request-Method", method);
            // Whichever method the preflight asks for, the only allowed method returned is GET, so
            // a cross-origin POST gets no permission.
            Assert.Equal("GET", Assert.Single((await service.Client.SendAsync(preflight)).Headers.GetValues("Access-Control-Allow-Methods")));
        }
    }

    [Fact]
    public void WorkerToken_WithAuthentication_GoesToLocalAndKnownWorkersOnly()
    {
        var loadBalance = new LoadBalanceSettings { WorkersNodes = { new LoadBalanceSettings.Node("worker-a", 7000, "http://worker-a:7000") } };
        // Built-in authentication makes the controller issue JWTs, signed with the 40-character
        // key given here.
        var controller = new WorkerController(Options.Create(new JwtSettings { Issuer = "Obratia.Stanza", Key = new string('k', 40) }),
            new AuthenticationSettings { Type = AuthenticationType.BuiltIn }, loadBalance, NullLogger<WorkerController>.Instance,
            service.Service<IProcessIsolationManager>());
        var context = new DefaultHttpContext();
        context.Connection.RemoteIpAddress = IPAddress.Parse("203.0.113.5");
        controller.ControllerContext = new ControllerContext { HttpContext = context };

        var token = (string)Assert.IsType<OkObjectResult>(controller.GetToken("http://worker-a:7000").Result).Value!;
        // The first claim of the issued token carries the worker address it was requested for.
        Assert.Equal("http://worker-a:7000", new JwtSecurityTokenHandler().ReadJwtToken(token).Claims.First().Value);
        Assert.IsType<UnauthorizedResult>(controller.GetToken("http://worker-b:7000").Result);
        // A non-loopback caller gets no token for a worker that is not listed, nor for a localhost
        // address. The same localhost request from loopback succeeds.
        Assert.IsType<UnauthorizedResult>(controller.GetToken("http://localhost:5123").Result);
        context.Connection.RemoteIpAddress = IPAddress.Loopback;
        Assert.IsType<OkObjectResult>(controller.GetToken("http://localhost:5123").Result);
    }

    [Fact]
    public async Task NvidiaTelemetry_KeepsPollingAfterASuccessfulPoll()
    {
        var bin = Directory.CreateDirectory(Path.Combine(service.Data, "fake-bin")).FullName;
        var calls = Path.Combine(bin, "calls");
        var smi = Path.Combine(bin, "nvidia-smi");
        // The fake nvidia-smi prints one GPU with 20 % encoder use and appends a line to the calls
        // file each time it runs.
        await File.WriteAllTextAsync(smi, "#!/bin/sh\necho '<nvidia_smi_log><gpu id=\"0\"><product_name>Fake</product_name>"
            + "<utilization><encoder_util>20 %</encoder_util></utilization></gpu></nvidia_smi_log>'\necho x >> " + calls + "\n");
        // The script needs the execute bit to be runnable from PATH.
        File.SetUnixFileMode(smi, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        // Putting the fake folder first makes PATH lookup find it before any real nvidia-smi. PATH
        // is process-wide, so it is restored in finally.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            // Nothing is called on the provider after construction, yet the test waits for the
            // calls file, so the first poll must start by itself.
            var provider = new NvidiaGpuTelemetryProvider(NullLogger<NvidiaGpuTelemetryProvider>.Instance);
            // Waits at most 50 × 100 ms = 5 s for the first poll to write its line.
            for (var i = 0; i < 50 && !File.Exists(calls); i++)
            {
                await Task.Delay(100);
            }
            await Task.Delay(500);
            // The poll loop is still running, so the best encoder comes from its figures without a new poll
            Assert.Equal(0, await provider.GetBestNvEncDeviceId());
            // A single line means the script ran once across the wait and the query, so the answer
            // came from the stored poll result.
            Assert.Single(await File.ReadAllLinesAsync(calls));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }
}
