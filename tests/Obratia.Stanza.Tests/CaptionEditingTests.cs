using System.Collections.Concurrent;
using DiffMatchPatch;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json.Linq;
using Obratia.Stanza.Ttml;
using Xunit;

namespace Obratia.Stanza.Tests;

[Collection("service")]
public class CaptionEditingTests(ServiceHost service)
{
    private static string P(string text, string begin = "", string end = "", string attributes = "") =>
        $"<p xmlns=\"http://www.w3.org/ns/ttml\"{(begin != "" ? $" begin=\"{begin}\"" : "")}{(end != "" ? $" end=\"{end}\"" : "")} region=\"Bottom\"{attributes}>{text}</p>";

    /// <summary>
    /// One program open in an editor the way the web client holds it: the project's and program's groups joined, the
    /// TTML kept from what the service pushes (patches applied, checksum checked), and the pushed validation errors and
    /// undo state.
    /// </summary>
    private sealed class Editor : IAsyncDisposable
    {
        private readonly ServiceHost _service;
        private int _pushes;
        public HubConnection Hub = null!;
        public Guid Project, Program;
        public string Ttml = "";
        public readonly ConcurrentDictionary<string, string[]> Errors = new();
        public JObject? UndoState;

        private Editor(ServiceHost service) => _service = service;

        public static async Task<Editor> Open(ServiceHost service, int mode = 1, int maxLineLength = 32, int maxLineCount = 2)
        {
            var editor = new Editor(service);
            editor.Hub = await service.Hub("/hubs/projects", hub =>
            {
                hub.On<JObject>("NotifyProgramPatched", dto =>
                {
                    var dmp = new diff_match_patch();
                    var ttml = (string)dmp.patch_apply(dmp.patch_fromText((string)dto["diff"]!), editor.Ttml)[0];
                    Assert.Equal((int)dto["checksum"]!, ttml.Aggregate(0, (hash, c) => (hash << 5) - hash + c));
                    editor.Pushed(ttml);
                });
                hub.On<JObject>("NotifyProgramUpdated", dto => editor.Pushed((string)dto["ttml"]!));
                hub.On<JArray>("NotifyCaptionBatchValidated", batch => { foreach (var errors in batch) editor.Validated(errors); });
                hub.On<JObject>("NotifyCaptionValidated", editor.Validated);
                hub.On<JObject>("NotifyUndoRedo", state => editor.UndoState = state);
            });
            var added = await editor.Hub.InvokeAsync<JObject>("AddProject", "Editing", "",
                new { mode, maxLineCount, maxLineLength }, "en");
            editor.Project = (Guid)added["entity"]!["id"]!;
            editor.Program = (Guid)added["entity"]!["programs"]![0]!["id"]!;
            editor.Ttml = (string)added["entity"]!["programs"]![0]!["ttml"]!;
            Assert.True(await editor.Hub.InvokeAsync<bool>("SubscribeToProjectUpdates", editor.Project));
            await editor.Hub.InvokeAsync("SubscribeToProgramUpdates", editor.Project, editor.Program);
            return editor;
        }

        private void Pushed(string ttml)
        {
            Ttml = ttml;
            Interlocked.Increment(ref _pushes);
        }

        private void Validated(JToken errors) =>
            Errors[(string)errors["captionId"]!] = errors["errors"]!.Select(e => (string)e["description"]!).ToArray();

        /// <summary>Runs an editing method and waits for the program pushed to the group; the pushed TTML is the saved one.</summary>
        public async Task<JObject> Edit(string method, params object?[] args)
        {
            _pushes = 0;
            var result = await Hub.InvokeCoreAsync<JObject>(method, args.Prepend(Program).Prepend(Project).ToArray());
            await Saved(result);
            return result;
        }

        public async Task Saved(JToken result)
        {
            Assert.StartsWith("Success", (string)result["resultType"]!);
            for (var i = 0; i < 100 && _pushes == 0; i++)
                await Task.Delay(50);
            Assert.True(_pushes > 0, "nothing pushed");
            Assert.Equal(await _service.Client.GetStringAsync($"/api/projects/{Project}/{Program}/ttml"), Ttml);
        }

        public TtmlWrapper Document => new(Ttml);

        public string Text(ParagraphId id) => Document.GetParagraph(id)!.GetPlainText();

        public PElementWrapper Row(ParagraphId id) => Document.GetParagraphWrapper(id)!;

        public ParagraphId[] Ids => Document.ParagraphWrappers.Select(p => p.Id).ToArray();

        public async Task<ParagraphId> Add(string text, string begin, string end)
        {
            var id = ParagraphId.New();
            await Edit("AddParagraph", id, P(text, begin, end));
            return id;
        }

        public ValueTask DisposeAsync() => Hub.DisposeAsync();
    }

    [Fact]
    public async Task Rows_are_added_updated_split_merged_sorted_and_removed_through_the_hub()
    {
        await using var editor = await Editor.Open(service);
        var a = await editor.Add("Hello there my friend", "00:00:01.000", "00:00:03.000");
        var b = await editor.Add("How are you", "00:00:05.000", "00:00:07.000");
        Assert.Equal([a, b], editor.Ids);
        Assert.Empty(editor.Errors[a.ToString()]);

        // A timed row goes before the first row that begins after it (an untimed one, further down, before the row named).
        var c = ParagraphId.New();
        await editor.Edit("InsertParagraph", c, P("Between", "00:00:03.500", "00:00:04.500"), null);
        Assert.Equal([a, c, b], editor.Ids);

        // An update that overlaps another row is flagged on both.
        await editor.Edit("UpdateParagraph", c, P("Between rows", "00:00:00.500", "00:00:02.000"));
        Assert.Equal("Between rows", editor.Text(c));
        Assert.Contains("Caption time overlaps another row.", editor.Errors[c.ToString()]);
        Assert.Contains("Caption time overlaps another row.", editor.Errors[a.ToString()]);

        var split = await editor.Edit("SplitParagraph", a, 6);
        var a2 = (ParagraphId)(string)split["entity"]!;
        Assert.Equal(["Hello", "there my friend"], new[] { editor.Text(a), editor.Text(a2) });
        Assert.Equal(a2, editor.Ids[1]);
        await editor.Edit("MergeParagraph", a, new[] { a2 });
        Assert.Equal("Hello there my friend", editor.Text(a));
        Assert.Equal((1f, 3f), (editor.Row(a).Begin, editor.Row(a).End));

        await editor.Edit("SortParagraphs", new[] { a, c });
        Assert.Equal([c, a, b], editor.Ids);
        var d = ParagraphId.New();
        await editor.Edit("InsertParagraph", d, P("Untimed"), b);
        Assert.Equal([c, a, d, b], editor.Ids);

        await editor.Edit("BatchUpdateParagraph", true, true, new[]
        {
            new ParagraphUpdate(a, P("This first line is far too long for the line", "00:00:01.000", "00:00:02.000")),
            new ParagraphUpdate(c, P("Fixed", "00:00:03.000", "00:00:04.000")),
        });
        Assert.Equal("Fixed", editor.Text(c));
        Assert.Contains(editor.Errors[a.ToString()], e => e.Contains("32 characters"));
        Assert.DoesNotContain("Caption time overlaps another row.", editor.Errors[c.ToString()]);

        await editor.Edit("BatchRemoveParagraph", new[] { d, c });
        Assert.Empty(editor.Errors[d.ToString()]);
        await editor.Edit("RemoveParagraph", b);
        Assert.Equal([a], editor.Ids);
    }

    [Fact]
    public async Task Text_is_reworded_relaid_and_restyled_through_the_hub()
    {
        await using var editor = await Editor.Open(service);
        var a = await editor.Add("one two three", "00:00:01.000", "00:00:02.000");
        var b = await editor.Add("four five", "00:00:03.000", "00:00:04.000");
        string[] Texts() => [editor.Text(a), editor.Text(b)];

        editor.Errors.Clear();
        await editor.Edit("PullFirstWord", a);
        Assert.Equal(["one two three four", "five"], Texts());
        Assert.True(editor.Errors.ContainsKey(a.ToString()) && editor.Errors.ContainsKey(b.ToString()));
        await editor.Edit("PushLastWord", a);
        Assert.Equal(["one two three", "four five"], Texts());
        await editor.Edit("MoveLineBreak", a, 3, false);
        Assert.Equal("one two\nthree", editor.Text(a));
        await editor.Edit("MoveLineBreak", a, 3, true);
        Assert.Equal("one two three", editor.Text(a));

        await editor.Edit("UpdateParagraph", a, P("one two three four five six", "00:00:01.000", "00:00:02.000"));
        await editor.Edit("Compress", new[] { a });
        Assert.Equal(2, editor.Text(a).Split('\n').Length);
        await editor.Edit("UpdateParagraph", a, P("one two three four five<br/>six", "00:00:01.000", "00:00:02.000"));
        await editor.Edit("SquareUp", new[] { a });
        Assert.Equal("one two three\nfour five six", editor.Text(a));
        await editor.Edit("Expand", new[] { a });
        Assert.Equal("one two three four five six", editor.Text(a));

        await editor.Edit("Align", new[] { a }, "left", "Top");
        Assert.Equal(("left", "Top"), (editor.Row(a).TextAlign, editor.Row(a).Region));

        // Reformatting lays the text out again, in new rows that share the time span.
        await editor.Edit("ReformatParagraphs", new[] { a }, new { CharactersPerLine = 10, LinesPerCaption = 1 });
        var rows = editor.Document.ParagraphWrappers.ToList();
        Assert.Equal(["one two", "three four", "five six", "four five"], rows.Select(r => r.XElement.GetPlainText()));
        Assert.Equal((1f, 2f), (rows[0].Begin, rows[2].End));
        Assert.Equal(rows[0].End, rows[1].Begin);
        Assert.Contains(editor.Errors[rows[1].Id.ToString()], e => e.StartsWith("Duration"));

        await editor.Edit("ChangeCase", new[] { b }, "upper");
        Assert.Equal("FOUR FIVE", editor.Text(b));
        await editor.Edit("UpdateParagraph", b, P("price £5 ☃ – done", "00:00:03.000", "00:00:04.000"));
        await editor.Edit("SubstituteCharacters", new[] { b }, "_");
        Assert.Equal("price #5 _ - done", editor.Text(b));

        await editor.Edit("UpdateParagraph", b, P("a line that is much longer than thirty-two characters œ", "00:00:03.000", "00:00:04.000"));
        Assert.Contains(editor.Errors[b.ToString()], e => e.Contains("32 characters"));
        await editor.Edit("Legalize", new[] { b });
        Assert.Equal("a line that is much longer\nthan thirty-two characters oe", editor.Text(b));
        Assert.DoesNotContain(editor.Errors[b.ToString()], e => e.Contains("32 characters"));

        await editor.Edit("ReplaceAll", "LINE", "row", false, true);
        Assert.Equal("a row that is much longer\nthan thirty-two characters oe", editor.Text(b));
    }
}
