using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Obratia.Stanza.Tests;

/// <summary>Long-running operations from the service's routes and hub, run by its child worker.</summary>
[Collection("service")]
public class OperationJobsTests(ServiceHost service)
{
    private const string Captions =
        "<tt xmlns=\"http://www.w3.org/ns/ttml\" xml:lang=\"en\"><body><div>" +
        "<p begin=\"00:00:01.000\" end=\"00:00:02.500\">Hello there</p>" +
        "<p begin=\"00:00:03.000\" end=\"00:00:04.000\">Second line</p></div></body></tt>";

    private HttpClient Client => service.Client;

    private static string TempFile(string extension, byte[] content)
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);
        File.WriteAllBytes(path, content);
        return path;
    }

    /// <summary>A YUV4MPEG2 header and one black frame at 29.97 fps: video the engine reads properties from.</summary>
    private static string Video() => TempFile(".y4m",
        [.. "YUV4MPEG2 W16 H16 F30000:1001 Ip A1:1 C420jpeg\nFRAME\n"u8, .. new byte[16 * 16 * 3 / 2]]);

    private async Task<(string Project, string Program)> NewProject(string ttml = Captions, string? videoFile = null)
    {
        var project = await PostJson("/api/projects/add-project", new { projectName = "ops", language = "en", videoFile });
        var program = await PostJson($"/api/projects/{project["id"]}/add-program", new { name = "Captions", ttml });
        return (project["id"]!.ToString(), program["entity"]!["id"]!.ToString());
    }

    private async Task<JObject> PostJson(string url, object? body = null)
    {
        var response = await Client.PostAsJsonAsync(url, body);
        response.EnsureSuccessStatusCode();
        return JObject.Parse(await response.Content.ReadAsStringAsync());
    }

    /// <summary>Starts an operation by its route and returns its id(s).</summary>
    private async Task<string[]> Start(string url)
    {
        var result = await PostJson(url);
        Assert.Equal("Success", result["resultType"]?.ToString());
        return result["entity"] is JArray many ? many.Select(o => o["id"]!.ToString()).ToArray() : [result["entity"]!["id"]!.ToString()];
    }

    private async Task<JObject> Operation(string id) => JObject.Parse(await Client.GetStringAsync($"/api/operations/{id}"));

    private async Task<JObject> Ended(string id, int seconds = 60)
    {
        for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; await Task.Delay(200))
        {
            var operation = await Operation(id);
            if (operation["status"]!.ToString() is "Finished" or "Failed" or "Cancelled")
            {
                return operation;
            }
        }
        throw new TimeoutException($"operation {id} still {(await Operation(id))["status"]}");
    }

    [Fact]
    public async Task Exports_RunOnTheWorker_LandInTheExportLocation_DownloadAndDelete()
    {
        var lists = new List<JArray>();
        var progress = new List<string>();
        await using var hub = await service.Hub("/hubs/projects", c =>
        {
            c.On<JArray>("NotifyProjectLongRunningOperations", list => { lock (lists) lists.Add(list); });
            c.On<Guid, float>("NotifyProjectLongRunningOperationsProgress", (id, _) => { lock (progress) progress.Add(id.ToString()); });
        });
        var (project, program) = await NewProject();
        var video = Video();
        var teletext = Uri.EscapeDataString("[{\"Page\":888}]");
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
            ids[extension] = Assert.Single(await Start($"/api/projects/{project}/{route}"));
        }

        foreach (var (extension, id) in ids)
        {
            var operation = await Ended(id);
            Assert.True(operation["status"]!.ToString() == "Finished", $"{extension}: {operation["error"]}");
            var file = operation["downloadFilePath"]!.ToString();
            Assert.Equal(Path.Combine(service.Data, "export"), Path.GetDirectoryName(file));
            Assert.Equal("." + extension.Split('.').Last(), Path.GetExtension(file));
            Assert.StartsWith("http://localhost:", operation["processingHost"]!.ToString());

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
            Assert.All(ids.Values, id => Assert.Contains(lists, l => l.Any(o => o["id"]!.ToString() == id && o["status"]!.ToString() == "Finished")));
        }
        lock (progress)
        {
            Assert.Contains(ids["zip"], progress);
        }

        var srt = (await Operation(ids["srt"]))["downloadFilePath"]!.ToString();
        var deleted = await hub.InvokeAsync<JObject>("DeleteOperationResult", ids["srt"], project);
        Assert.Equal("Success", deleted["resultType"]?.ToString());
        Assert.False(File.Exists(srt));
        Assert.DoesNotContain(JArray.Parse(await Client.GetStringAsync("/api/operations")), o => o["id"]!.ToString() == ids["srt"]);
        Assert.Equal(HttpStatusCode.NotFound, (await Client.GetAsync($"/api/projects/{ids["srt"]}/result")).StatusCode);
    }

    [Fact]
    public async Task ResultOfAnUnknownOperation_IsNotFound()
    {
        foreach (var route in new[] { $"/api/projects/{Guid.NewGuid()}/result", $"/api/operations/{Guid.NewGuid()}/result" })
        {
            Assert.Equal(HttpStatusCode.NotFound, (await Client.GetAsync(route)).StatusCode);
        }
    }
}
