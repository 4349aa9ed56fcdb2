/*
 * Exercises the service end to end through the shared ServiceHost, over REST and over the
 * /hubs/projects and /hubs/settings SignalR hubs. REST calls go through Send and Post, which
 * assert the status code before parsing the body. Hub calls go through connections opened with
 * service.Hub. Tests make their own projects with AddProject and read the stored result back as
 * TTML with Ttml, so each check looks at saved state and not just the reply. Hub notifications are
 * caught in TaskCompletionSource objects and awaited with the Wait limit, and file uploads are
 * multipart forms built by Import.
 */
using System.Net;
using System.Text;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Obratia.Stanza.Domain.Commands;
using Obratia.Stanza.Domain.Commands.ProjectStatuses;
using Obratia.Stanza.SignalR.Dto;
using Xunit;

namespace Obratia.Stanza.Tests;

/// <summary>Projects, project statuses, programs and import, as the web client runs them (REST and /hubs/projects).</summary>
[Collection("service")]
public class ProjectJobsTests(ServiceHost service)
{
    /// <summary>
    /// Upper bound on each awaited hub notification, so a notification that never arrives fails the
    /// test with a timeout instead of hanging it.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    /// <summary>
    /// A two-paragraph TTML document shared by the posted-file, upload and server-path tests; the
    /// posted-file test counts exactly two paragraph ids, and the server-path test rewrites the
    /// second caption's text.
    /// </summary>
    private const string CaptionFile = """
        <?xml version="1.0" encoding="UTF-8"?>
        <tt xmlns="http://www.w3.org/ns/ttml" xml:lang="en"><body><div>
        <p begin="1s" end="2.5s">Imported caption one</p><p begin="3s" end="4s">Imported two</p>
        </div></body></tt>
        """;

    /// <summary>
    /// Sends one request and fails the test with the URL, the status and the body when the status
    /// is not the expected one. An empty body becomes a JSON null token, so a NoContent reply
    /// parses without error; any other body must be valid JSON or JToken.Parse throws.
    /// </summary>
    private async Task<JToken> Send(HttpMethod method, string url, object? body = null, HttpStatusCode expected = HttpStatusCode.OK)
    {
        using var request = new HttpRequestMessage(method, url);
        // A body is attached only when given, so GET and DELETE go out without content; a plain
        // string is serialised as a JSON string literal, which the status test uses to send a
        // malformed edit.
        if (body != null)
            request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
        var response = await service.Client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        // The body is read before this check so that the failure message can show what the server
        // answered.
        Assert.True(expected == response.StatusCode, $"{url}: {response.StatusCode} {text}");
        return text.Length == 0 ? JValue.CreateNull() : JToken.Parse(text);
    }

    private Task<JToken> Post(string url, object? body = null, HttpStatusCode expected = HttpStatusCode.OK) =>
        Send(HttpMethod.Post, url, body, expected);

    /// <summary>
    /// Creates a project with the mode and line limits shared by the REST tests, and returns its id
    /// with the id of programs[0]; the reply must therefore already list at least one program.
    /// </summary>
    private async Task<(Guid Project, Guid Program)> AddProject(string name)
    {
        var project = await Post("api/projects/add-project", new
        {
            projectName = name, language = "en-US", dueDateTime = "2030-01-01 12:00:00",
            configuration = new { mode = "CEA_608", maxLineCount = 4, maxLineLength = 32 }
        });
        return ((Guid)project["id"]!, (Guid)project["programs"]![0]!["id"]!);
    }

    /// <summary>
    /// GetStringAsync throws on a non-success status, so this only suits programs that exist; the
    /// removed-program check uses GetAsync instead.
    /// </summary>
    private Task<string> Ttml(Guid project, Guid program) => service.Client.GetStringAsync($"api/projects/{project}/{program}/ttml");

