/*
 * Drives the service end to end for local speech-to-text and local translation. Each test first
 * readies models and inputs through RunnerSttTttTests, then creates a project and program over
 * HTTP. It starts the operation by route or by hub method and polls the operation until it ends.
 * It then reads the program's TTML back. Post and Ended are shared by both tests, and Ended relies
 * on the start reply carrying the operation id under entity.id.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Obratia.Stanza.Tests;

/// <summary>Local speech-to-text (SttRunner) and translation (TttRunner) from the service's route and hub, run by its child worker.</summary>
[Collection("service")]
public class LocalAiOperationsTests(ServiceHost service)
{
    /// <summary>
    /// Posts the body as JSON and throws on a non-success status, so a failed setup step stops the
    /// test there. It then parses the reply as a JSON object.
    /// </summary>
    private async Task<JObject> Post(string url, object? body = null)
    {
        var response = await service.Client.PostAsJsonAsync(url, body);
        response.EnsureSuccessStatusCode();
        return JObject.Parse(await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Polls every 200 ms until the status is Finished, Failed or Cancelled, or until two minutes
    /// have passed. On timeout it returns the last, still-running operation, so the caller's status
    /// assertion reports the failure instead of this method.
    /// </summary>
    private async Task<JObject> Ended(JObject started)
    {
        JObject operation;
        var until = DateTime.UtcNow.AddMinutes(2);
        do
        {
            // The delay comes before each read, so even an operation that ends at once is first
            // read 200 ms after it started.
            await Task.Delay(200);
            operation = JObject.Parse(await service.Client.GetStringAsync($"/api/operations/{started["entity"]!["id"]}"));
        } while (operation["status"]!.ToString() is not ("Finished" or "Failed" or "Cancelled") && DateTime.UtcNow < until);
        return operation;
    }

    [Fact]
    public async Task LocalSpeechToText_FillsTheProgramFromTheWavFile()
    {
        RunnerSttTttTests.Models();
        var wav = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".wav");
        RunnerSttTttTests.Speak(wav, "The quick brown fox jumps over the lazy dog. Speech turns into written text.");
        var progress = new List<float>();
        // Progress values arrive on SignalR callback threads, so each addition is locked. The test
        // only needs the list to be non-empty at the end.
        await using var hub = await service.Hub("/hubs/projects", c =>
            c.On<Guid, float>("NotifyProjectLongRunningOperationsProgress", (_, value) => { lock (progress) progress.Add(value); }));
        var project = (await Post("/api/projects/add-project", new { projectName = "stt", language = "en", videoFile = wav }))["id"];
        var program = (await Post($"/api/projects/{project}/add-program", new { name = "Captions", ttml = "" }))["entity"]!["id"];
        // The subscription is made before the operation starts, so progress sent during the run is
        // routed to this connection. The later NotEmpty check depends on that.
        Assert.True(await hub.InvokeAsync<bool>("SubscribeToProjectUpdates", Guid.Parse(project!.ToString())));

        var started = await Post($"/api/projects/{project}/{program}/local-speech-to-text?selectedChannels=0&trackNumber=0&model=Tiny");
        Assert.Equal("Success", started["resultType"]?.ToString());
        var operation = await Ended(started);

        // The service's error text is the assertion message, so a failed run shows its reason.
        Assert.True(operation["status"]!.ToString() == "Finished", operation["error"]?.ToString());
        Assert.NotEmpty(progress);
        var ttml = await service.Client.GetStringAsync($"/api/projects/{project}/{program}/ttml");
        Assert.Contains("<p ", ttml);
    }

    [Fact]
    public async Task LocalTranslator_FromTheHub_FillsTheTargetProgramFromTheSourceCaptions()
    {
        RunnerSttTttTests.Models();
        await using var hub = await service.Hub("/hubs/projects");
        var project = (await Post("/api/projects/add-project", new { projectName = "ttt", language = "en" }))["id"]!.ToString();
        var source = (await Post($"/api/projects/{project}/add-program", new { name = "English", ttml =
            "<tt xmlns=\"http://www.w3.org/ns/ttml\" xml:lang=\"en\"><body><div><p begin=\"00:00:01.000\" end=\"00:00:02.500\">Good morning</p></div></body></tt>" }))["entity"]!["id"]!.ToString();
        var target = (await Post($"/api/projects/{project}/add-program", new { name = "French", language = "fr" }))["entity"]!["id"]!.ToString();

        // The hub method answers the same started shape as the routes, with the operation under
        // entity, which is what Ended reads.
        var started = await hub.InvokeAsync<JObject>("LocalTranslator", Guid.Parse(project), Guid.Parse(target), Array.Empty<string>(),
            Guid.Parse(source), "en", "fr", "trg3_fast", true, false, "");
        Assert.Equal("Success", started["resultType"]?.ToString());
        var operation = await Ended(started);

        Assert.True(operation["status"]!.ToString() == "Finished", operation["error"]?.ToString());
        // The llama-server stand-in answers with the source text; the caption keeps the source's timing.
        // Unlicensed (demo mode), the converter may write DEMO over the first four letters of a word.
        var ttml = await service.Client.GetStringAsync($"/api/projects/{project}/{target}/ttml");
        Assert.Matches("(Good|DEMO) (morning|DEMOing)", ttml);
        Assert.Contains("begin=\"00:00:01.000\"", ttml);
    }
}
