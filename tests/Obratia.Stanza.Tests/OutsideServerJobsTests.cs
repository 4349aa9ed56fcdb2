using System.Net.Http.Json;
using Microsoft.AspNetCore.Builder;
using System.Diagnostics;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using Obratia.Stanza.AppSettings;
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

    /// <summary>A stand-in started in this process on a free loopback port.</summary>
    private static async Task<(WebApplication App, int Port)> StandIn(Func<string[], WebApplication> build, params string[] args)
    {
        var port = ServiceHost.FreePort();
        var app = build([.. args, "--urls", $"{(args.Contains("https") ? "https" : "http")}://127.0.0.1:{port}"]);
        await app.StartAsync();
        return (app, port);
    }

    /// <summary>The speech cloud stand-in on https, with the certificate its start script makes and has this machine trust.</summary>
    private static Task<(WebApplication App, int Port)> SpeechCloud(params string[] args)
    {
        var script = Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/SpeechCloud/start.sh");
        using (var trust = Process.Start("bash", [script, "trust"]))
            trust.WaitForExit();
        const string certs = "/tmp/obratia-standin-cert";
        return StandIn(SpeechCloudStandIn.Program.Build, [.. args, "https", "--Kestrel:Certificates:Default:Path", $"{certs}/standin.crt",
            "--Kestrel:Certificates:Default:KeyPath", $"{certs}/standin.key", "--Accounts:0:Email", "cap@example.org", "--Accounts:0:Password", "pw",
            "--Accounts:0:Projects:0:Id", "p1", "--Accounts:0:Projects:0:Name", "News", "--Accounts:0:Projects:1:Id", "p2", "--Accounts:0:Projects:1:Name", "Sport"]);
    }

    /// <summary>Writes the TtsCredentials host as the settings hub's writer does, and waits until the service reads it.</summary>
    private async Task UseCloud(int port)
    {
        service.Service<IStanzaSettingsWriter>().UpdateTtsHostName($"127.0.0.1:{port}");
        await Until(() => service.Service<IOptionsMonitor<TtsSettings>>().CurrentValue.HostName == $"127.0.0.1:{port}");
    }

    private static async Task Until(Func<bool> condition)
    {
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

    [Fact]
    public async Task VantageWorkflow_InputsComeFromTheServer_AnExportIsSubmittedAsAJob()
    {
        var workflow = Guid.NewGuid();
        var workflows = TempFile(".json", $$"""
            {"{{workflow}}": {"Medias": [{"Identifier": "{{Guid.NewGuid()}}", "Name": "Source", "Description": "captions"}],
              "Variables": [{"Identifier": "{{Guid.NewGuid()}}", "Name": "Copies", "TypeCode": "Int32", "DefaultValue": "2"}], "Labels": []} }
            """);
        var (vantage, port) = await StandIn(VantageStandIn.Program.Build, "--workflows", workflows);
        await using var _ = vantage;
        await using var settings = await service.Hub("/hubs/settings");
        var location = new ExportLocation { Name = "Vantage", Path = Path.Combine(service.Data, "vantage"), IsVantageWorkflow = true, WorkflowId = workflow, Host = "127.0.0.1", Port = port };
        var unknown = new ExportLocation { Name = "Vantage unknown", Path = location.Path, IsVantageWorkflow = true, WorkflowId = Guid.NewGuid(), Host = "127.0.0.1", Port = port };
        foreach (var added in new[] { location, unknown })
            Assert.Equal("Success", (await settings.InvokeAsync<JObject>("AddExportLocation", added))["resultType"]!.ToString());

        var inputs = (JArray)JObject.Parse(await Client.GetStringAsync($"/api/vantage/workflow/{location.Id}"))["entity"]!;
        Assert.Equal(["Source Media True", "Copies Int32 False 2"], inputs.Select(i => $"{i["name"]} {i["typeCode"]} {i["required"]} {i["defaultValue"]}".Trim()));

        // The export's result goes to the workflow: the media input takes the exported file, the variable its value.
        inputs[0]["value"] = "Export File";
        inputs[1]["value"] = "3";
        var (project, program) = await NewProject();
        async Task<JObject> Export(ExportLocation location)
        {
            await using var hub = await service.Hub("/hubs/projects");
            var started = await hub.InvokeCoreAsync<JObject>("ExportTtml", [project, new[] { program }, 0, 0, false, 0.0, false, 0, 0, new[] { "en" },
                "vantage", "ttml", location.Id.ToString(), inputs.ToString(), false]);
            return await Ended(started["entity"]![0]!["id"]!.ToString());
        }

        var exported = await Export(location);
        Assert.True(exported["status"]!.ToString() == "Finished", exported["error"]?.ToString());
        var job = Assert.Single(JArray.Parse(await new HttpClient().GetStringAsync($"http://127.0.0.1:{port}/rest/Workflows/{workflow}/Jobs")));
        Assert.Equal(exported["downloadFilePath"]!.ToString(), job["Medias"]![0]!["Files"]![0]!.ToString());
        Assert.Equal(3, (int)job["Variables"]![0]!["Value"]!);

        // A workflow the server doesn't hold: no inputs, and the submit fails the export.
        Assert.Equal("Failure", JObject.Parse(await Client.GetStringAsync($"/api/vantage/workflow/{unknown.Id}"))["resultType"]!.ToString());
        var failed = await Export(unknown);
        Assert.Equal("Failed", failed["status"]!.ToString());
        Assert.Contains("Vantage submit failed", failed["error"]!.ToString());
    }

    [Fact]
    public async Task CloudAccount_LogInListAndChooseProjects_LogOut()
    {
        var (cloud, port) = await SpeechCloud("--model", "none");
        await using var _ = cloud;
        await UseCloud(port);
        await using var hub = await service.Hub("/hubs/projects");
        var options = service.Service<IOptionsMonitor<TtsSettings>>();

        Assert.False(await hub.InvokeAsync<bool>("TtsLogin", "cap@example.org", "wrong"));
        Assert.False(await hub.InvokeAsync<bool>("IsUserLogged"));
        Assert.True(await hub.InvokeAsync<bool>("TtsLogin", "cap@example.org", "pw"));
        Assert.True(await hub.InvokeAsync<bool>("IsUserLogged"));
        Assert.Equal(["p1 News", "p2 Sport"], (await hub.InvokeAsync<JArray>("GetTtsProjects")).Select(p => $"{p["id"]} {p["name"]}"));
        await hub.InvokeAsync("SetTtsProject", "p2");
        await Until(() => options.CurrentValue.ProjectId == "p2");
        Assert.Equal("p2", await hub.InvokeAsync<string>("GetCurrentTtsProject"));

        // The route signs in with the credentials it is given, without keeping them.
        var projects = JArray.Parse(await Client.GetStringAsync($"/api/projects/get-tts-projects?username=cap@example.org&password=pw&hostname=127.0.0.1:{port}"));
        Assert.Equal(["News", "Sport"], projects.Select(p => p["name"]!.ToString()));
        Assert.Empty(JArray.Parse(await Client.GetStringAsync($"/api/projects/get-tts-projects?username=cap@example.org&password=no&hostname=127.0.0.1:{port}")));

        await hub.InvokeAsync("TtsLogout");
        await Until(() => string.IsNullOrEmpty(options.CurrentValue.LegacyAccessKey));
        Assert.False(await hub.InvokeAsync<bool>("IsUserLogged"));
        await Assert.ThrowsAsync<HubException>(() => hub.InvokeAsync<JArray>("GetTtsProjects"));
    }
}