    /// <summary>
    /// The import type goes in the type field and the bytes go in file, always named import.txt
    /// whatever their format. Each extra pair becomes its own form field, such as
    /// config.LinesPerCaption. Any non-success status fails the test, and the reply is returned
    /// parsed.
    /// </summary>
    private async Task<JToken> Import(Guid project, Guid program, string type, byte[] file, params (string Name, string Value)[] fields)
    {
        var form = new MultipartFormDataContent { { new StringContent(type), "type" }, { new ByteArrayContent(file), "file", "import.txt" } };
        foreach (var (name, value) in fields)
            form.Add(new StringContent(value), name);
        var response = await service.Client.PostAsync($"api/projects/{project}/{program}/import-from-local", form);
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, text);
        return JToken.Parse(text);
    }

    [Fact]
    public async Task Projects_AddGetUpdateEventsRemove_OverRest()
    {
        var (id, program) = await AddProject("Rest project");
        Assert.Contains(await Send(HttpMethod.Get, "api/projects"), p => (Guid)p["id"]! == id);
        Assert.Equal("Rest project", (string?)(await Send(HttpMethod.Get, $"api/projects/{id}"))["name"]);
        Assert.Contains("xml:lang=\"en-US\"", await Ttml(id, program));

        // Takes the third listed status, so the service must start with at least three. The
        // set-status call below reuses it and must be refused, and the single event afterwards
        // comes from update-project, so the refused call must leave no event behind.
        var review = (Guid)(await Send(HttpMethod.Get, "api/project-statuses"))[2]!["id"]!;
        var updated = await Post($"api/projects/{id}/update-project", new { name = "Renamed", statusId = review });
        Assert.Equal("Renamed", (string?)updated["entity"]!["name"]);
        Assert.Equal(review, (Guid)updated["entity"]!["statusId"]!);
        await Post($"api/projects/{id}/set-status", new { newStatusId = review }, HttpStatusCode.BadRequest);
        var statusEvent = Assert.Single(await Send(HttpMethod.Get, $"api/projects/{id}/events"));
        Assert.Equal("ProjectStatusChanged", (string?)statusEvent["payloadType"]);
        Assert.Equal(review, (Guid)statusEvent["payload"]!["newStatus"]!["projectStatusId"]!);
        // A null assignee is refused, the first listed user is then accepted, and the events list
        // keeps the order in which the changes happened.
        await Post($"api/projects/{id}/set-assignee", new { newAssigneeId = (Guid?)null }, HttpStatusCode.BadRequest);
        var admin = (Guid)(await Send(HttpMethod.Get, "api/users"))[0]!["id"]!;
        await Post($"api/projects/{id}/set-assignee", new { newAssigneeId = admin });
        var events = await Send(HttpMethod.Get, $"api/projects/{id}/events");
        Assert.Equal(new[] { "ProjectStatusChanged", "ProjectAssigneeChanged" }, events.Select(e => (string?)e["payloadType"]));
        Assert.Equal(admin, (Guid)(await Send(HttpMethod.Get, $"api/projects/{id}"))["assignee"]!["id"]!);
        // An unknown project id yields NotFound, unlike the BadRequest returned for an existing
        // project.
        await Post($"api/projects/{Guid.NewGuid()}/set-status", new { newStatusId = review }, HttpStatusCode.NotFound);

        // Delete answers with the removed entity under its latest name; a later GET answers
        // NoContent, which Send turns into a null token.
        Assert.Equal("Renamed", (string?)(await Send(HttpMethod.Delete, $"api/projects/{id}"))["entity"]!["name"]);
        await Send(HttpMethod.Get, $"api/projects/{id}", expected: HttpStatusCode.NoContent);
    }

    [Fact]
    public async Task PostedTtmlFile_MakesAnEditableProjectNamedAfterTheFile_ClearRemovesAll()
    {
        // The form field must be named formFile, and the uploaded file name becomes the project
        // name.
        var form = new MultipartFormDataContent { { new StringContent(CaptionFile), "formFile", "episode1.ttml" } };
        var posted = JObject.Parse(await (await service.Client.PostAsync("api/projects", form)).Content.ReadAsStringAsync());
        Assert.Equal("episode1.ttml", (string?)posted["name"]);
        var paragraphs = new Ttml.TtmlWrapper((string)posted["programs"]![0]!["ttml"]!).ParagraphWrappers;
        Assert.Equal(2, paragraphs.Select(p => p.Id).Distinct().Count()); // editable rows need ids

        // Clear must leave the list empty whatever other tests had created; each of the other
        // tests makes its own projects, so none of them relies on what this one removes.
        await Post("api/projects/clear");
        Assert.Empty(await Send(HttpMethod.Get, "api/projects"));
    }

    [Fact]
    public async Task Projects_OverHub_CountPageStatusEventsAndSubscribersNotified()
    {
        // TrySetResult keeps only the first notification of each kind. The watcher is a separate
        // connection from the one making changes, so these notifications show that other
        // subscribers are told.
        var added = new TaskCompletionSource<JObject>();
        var updated = new TaskCompletionSource<JObject>();
        var removed = new TaskCompletionSource<JObject>();
        await using var watcher = await service.Hub("/hubs/projects", c =>
        {
            c.On<JObject>("NotifyProjectAdded", p => added.TrySetResult(p));
            c.On<JObject>("NotifyProjectUpdated", p => updated.TrySetResult(p));
            c.On<JObject>("NotifyProjectRemoved", p => removed.TrySetResult(p));
        });
        // Subscribing before any change is made is what lets the added notification reach the
        // watcher.
        await watcher.InvokeAsync("SubscribeToProjects");
        await using var hub = await service.Hub("/hubs/projects");

        // A fresh GUID in the name means the name filter can match only this project, even when
        // projects from other tests remain.
        var name = "Hub project " + Guid.NewGuid().ToString("N");
        var result = await hub.InvokeAsync<JObject>("AddProject", name, "", new CaptionsConfigurationDto { MaxLineCount = 2, MaxLineLength = 32 }, "fr");
        var id = (Guid)result["entity"]!["id"]!;
        Assert.Equal(id, (Guid)(await added.Task.WaitAsync(Wait))["id"]!);

        // The filter is sent in lower case while the name starts with capital H, so a count of one
        // shows the name filter ignores case.
        var filters = new ProjectFiltersDto { Name = name.ToLowerInvariant() };
        Assert.Equal(1, await hub.InvokeAsync<int>("GetProjectsCount", filters));
        Assert.Equal(id, (Guid)Assert.Single(await hub.InvokeAsync<JArray>("GetProjectsPaginated", "name", false, 0, "20", filters))["id"]!);
        var project = await hub.InvokeAsync<ProjectFullDto>("GetProject", id);
        Assert.Contains("xml:lang=\"fr\"", project.Programs.Single().Ttml);

        // Uses the second listed status; SetStatus answers with a result object whose resultType
        // is Success, not with an HTTP status.
        var status = (Guid)(await Send(HttpMethod.Get, "api/project-statuses"))[1]!["id"]!;
        Assert.Equal("Success", (string?)(await hub.InvokeAsync<JObject>("SetStatus", new SetProjectStatus { ProjectId = id, NewStatusId = status }))["resultType"]);
        var statusEvent = Assert.Single(await hub.InvokeAsync<JArray>("GetProjectEvents", id));
        Assert.Equal(status, (Guid)statusEvent["payload"]!["newStatus"]!["projectStatusId"]!);

        // The full project read back by GetProject is renamed and sent whole to UpdateProject, and
        // the watcher's updated notification must carry the new name.
        project.Name = name + " renamed";
        await hub.InvokeAsync<JObject>("UpdateProject", project);
        Assert.Equal(project.Name, (string?)(await updated.Task.WaitAsync(Wait))["name"]);
        await hub.InvokeAsync<JObject>("RemoveProject", id);
        Assert.Equal(id, (Guid)(await removed.Task.WaitAsync(Wait))["id"]!);
        // The same filter counts zero once the project is removed.
        Assert.Equal(0, await hub.InvokeAsync<int>("GetProjectsCount", filters));
    }

    [Fact]
    public async Task ProjectStatuses_AddRenameReorderRemove_UnknownIdIsBadRequest()
    {
        // The list before any change is kept to build the new order and to compare the final
        // state.
        var before = await Send(HttpMethod.Get, "api/project-statuses");
        var added = await Post("api/project-statuses", new { name = "QA" }, HttpStatusCode.Created);
        var id = (Guid)added["entity"]!["id"]!;
        // A new status takes the next step number, equal to the count before it: with five
        // existing statuses its stepNumber is 5.
        Assert.Equal(before.Count(), (int)added["entity"]!["stepNumber"]!);

        await Post($"api/project-statuses/{id}", new { newName = "QA check" });
        // A JSON string instead of an object with newName is rejected.
        await Post($"api/project-statuses/{id}", "not an edit", HttpStatusCode.BadRequest);
        Assert.Equal("QA check", (string?)(await Send(HttpMethod.Get, $"api/project-statuses/{id}"))["name"]);

        // Puts the new status first and keeps the others in their old order; the following GET
        // must list the ids in exactly this order.
        var order = before.Select(s => (Guid)s["id"]!).Prepend(id).ToArray();
        await Post("api/project-statuses/reorder", new { newOrder = order });
        Assert.Equal(order, (await Send(HttpMethod.Get, "api/project-statuses")).Select(s => (Guid)s["id"]!));
        // An order that leaves out one status is rejected.
        await Post("api/project-statuses/reorder", new { newOrder = order.Skip(1) }, HttpStatusCode.BadRequest);

        await Send(HttpMethod.Delete, $"api/project-statuses/{id}");
        // Comparing the whole JSON text means the remaining statuses must return to their original
        // order and field values, step numbers included, once the first one is removed.
        Assert.Equal(before.ToString(), (await Send(HttpMethod.Get, "api/project-statuses")).ToString());
        // A second delete is BadRequest with resultType NotFound, and renaming the removed id is
        // also BadRequest.
        Assert.Equal("NotFound", (string?)(await Send(HttpMethod.Delete, $"api/project-statuses/{id}", expected: HttpStatusCode.BadRequest))["resultType"]);
        await Post($"api/project-statuses/{id}", new { newName = "gone" }, HttpStatusCode.BadRequest);

        // The settings hub offers the same add and remove, reporting outcomes through resultType.
        await using var settings = await service.Hub("/hubs/settings");
        var viaHub = await settings.InvokeAsync<JObject>("AddProjectStatus", new AddProjectStatus { Name = "Hub status" });
        var hubId = (Guid)viaHub["entity"]!["id"]!;
        Assert.Contains(await settings.InvokeAsync<JArray>("GetProjectStatuses"), s => (Guid)s["id"]! == hubId);
        Assert.Equal("Success", (string?)(await settings.InvokeAsync<JObject>("RemoveProjectStatus", new RemoveProjectStatus { StatusId = hubId }))["resultType"]);
    }

    [Fact]
    public async Task Programs_AddUpdateLanguageDownloadNonEmptyRemove()
    {
        var (id, first) = await AddProject("Programs");
        var programAdded = new TaskCompletionSource<ProgramDto>();
        var programRemoved = new TaskCompletionSource<ProgramDto>();
        await using var hub = await service.Hub("/hubs/projects", c =>
        {
            c.On<ProgramDto>("NotifyProgramAdded", p => programAdded.TrySetResult(p));
            c.On<ProgramDto>("NotifyProgramRemoved", p => programRemoved.TrySetResult(p));
        });
        // Returns true for an existing project and makes this connection receive that project's
        // program notifications.
        Assert.True(await hub.InvokeAsync<bool>("SubscribeToProjectUpdates", id));

        // A new program starts with TTML whose xml:lang is its own language.
        var french = await Post($"api/projects/{id}/add-program", new { name = "French", language = "fr" });
        var second = (Guid)french["entity"]!["id"]!;
        Assert.Contains("xml:lang=\"fr\"", (string?)french["entity"]!["ttml"]);
        Assert.Equal(second, (await programAdded.Task.WaitAsync(Wait)).Id);

        // The download's file name joins the project name and the program name: Programs and
        // German give Programs_German.ttml.
        await Post($"api/projects/{id}/{first}/update-program", new { name = "German", language = "de" });
        var download = await service.Client.GetAsync($"api/projects/{id}/{first}/ttml");
        Assert.Equal("application/ttml+xml", download.Content.Headers.ContentType!.MediaType);
        Assert.Equal("Programs_German.ttml", download.Content.Headers.ContentDisposition!.FileName);
        Assert.Contains("xml:lang=\"de\"", await download.Content.ReadAsStringAsync());

        // The later check for Upper passes only if the stored document held xml:id Top, so this
        // also checks the default document. The edited TTML is saved through the hub.
        var regions = (await Ttml(id, first)).Replace("xml:id=\"Top\"", "xml:id=\"Upper\"");
        var updated = await hub.InvokeAsync<JObject>("UpdateProgram", new ProgramDto { Id = first, ProjectId = id, Name = "German", Ttml = regions });
        Assert.Equal("Success", (string?)updated["resultType"]);
        Assert.Contains("xml:id=\"Upper\"", await Ttml(id, first));

        // nonempty answers one flag per programIds value, in request order. Both programs start
        // empty, and after the plain-text import only the second is true.
        Assert.Equal(new[] { false, false }, (await Post($"api/projects/nonempty?programIds={first}&programIds={second}")).ToObject<bool[]>());
        await Import(id, second, "PLAINTEXT", Encoding.UTF8.GetBytes("Some words."));
        Assert.Equal(new[] { false, true }, (await Post($"api/projects/nonempty?programIds={first}&programIds={second}")).ToObject<bool[]>());

        // Removing a program notifies subscribers, and its TTML route then answers NoContent.
        await hub.InvokeAsync<JObject>("RemoveProgram", new ProgramDto { Id = second, ProjectId = id });
        Assert.Equal(second, (await programRemoved.Task.WaitAsync(Wait)).Id);
        Assert.Equal(HttpStatusCode.NoContent, (await service.Client.GetAsync($"api/projects/{id}/{second}/ttml")).StatusCode);
    }

    [Fact]
    public async Task Import_PlainTextUntimedAndTimedCodePage_OverRest()
    {
        var (id, program) = await AddProject("Plain text");
        // One line per caption and 32 characters per line. The first line has 29 characters and
        // stays whole, and the second has 36, so it is split in two, giving three captions.
        await Import(id, program, "PLAINTEXT", Encoding.UTF8.GetBytes("Hello world this is line one.\nAnd this is the second caption text.\n"),
            ("config.LinesPerCaption", "1"), ("config.CharactersPerLine", "32"));
        var ttml = await Ttml(id, program);
        Assert.Contains(">Hello world this is line one.</p>", ttml);
        // Splitting on "<p " counts paragraphs, since n occurrences give n + 1 pieces.
        Assert.Equal(3, ttml.Split("<p ").Length - 1);

        // The é is encoded in Latin1 and reads back correctly only because the import is given
        // code page 1252. Each block opens with a begin time and an optional end time; 00:00:01:00
        // reads as 1 second.
        var timed = Encoding.Latin1.GetBytes("00:00:01:00 00:00:03:00\nCafé one\n\n00:00:04:00\nSecond\n\n00:00:07:00\nThird\n");
        await Import(id, program, "PLAINTEXT", timed, ("config.TimedMode", "true"), ("config.Encoding", "1252"));
        // Skip(3) passes over the three captions from the first import, so a second import adds to
        // the program instead of replacing it.
        var paragraphs = new Ttml.TtmlWrapper(await Ttml(id, program)).ParagraphWrappers.Skip(3).ToArray();
        Assert.Equal(new[] { "Café one", "Second", "Third" }, paragraphs.Select(p => TTMLFormatting.GetPlainText(p.XElement)));
        Assert.Equal(new float?[] { 1, 4, 7 }, paragraphs.Select(p => p.Begin));
        // The second block has no end time and ends where the third begins, at 7; the last block
        // has nothing after it, so its end is null.
        Assert.Equal(new float?[] { 3, 7, null }, paragraphs.Select(p => p.End));
        // Two digits after the seconds' point are hundredths: .50 is half a second.
        await Import(id, program, "PLAINTEXT", Encoding.UTF8.GetBytes("00:00:01.50 00:00:03.25\nFraction\n\n00:00:05.00\nLast\n"), ("config.TimedMode", "true"));
        var fraction = new Ttml.TtmlWrapper(await Ttml(id, program)).ParagraphWrappers.Single(p => TTMLFormatting.GetPlainText(p.XElement) == "Fraction");
        Assert.Equal((1.5f, 3.25f), (fraction.Begin, fraction.End));
    }

    [Fact]
    public async Task Import_CaptionFileThroughWorkflowRunner_AndFromServerPath()
    {
        var (id, program) = await AddProject("Caption import");
        var updates = new TaskCompletionSource<ProgramDto>();
        await using var hub = await service.Hub("/hubs/projects", c => c.On<ProgramDto>("NotifyProgramUpdated", p => updates.TrySetResult(p)));
        Assert.True(await hub.InvokeAsync<bool>("SubscribeToProjectUpdates", id));

        // The reply is the project, and the file's 1s and 2.5s timings are stored as clock times
        // 00:00:01.000 and 00:00:02.500.
        var imported = await Import(id, program, "CAPTIONS", Encoding.UTF8.GetBytes(CaptionFile));
        Assert.Equal(id, (Guid)imported["id"]!);
        var ttml = await Ttml(id, program);
        Assert.Contains("begin=\"00:00:01.000\" end=\"00:00:02.500\"", ttml);
        Assert.Contains(">Imported two</p>", ttml);
        // The subscribed connection gets NotifyProgramUpdated carrying the new TTML.
        Assert.Contains("Imported two", (await updates.Task.WaitAsync(Wait)).Ttml);

        // Writes both files into an import folder under the service's data folder: a caption file
        // with its second text changed, and a plain-text file.
        var folder = Directory.CreateDirectory(Path.Combine(service.Data, "import")).FullName;
        var captions = Path.Combine(folder, "server.ttml");
        await File.WriteAllTextAsync(captions, CaptionFile.Replace("Imported two", "From the server"));
        var text = Path.Combine(folder, "server.txt");
        await File.WriteAllTextAsync(text, "Plain words from the server.");
        // Both server-side imports go into the same program, and its TTML afterwards holds text
        // from each.
        Assert.Equal("Success", (string?)(await hub.InvokeAsync<JObject>("ImportFromServer", id, program, ImportType.CAPTIONS, captions, "", ""))["resultType"]);
        Assert.Equal("Success", (string?)(await hub.InvokeAsync<JObject>("ImportFromServer", id, program, ImportType.PLAINTEXT, text, "", "{}"))["resultType"]);
        ttml = await Ttml(id, program);
        Assert.Contains(">From the server</p>", ttml);
        Assert.Contains(">Plain words from the server.</p>", ttml);

        // A path with no file gives resultType Failure, not an exception on the hub call.
        var missing = await hub.InvokeAsync<JObject>("ImportFromServer", id, program, ImportType.CAPTIONS, Path.Combine(folder, "none.ttml"), "", "");
        Assert.Equal("Failure", (string?)missing["resultType"]);
    }
}
