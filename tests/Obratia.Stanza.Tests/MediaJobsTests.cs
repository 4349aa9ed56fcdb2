/*
 * Checks media handling that the service hands to its child worker. It covers container and
 * subtitle format detection by route and by hub, media properties, HLS playback through the /play/
 * routes, access tokens, the loaded-media list and unloading, and the redirect that playback
 * answers when it is not proxied. Each test first waits for a worker with WorkerReady. Inputs are
 * written into the service's data folder by Wav and Ttml under unique names, so tests never share
 * a file.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Obratia.Stanza.Controllers;
using Obratia.Stanza.Converters.Workflow;
using Obratia.Stanza.ManagerModel;
using Xunit;

namespace Obratia.Stanza.Tests;

/// <summary>Container and subtitle formats, media properties, loaded media and playback, on the engine and player stand-ins.</summary>
[Collection("service")]
public class MediaJobsTests(ServiceHost service)
{
    /// <summary>
    /// Writes one second of 16 kHz, mono, 16-bit PCM WAV. The RIFF size is 36 header bytes plus
    /// 16000 frames × 2 bytes, which is 32036, and the data chunk holds 32000 bytes.
    /// </summary>
    private string Wav()
    {
        var path = Path.Combine(service.Data, $"tone-{Guid.NewGuid():N}.wav");
        const int rate = 16000, frames = 16000;
        using var w = new BinaryWriter(File.Create(path));
        w.Write("RIFF"u8); w.Write(36 + frames * 2); w.Write("WAVEfmt "u8);
        // The fmt chunk holds, in order: 16 bytes long, PCM format 1, one channel, the rate, a
        // byte rate of rate × 2 = 32000, a block align of 2 and 16 bits per sample.
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(frames * 2);
        for (var i = 0; i < frames; i++)
        {
            // A sine advancing 0.1 radian per sample, about 255 Hz at this rate (16000 / 20π). Its
            // amplitude of 8000 stays well inside the 16-bit range.
            w.Write((short)(8000 * Math.Sin(i / 10.0)));
        }
        return path;
    }

    private string Ttml()
    {
        var path = Path.Combine(service.Data, $"captions-{Guid.NewGuid():N}.ttml");
        File.WriteAllText(path, "<?xml version=\"1.0\" encoding=\"utf-8\"?><tt xmlns=\"http://www.w3.org/ns/ttml\" xml:lang=\"en\"><body><div>"
            + "<p begin=\"00:00:01.000\" end=\"00:00:02.000\">Hello</p></div></body></tt>");
        return path;
    }

    /// <summary>Media calls go to the child worker; waits for it as the start-up test does.</summary>
    private async Task WorkerReady()
    {
        var processes = service.Service<IProcessIsolationManager>();
        // Waits up to 60 × 500 ms = 30 s for a local node to register. It does not fail on
        // timeout, so a missing worker shows up as a failed media call instead.
        for (var i = 0; i < 60 && !processes.GetActiveLocalNodes().Any(); i++)
        {
            await Task.Delay(500);
        }
    }

    [Fact]
    public async Task ContainerAndSubtitleFormat_OfAFile()
    {
        await WorkerReady();
        var client = service.Client;
        var wav = Wav();
        var ttml = Ttml();
        // The route takes the escaped path in its query string and answers the container name as
        // plain text.
        Assert.Equal("wave", await (await client.PostAsync($"/api/projects/container-format?path={Uri.EscapeDataString(wav)}", null)).Content.ReadAsStringAsync());

        using var form = new MultipartFormDataContent { { new ByteArrayContent(await File.ReadAllBytesAsync(ttml)), "file", "c.ttml" } };
        var uploaded = await (await client.PostAsync("/api/projects/subtitle-format", form)).Content.ReadAsStringAsync();
        // The upload answers a four-character code as a decimal number. It is compared with
        // DibProperties.StringToFour applied to the same name.
        Assert.Equal(DibProperties.StringToFour("ttml"), uint.Parse(uploaded));

        await using var projects = await service.Hub("/hubs/projects");
        Assert.Equal(DibProperties.StringToFour("ttml"), await projects.InvokeAsync<uint>("GetFileFormat", ttml));
        // The hub answers 0 for a file that is not a subtitle format, such as the WAV.
        Assert.Equal(0u, await projects.InvokeAsync<uint>("GetFileFormat", wav));
    }

    [Fact]
    public async Task MediaPropertiesPlaybackLoadedMediaAndUnload()
    {
        await WorkerReady();
        var wav = Wav();
        await using var manager = await service.Hub("/hubs/manager");
        var properties = await manager.InvokeAsync<JObject>("GetMediaProperties", wav, null, false);
        // Assert.Single checks that there is exactly one audio stream and returns it, and the
        // channel and rate checks must match what Wav wrote.
        var audio = Assert.Single(properties["audioInformation"]!);
        Assert.Equal(1, (int)audio["channels"]!);
        Assert.Equal(16000, (int)audio["sampleRate"]!);
        var missing = await manager.InvokeAsync<JObject>("GetMediaProperties", wav + ".missing", null, false);
        // A missing file does not throw through the hub. The reply instead carries a first
        // container property named Error.
        Assert.Equal("Error", (string)missing["containerProperties"]![0]!["name"]!);

        // Workers:UseReverseProxy is on: /play/ is answered through the worker's link{token}/ routes
        var query = $"path={Uri.EscapeDataString(wav)}&startFrame=0&frameCount=0";
        var master = await service.Client.GetStringAsync($"/play/master.m3u8?{query}&res=720");
        Assert.StartsWith("#EXTM3U", master);
        // The master playlist names its segments by relative paths starting with segment, and
        // these are fetched back under /play/.
        var segment = master.Split('\n').First(l => l.StartsWith("segment"));
        var bytes = await service.Client.GetByteArrayAsync("/play/" + segment);
        Assert.NotEmpty(bytes);

        var token = await manager.InvokeAsync<string>("GetToken", wav, "tester");
        // The token is twelve uppercase hex digits, the same form the redirect test expects in the
        // worker's link path.
        Assert.Matches("^[0-9A-F]{12}$", token);

        // Loading follows playback without being awaited here, so this polls the list for up to 40
        // × 250 ms = 10 s.
        async Task<bool> Loaded()
        {
            for (var i = 0; i < 40; i++)
            {
                if ((await manager.InvokeAsync<JArray>("GetLoadedMedia")).Any(m => (string)m["path"]! == wav))
                {
                    return true;
                }
                await Task.Delay(250);
            }
            return false;
        }

        Assert.True(await Loaded());
        Assert.Equal("Success", (string)(await manager.InvokeAsync<JObject>("Unload", wav))["resultType"]!);
        // Unload can answer before the media leaves the list, so this waits up to another 10 s
        // before the final check.
        for (var i = 0; i < 40 && (await manager.InvokeAsync<JArray>("GetLoadedMedia")).Any(m => (string)m["path"]! == wav); i++)
        {
            await Task.Delay(250);
        }
        Assert.DoesNotContain(await manager.InvokeAsync<JArray>("GetLoadedMedia"), m => (string)m["path"]! == wav);
    }

    [Fact]
    public async Task Playback_WithoutReverseProxy_RedirectsToTheWorkersLink()
    {
        await WorkerReady();
        var wav = Wav();
        // Calls PlayController directly, without going through routing. It uses a hand-built
        // HttpContext and a scope of the service's own container, so the action sees a loopback
        // request on the service's host and port.
        using var scope = service.Host.Services.CreateScope();
        var context = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
        context.Connection.RemoteIpAddress = System.Net.IPAddress.Loopback;
        context.Request.Scheme = "http";
        context.Request.Host = new HostString(service.BaseUri.Host, service.BaseUri.Port);
        context.Request.Path = "/play/master.m3u8";
        context.Request.QueryString = new QueryString($"?path={Uri.EscapeDataString(wav)}&startFrame=0&frameCount=0&res=720");
        // Setting the accessor's context lets any service from this scope that reads
        // IHttpContextAccessor see the same request.
        scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext = context;
        var play = ActivatorUtilities.CreateInstance<PlayController>(scope.ServiceProvider);
        play.ControllerContext = new ControllerContext { HttpContext = context, RouteData = new RouteData() };

        // With the proxy off, the action answers a redirect to the worker's link{token} path on
        // localhost. Following that URL through the service's client must yield the playlist.
        var redirect = Assert.IsType<RedirectResult>(play.GetMaster(wav, 0, 0, "720"));
        Assert.Matches("^http://localhost:[0-9]+/link[0-9A-F]{12}/master.m3u8[?]path=", redirect.Url);
        Assert.StartsWith("#EXTM3U", await service.Client.GetStringAsync(redirect.Url));
    }
}
