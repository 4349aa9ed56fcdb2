/*
 * Runs spell checking through the language hub and searches a project's rows for the next
 * misspelled one through the projects hub, against the shared service host. The first test depends
 * on the order of its hub calls: a word is flagged first, then added globally or ignored for one
 * program, and then checked again. The second test imports four timed rows, two of them
 * misspelled, and walks between them with NextSpellingError.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json.Linq;
using Obratia.Stanza.SignalR.Dto;
using Obratia.Stanza.Ttml;
using Xunit;

namespace Obratia.Stanza.Tests;

/// <summary>Spelling through /hubs/language and the editor's next-error search, on Debian's hunspell en_US dictionary.</summary>
[Collection("service")]
public class LanguageJobsTests(ServiceHost service)
{
    [Fact]
    public async Task Spelling_CheckSuggestGlobalWordIgnoreAndDictionaries()
    {
        await using var hub = await service.Hub("/hubs/language");

        var suggestions = await hub.InvokeAsync<Suggestions>("CheckSpelling", "en-US", "user", "program-1", "Helo, world! Don't stop.");
        // Only "Helo" is flagged: the punctuation and the apostrophe in "Don't" produce no
        // suggestions.
        Assert.All(suggestions.suggestions, s => Assert.Equal("Helo", s.word));
        Assert.Contains(suggestions.suggestions, s => s.suggestion == "Hello");

        // Before being added globally, the word is reported, possibly with several suggestions,
        // all for the one word.
        Assert.Single((await hub.InvokeAsync<Suggestions>("CheckSpelling", "en", "user", "program-1", "Obratia")).suggestions.Select(s => s.word).Distinct());
        Assert.Equal("Success", (string?)(await hub.InvokeAsync<JObject>("AddGlobalSpelling", "en", "Obratia"))["resultType"]);
        // The check uses program-2, which shows that a global addition applies beyond the program
        // it was checked in.
        Assert.Empty((await hub.InvokeAsync<Suggestions>("CheckSpelling", "en", "user", "program-2", "Obratia")).suggestions);

        // Ignoring a word is scoped to one program: program-1 stops flagging it, while program-2
        // still does.
        await hub.InvokeAsync("IgnoreWord", "en", "program-1", "Zorblat");
        Assert.Empty((await hub.InvokeAsync<Suggestions>("CheckSpelling", "en", "user", "program-1", "Zorblat")).suggestions);
        Assert.NotEmpty((await hub.InvokeAsync<Suggestions>("CheckSpelling", "en", "user", "program-2", "Zorblat")).suggestions);

        Assert.True(await hub.InvokeAsync<bool>("HasDictionary", "en"));
        Assert.False(await hub.InvokeAsync<bool>("HasDictionary", "xx"));
        // The two-letter code "en" resolves to the en-US dictionary's display name.
        Assert.Equal("English (United States) [en-US]", await hub.InvokeAsync<string>("GetDictionaryName", "en"));
        var codes = await hub.InvokeAsync<LanguageCode[]>("GetLanguageCodes");
        // TakeWhile stops at the first code not starting with "en", so this expects the list to
        // begin with its English entries, which collapse to en and en-US.
        Assert.Equal(new[] { "en", "en-US" }, codes.TakeWhile(c => c.code.StartsWith("en")).Select(c => c.code).Distinct().Order());
        Assert.Contains(codes, c => c.code == "fr-FR");
    }

    [Fact]
    public async Task NextSpellingError_FindsTheNextMisspelledRowForwardAndBack()
    {
        await using var hub = await service.Hub("/hubs/projects");
        // The hub's AddProject wraps the created project in "entity", unlike the REST endpoint
        // used in the cloud tests.
        var project = await hub.InvokeAsync<JObject>("AddProject", "Spelling", "", new CaptionsConfigurationDto { MaxLineCount = 2, MaxLineLength = 32 }, "en-US");
        var projectId = (Guid)project["entity"]!["id"]!;
        var programId = (Guid)project["entity"]!["programs"]![0]!["id"]!;
        // In timed mode each timecode starts a row, giving four rows. Rows 1 ("wrnog") and 3
        // ("agian") hold misspellings; rows 0 and 2 are spelled correctly.
        var form = new MultipartFormDataContent
        {
            { new StringContent("PLAINTEXT"), "type" }, { new StringContent("true"), "config.TimedMode" },
            { new ByteArrayContent("00:00:01:00\nGood morning.\n\n00:00:02:00\nThis is wrnog.\n\n00:00:03:00\nAll fine here.\n\n00:00:04:00\nAnd agian.\n"u8.ToArray()), "file", "s.txt" }
        };
        (await service.Client.PostAsync($"api/projects/{projectId}/{programId}/import-from-local", form)).EnsureSuccessStatusCode();
        var ids = new TtmlWrapper(await service.Client.GetStringAsync($"api/projects/{projectId}/{programId}/ttml"))
            .ParagraphWrappers.Select(p => p.Id).ToArray();
        Assert.Equal(4, ids.Length);

        Task<ParagraphId?> Next(ParagraphId from, bool reverse) =>
            hub.InvokeAsync<ParagraphId?>("NextSpellingError", projectId, programId, from, "en-US", "user", reverse);
        // Forward from 0 finds row 1, and forward from 2 finds row 3. Backward from 2 returns row
        // 1.
        Assert.Equal(ids[1], await Next(ids[0], false));
        Assert.Equal(ids[3], await Next(ids[2], false));
        Assert.Equal(ids[1], await Next(ids[2], true));
        // There is no misspelled row before row 0, and the search returns null instead of wrapping
        // around to row 3.
        Assert.Null(await Next(ids[0], true));
    }
}
