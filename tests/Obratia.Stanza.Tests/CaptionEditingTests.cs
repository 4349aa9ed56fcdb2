/*
 * Drives the project hub's caption editing against the shared service host through Editor, which
 * mirrors how the web client holds a program: it creates a CEA-608 project, joins the project and
 * program groups, and rebuilds the program's TTML from each pushed patch or full update. Every
 * edit goes through Saved, which waits for a push and then compares the mirrored TTML with what
 * the REST ttml route returns, so each test also checks that the pushes and the stored program
 * agree. The tests cover adding, inserting, splitting, merging, sorting and removing rows,
 * rewording and layout, time changes, undo and redo, the clipboard, find, and the /api/captions
 * routes, and read results through TtmlWrapper.
 */
using System.Collections.Concurrent;
using System.Xml.Linq;
using DiffMatchPatch;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json.Linq;
using Obratia.Stanza.Ttml;
using Xunit;

namespace Obratia.Stanza.Tests;

[Collection("service")]
public class CaptionEditingTests(ServiceHost service)
{
    /// <summary>
    /// Builds a TTML p element in the Bottom region; an empty begin or end leaves out that
    /// attribute, giving an untimed row. For example, P("Hi", "00:00:01.000") yields a p with only
    /// a begin attribute.
    /// </summary>
    private static string P(string text, string begin = "", string end = "") =>
        $"<p xmlns=\"http://www.w3.org/ns/ttml\"{(begin != "" ? $" begin=\"{begin}\"" : "")}{(end != "" ? $" end=\"{end}\"" : "")} region=\"Bottom\">{text}</p>";

    /// <summary>
    /// One program open in an editor the way the web client holds it: the project's and program's groups joined, the
    /// TTML kept from what the service pushes (patches applied, checksum checked), and the pushed validation errors and
    /// undo state.
    /// </summary>
    private sealed class Editor : IAsyncDisposable
    {
        private readonly ServiceHost _service;
        /// <summary>
        /// Counts pushes since Saved last reset it; written from SignalR handlers and read by the
        /// test's polling loop.
        /// </summary>
        private int _pushes;
        public HubConnection Hub = null!;
        public Guid Project, Program;
        /// <summary>
        /// The mirrored program TTML, replaced on every push.
        /// </summary>
        public string Ttml = "";
        /// <summary>
        /// Caption id to the descriptions of its latest validation; each push replaces a caption's
        /// whole list, so an empty array means its errors were cleared.
        /// </summary>
        public readonly ConcurrentDictionary<string, string[]> Errors = new();
        /// <summary>
        /// The last NotifyUndoRedo payload (canUndo, canRedo and the operation kinds).
        /// </summary>
        public JObject? UndoState;

        private Editor(ServiceHost service) => _service = service;

        /// <summary>A new CEA-608 project (lines of at most 32 characters, 2 lines) with its first program open.</summary>
        public static async Task<Editor> Open(ServiceHost service)
        {
            var editor = new Editor(service);
            editor.Hub = await service.Hub("/hubs/projects", hub =>
            {
                // Patches are applied to the current mirror, so the mirror must start from the
                // TTML that AddProject returned and must not miss a push, or later patches would
                // not line up.
                hub.On<JObject>("NotifyProgramPatched", dto =>
                {
                    var dmp = new diff_match_patch();
                    var ttml = (string)dmp.patch_apply(dmp.patch_fromText((string)dto["diff"]!), editor.Ttml)[0];
                    // Hash is hash * 31 + character with int wrap-around, since (hash << 5) - hash
                    // is hash * 31; for "ab" it runs 0 → 97 → 97 * 31 + 98 = 3105.
                    var checksum = ttml.Aggregate(0, (hash, c) => (hash << 5) - hash + c);
                    // On a mismatch the mirror is set to a marker string, so the REST comparison
                    // in Saved fails at the edit that caused it.
                    editor.Pushed(checksum == (int)dto["checksum"]! ? ttml : "checksum differs");
                });
                hub.On<JObject>("NotifyProgramUpdated", dto => editor.Pushed((string)dto["ttml"]!));
                // A batch push holds one validation entry per caption.
                hub.On<JArray>("NotifyCaptionBatchValidated", batch => { foreach (var errors in batch) editor.Validated(errors); });
                hub.On<JObject>("NotifyCaptionValidated", editor.Validated);
                hub.On<JObject>("NotifyUndoRedo", state => editor.UndoState = state);
            });
            // Lines are limited to 32 characters and captions to 2 lines; the "32 characters"
            // errors in the tests come from these limits.
            var added = await editor.Hub.InvokeAsync<JObject>("AddProject", "Editing", "",
                new { mode = 1, maxLineCount = 2, maxLineLength = 32 }, "en");
            editor.Project = (Guid)added["entity"]!["id"]!;
            editor.Program = (Guid)added["entity"]!["programs"]![0]!["id"]!;
            editor.Ttml = (string)added["entity"]!["programs"]![0]!["ttml"]!;
            // Project updates are joined first, and the program subscription is what brings the
            // patch and update pushes.
            Assert.True(await editor.Hub.InvokeAsync<bool>("SubscribeToProjectUpdates", editor.Project));
            await editor.Hub.InvokeAsync("SubscribeToProgramUpdates", editor.Project, editor.Program);
            return editor;
        }

        private void Pushed(string ttml)
        {
            Ttml = ttml;
            // Interlocked because SignalR handlers run on other threads than the polling test.
            Interlocked.Increment(ref _pushes);
        }

        /// <summary>
        /// Replaces the caption's entry rather than merging, so it always holds the latest errors
        /// only.
        /// </summary>
        private void Validated(JToken errors) =>
            Errors[(string)errors["captionId"]!] = errors["errors"]!.Select(e => (string)e["description"]!).ToArray();

        /// <summary>Runs a ProjectHub editing method on this program.</summary>
        public Task<JObject> Edit(string method, params object?[] args) =>
            Saved(() => Hub.InvokeCoreAsync<JObject>(method, args.Prepend(Program).Prepend(Project).ToArray()));

        /// <summary>Runs an edit (hub method or route) and waits for the program pushed to the group; the pushed TTML is the saved one.</summary>
        public async Task<JObject> Saved(Func<Task<JObject>> edit)
        {
            // Reset before the call so only pushes after it count; polling then waits up to 100 ×
            // 50 ms, 5 seconds.
            _pushes = 0;
            var result = await edit();
            // StartsWith also admits result types that begin with "Success".
            Assert.StartsWith("Success", (string)result["resultType"]!);
            for (var i = 0; i < 100 && _pushes == 0; i++)
                await Task.Delay(50);
            Assert.True(_pushes > 0, "nothing pushed");
            // The mirror built from pushes must equal the TTML the service stored.
            Assert.Equal(await _service.Client.GetStringAsync($"/api/projects/{Project}/{Program}/ttml"), Ttml);
            return result;
        }

        /// <summary>
        /// A new wrapper over the current Ttml on each read, so one taken before an edit does not
        /// reflect later pushes.
        /// </summary>
        public TtmlWrapper Document => new(Ttml);

        /// <summary>
        /// The null-forgiving call throws when the id is not in the program.
        /// </summary>
        public string Text(ParagraphId id) => Document.GetParagraph(id)!.GetPlainText();

        public PElementWrapper Row(ParagraphId id) => Document.GetParagraphWrapper(id)!;

        /// <summary>
        /// Ids in document order, which the tests use to check where rows land.
        /// </summary>
        public ParagraphId[] Ids => Document.ParagraphWrappers.Select(p => p.Id).ToArray();

        /// <summary>
        /// The client chooses the new row's id and passes it to AddParagraph.
        /// </summary>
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
        // A newly added row is validated and gets an empty error list.
        Assert.Empty(editor.Errors[a.ToString()]);

        // A timed row goes before the first row that begins after it (an untimed one, further down, before the row named).
        var c = ParagraphId.New();
        // With null as the row to insert before, the timed row is placed by its begin time, here
        // between a and b.
        await editor.Edit("InsertParagraph", c, P("Between", "00:00:03.500", "00:00:04.500"), null);
        Assert.Equal([a, c, b], editor.Ids);

        // An update that overlaps another row is flagged on both.
        await editor.Edit("UpdateParagraph", c, P("Between rows", "00:00:00.500", "00:00:02.000"));
        // c now spans 0.5–2 s and overlaps a's 1–3 s.
        Assert.Equal("Between rows", editor.Text(c));
        Assert.Contains("Caption time overlaps another row.", editor.Errors[c.ToString()]);
        Assert.Contains("Caption time overlaps another row.", editor.Errors[a.ToString()]);

        // Offset 6 falls at the start of "there"; a keeps "Hello" and the new row returned in
        // entity follows it directly.
        var split = await editor.Edit("SplitParagraph", a, 6);
        var a2 = (ParagraphId)(string)split["entity"]!;
        Assert.Equal(["Hello", "there my friend"], new[] { editor.Text(a), editor.Text(a2) });
        Assert.Equal(a2, editor.Ids[1]);
        // Merging joins a2's text back into a with a space, and a keeps its 1–3 s span.
        await editor.Edit("MergeParagraph", a, new[] { a2 });
        Assert.Equal("Hello there my friend", editor.Text(a));
        Assert.Equal((1f, 3f), (editor.Row(a).Begin, editor.Row(a).End));

        // Sorting the two rows named orders them by begin time: c at 0.5 s goes before a at 1 s.
        await editor.Edit("SortParagraphs", new[] { a, c });
        Assert.Equal([c, a, b], editor.Ids);
        var d = ParagraphId.New();
        // An untimed row goes before the row named, here b.
        await editor.Edit("InsertParagraph", d, P("Untimed"), b);
        Assert.Equal([c, a, d, b], editor.Ids);

        // The two flags mark this call as both the first and the last chunk, so the batch is a
        // single step.
        await editor.Edit("BatchUpdateParagraph", true, true, new[]
        {
            new ParagraphUpdate(a, P("This first line is far too long for the line", "00:00:01.000", "00:00:02.000")),
            new ParagraphUpdate(c, P("Fixed", "00:00:03.000", "00:00:04.000")),
        });
        Assert.Equal("Fixed", editor.Text(c));
        // The first line has 44 characters, over the 32 allowed.
        Assert.Contains(editor.Errors[a.ToString()], e => e.Contains("32 characters"));
        // c moved to 3–4 s no longer overlaps a's 1–2 s.
        Assert.DoesNotContain("Caption time overlaps another row.", editor.Errors[c.ToString()]);

        await editor.Edit("BatchRemoveParagraph", new[] { d, c });
        // A removed row's errors are pushed as an empty list, which clears them.
        Assert.Empty(editor.Errors[d.ToString()]);
        await editor.Edit("RemoveParagraph", b);
        Assert.Equal([a], editor.Ids);
    }

    [Fact]
    public async Task Text_is_reworded_relaid_and_restyled_through_the_hub()
    {
        await using var editor = await Editor.Open(service);
        var a = await editor.Add("one two three", "00:00:01.000", "00:00:02.000");
        var b = await editor.Add("<span>four five</span>", "00:00:03.000", "00:00:04.000");
        string[] Texts() => [editor.Text(a), editor.Text(b)];

        // Cleared so that ContainsKey shows which rows the next edit revalidated.
        editor.Errors.Clear();
        // "four" moves from the start of b onto the end of a, out of b's span, and both rows are
        // revalidated.
        await editor.Edit("PullFirstWord", a);
        Assert.Equal(["one two three four", "five"], Texts());
        Assert.True(editor.Errors.ContainsKey(a.ToString()) && editor.Errors.ContainsKey(b.ToString()));
        await editor.Edit("PushLastWord", a);
        Assert.Equal(["one two three", "four five"], Texts());
        // The call with false gives "one two\nthree"; the same call with true joins the lines
        // again.
        await editor.Edit("MoveLineBreak", a, 3, false);
        Assert.Equal("one two\nthree", editor.Text(a));
        await editor.Edit("MoveLineBreak", a, 3, true);
        Assert.Equal("one two three", editor.Text(a));

        await editor.Edit("UpdateParagraph", a, P("one two three four five six", "00:00:01.000", "00:00:02.000"));
        await editor.Edit("Compress", new[] { a });
        // Compress lays the six words out in two lines.
        Assert.Equal(2, editor.Text(a).Split('\n').Length);
        await editor.Edit("UpdateParagraph", a, P("one two three four five<br/>six", "00:00:01.000", "00:00:02.000"));
        await editor.Edit("SquareUp", new[] { a });
        // SquareUp evens the lines: 13 characters each.
        Assert.Equal("one two three\nfour five six", editor.Text(a));
        await editor.Edit("Expand", new[] { a });
        Assert.Equal("one two three four five six", editor.Text(a));

        await editor.Edit("Align", new[] { a }, "left", "Top");
        Assert.Equal(("left", "Top"), (editor.Row(a).TextAlign, editor.Row(a).Region));

        // Reformatting lays the text out again, in new rows that share the time span.
        await editor.Edit("ReformatParagraphs", new[] { a }, new { CharactersPerLine = 10, LinesPerCaption = 1 });
        var rows = editor.Document.ParagraphWrappers.ToList();
        // At 10 characters per line and one line per caption, a becomes three rows; b, "four
        // five", stays last.
        Assert.Equal(["one two", "three four", "five six", "four five"], rows.Select(r => r.XElement.GetPlainText()));
        // The three new rows divide a's 1–2 s span, each beginning where the one before ends.
        Assert.Equal((1f, 2f), (rows[0].Begin, rows[2].End));
        Assert.Equal(rows[0].End, rows[1].Begin);
        // Each third of a second is short enough to draw a Duration error.
        Assert.Contains(editor.Errors[rows[1].Id.ToString()], e => e.StartsWith("Duration"));

        await editor.Edit("ChangeCase", new[] { b }, "upper");
        Assert.Equal("FOUR FIVE", editor.Text(b));
        await editor.Edit("UpdateParagraph", b, P("price £5 ☃ – done", "00:00:03.000", "00:00:04.000"));
        await editor.Edit("SubstituteCharacters", new[] { b }, "_");
        // £ becomes #, the en dash becomes -, and the snowman, which has no replacement, becomes
        // the given "_".
        Assert.Equal("price #5 _ - done", editor.Text(b));

        await editor.Edit("UpdateParagraph", b, P("a line that is much longer than thirty-two characters œ", "00:00:03.000", "00:00:04.000"));
        Assert.Contains(editor.Errors[b.ToString()], e => e.Contains("32 characters"));
        await editor.Edit("Legalize", new[] { b });
        // Legalize breaks the 55-character line into lines of 26 and 29 characters and turns œ
        // into oe, so the length error goes.
        Assert.Equal("a line that is much longer\nthan thirty-two characters oe", editor.Text(b));
        Assert.DoesNotContain(editor.Errors[b.ToString()], e => e.Contains("32 characters"));

        await editor.Edit("ReplaceAll", "LINE", "row", false, true);
        // "LINE" matched "line", so this call matches without regard to case.
        Assert.Equal("a row that is much longer\nthan thirty-two characters oe", editor.Text(b));
        await editor.Edit("UpdateParagraph", b, P("one (two)", "00:00:03.000", "00:00:04.000"));
        await editor.Edit("ReplaceAll", "(two)", "2", true, false);
        // The parentheses were replaced along with the word, so "(two)" was matched as written.
        Assert.Equal("one 2", editor.Text(b));
    }

    [Fact]
    public async Task Times_are_shifted_stretched_gapped_cleared_and_dragged_through_the_hub()
    {
        await using var editor = await Editor.Open(service);
        var a = await editor.Add("first", "00:00:01.000", "00:00:02.000");
        var b = await editor.Add("second", "00:00:02.100", "00:00:03.000");
        (float?, float?) Times(ParagraphId id) => (editor.Row(id).Begin, editor.Row(id).End);

        await editor.Edit("AddTime", new[] { b }, 1.5f);
        // b moves by 1.5 s: 2.1–3 becomes 3.6–4.5.
        Assert.Equal((3.6f, 4.5f), Times(b));
        await editor.Edit("StretchTime", new[] { a, b }, 1f, 2f);
        // Times are stretched around 1 s at rate 2: t becomes 1 + (t − 1) × 2, so a's end 2 → 3
        // and b's 3.6–4.5 → 6.2–8.
        Assert.Equal((1f, 3f), Times(a));
        Assert.Equal((6.2f, 8f), Times(b));

        // A gap shorter than the maximum (here an overlap) becomes the minimum gap.
        await editor.Edit("AddTime", new[] { b }, -3.5f);
        // b now begins at 2.7, inside a's 1–3.
        Assert.Contains("Caption time overlaps another row.", editor.Errors[a.ToString()]);
        await editor.Edit("SetGapTime", new[] { a }, 0.2f, 0.5f);
        // a's end moves to 2.5, the minimum gap of 0.2 before b's 2.7.
        Assert.Equal((1f, 2.5f), Times(a));
        Assert.DoesNotContain("Caption time overlaps another row.", editor.Errors[a.ToString()]);

        // Dragging a caption to a new place updates the program's regions and the row.
        var program = editor.Document;
        // The region is added to a local copy only; the edit sends that copy as the program's new
        // TTML.
        program.Regions.First().AddAfterSelf(XElement.Parse(
            "<region xmlns=\"http://www.w3.org/ns/ttml\" xmlns:tts=\"http://www.w3.org/ns/ttml#styling\" xml:id=\"dragged\" tts:origin=\"5% 5%\" tts:extent=\"50% 20%\"/>"));
        await editor.Edit("DragCaptionAndUpdateProgram", a, P("first", "00:00:01.000", "00:00:02.500").Replace("Bottom", "dragged"),
            new { Id = editor.Program, ProjectId = editor.Project, Name = "Dragged", Ttml = program.ToString() }, false);
        // The row named moves to the new region and takes the 2.5 s end from the paragraph sent.
        Assert.Equal("dragged", editor.Row(a).Region);
        Assert.Contains(editor.Document.Regions, r => r.ToString().Contains("5% 5%"));

        await editor.Edit("ClearTimes", new[] { a, b });
        // Both times are removed, leaving untimed rows.
        Assert.Equal(((float?)null, (float?)null), Times(a));
        Assert.Null(editor.Row(b).Begin);
    }

    [Fact]
    public async Task Undo_and_redo_restore_the_program_and_push_what_can_be_undone_and_redone()
    {
        await using var editor = await Editor.Open(service);
        var a = await editor.Add("original", "00:00:01.000", "00:00:02.000");
        // The push after the add offers undoing it as AddCaption.
        Assert.Equal("AddCaption", (string)editor.UndoState!["undoOperationKind"]!);
        await editor.Edit("UpdateParagraph", a, P("changed", "00:00:01.000", "00:00:02.000"));

        await editor.Edit("Undo");
        Assert.Equal("original", editor.Text(a));
        // After undoing the edit, the add can still be undone and the edit redone.
        Assert.Equal((true, "AddCaption", true, "EditCaption"), State(editor.UndoState!));
        await editor.Edit("Redo");
        Assert.Equal("changed", editor.Text(a));
        // CanUndoRedo answers with the same fields as the NotifyUndoRedo push.
        Assert.Equal((true, "EditCaption", false, null), State(await editor.Hub.InvokeAsync<JObject>("CanUndoRedo", editor.Project, editor.Program)));

        // A batch sent in chunks is one step; a new edit drops what could be redone.
        var b = await editor.Add("second", "00:00:03.000", "00:00:04.000");
        await editor.Edit("Undo");
        Assert.True((bool)editor.UndoState!["canRedo"]!);
        // This first chunk is sent with InvokeAsync rather than Edit, so the test does not wait
        // for a push after it.
        await editor.Hub.InvokeAsync<JObject>("BatchUpdateParagraph", editor.Project, editor.Program, true, false,
            new[] { new ParagraphUpdate(a, P("chunk one", "00:00:01.000", "00:00:02.000")) });
        await editor.Edit("BatchUpdateParagraph", false, true, new[] { new ParagraphUpdate(a, P("chunk two", "00:00:01.000", "00:00:02.000")) });
        Assert.Equal("chunk two", editor.Text(a));
        // The two chunks form one BatchUpdate step, and the batch emptied the redo that undoing
        // b's add had offered.
        Assert.Equal((true, "BatchUpdate", false, null), State(editor.UndoState!));
        await editor.Edit("Undo");
        Assert.Equal([a], editor.Ids);
        // Undoing the batch restores the text from before it; b's add had already been undone.
        Assert.Equal("changed", editor.Text(a));

        await editor.Edit("Undo");
        await editor.Edit("Undo");
        Assert.Empty(editor.Ids);
        // Undoing the edit and then the add leaves nothing to undo and the add to redo.
        Assert.Equal((false, null, true, "AddCaption"), State(editor.UndoState!));
        Assert.Null(editor.Document.GetParagraph(b));

        // A last chunk on a program with no batch step yet is saved as it is.
        await using var fresh = await Editor.Open(service);
        // The fresh editor opens a second project, whose program has no batch step yet.
        var c = await fresh.Add("third", "00:00:05.000", "00:00:06.000");
        await fresh.Edit("BatchUpdateParagraph", false, true, new[] { new ParagraphUpdate(c, P("lone chunk", "00:00:05.000", "00:00:06.000")) });
        Assert.Equal("lone chunk", fresh.Text(c));
    }

    /// <summary>
    /// Flattens an undo state into (canUndo, undo kind, canRedo, redo kind); the kinds are null
    /// when there is nothing to undo or redo.
    /// </summary>
    private static (bool, string?, bool, string?) State(JObject state) =>
        ((bool)state["canUndo"]!, (string?)state["undoOperationKind"], (bool)state["canRedo"]!, (string?)state["redoOperationKind"]);

    [Fact]
    public async Task Captions_are_copied_cut_and_pasted_where_their_times_belong()
    {
        await using var editor = await Editor.Open(service);
        var a = await editor.Add("first", "00:00:01.000", "00:00:02.000");
        var b = await editor.Add("second", "00:00:03.000", "00:00:04.000");
        var c = await editor.Add("third", "00:00:05.000", "00:00:06.000");

        var copied = await editor.Hub.InvokeAsync<string>("CopyParagraphs", editor.Project, editor.Program, new[] { a, b });
        // Copies are a marker comment followed by a tt document that holds the copied rows.
        Assert.StartsWith("<!-- Stanza Clipboard Data --><tt", copied);
        var clipboard = new TtmlWrapper(copied.Substring("<!-- Stanza Clipboard Data -->".Length));
        Assert.Equal([a, b], clipboard.ParagraphWrappers.Select(p => p.Id));
        // Only the region the copied rows use is carried along.
        Assert.Equal(["Bottom"], clipboard.Regions.Select(r => (string)r.Attribute(TtmlNamespaces.Xml + "id")!));

        var cut = await editor.Edit("CutParagraphs", new[] { b });
        Assert.Equal([a, c], editor.Ids);
        // 30 is the length of the marker comment, so the substring is the tt document of the cut
        // row.
        Assert.Equal(["second"], new TtmlWrapper(((string)cut["entity"]!).Substring(30)).ParagraphWrappers.Select(p => p.XElement.GetPlainText()));

        // Pasted rows keep a free id, take a new one where theirs is taken, and land in time order.
        var pasted = (await editor.Edit("PasteParagraphs", copied))["entity"]!.Select(id => (ParagraphId)(string)id!).ToArray();
        // b was cut, so its id was free and is kept; a still exists, so its copy gets a new id and
        // lands after a, whose time it shares.
        Assert.Equal(b, pasted[1]);
        Assert.NotEqual(a, pasted[0]);
        Assert.Equal([a, pasted[0], b, c], editor.Ids);
        Assert.Equal("first", editor.Text(pasted[0]));

        var refused = await editor.Hub.InvokeAsync<JObject>("PasteParagraphs", editor.Project, editor.Program, "<tt/>");
        // Data that lacks the marker is refused with a reason.
        Assert.Equal("invalid clipboard data", (string)refused["reason"]![0]!);
    }

    [Fact]
    public async Task Text_is_found_in_a_program_and_in_a_paragraph()
    {
        await using var editor = await Editor.Open(service);
        var a = await editor.Add("Go on and go", "00:00:01.000", "00:00:02.000");
        var b = await editor.Add("Gone<br/>going", "00:00:03.000", "00:00:04.000");

        var all = await editor.Hub.InvokeAsync<JArray>("FindInProgram", editor.Project, editor.Program, "go", false);
        // The search ignores case here; in b the line break counts as one character, so "going"
        // starts at offset 5 after the four of "Gone".
        Assert.Equal([(a, 0), (a, 10), (b, 0), (b, 5)], all.Select(r => ((ParagraphId)(string)r["paragraphId"]!, (int)r["offset"]!)));
        var inB = await editor.Hub.InvokeAsync<JArray>("FindInParagraph", editor.Project, editor.Program, b, "go", true);
        // With true only the lower-case "going" matches.
        Assert.Equal([5], inB.Select(r => (int)r["offset"]!));
        // Searching a row that does not exist fails the hub call.
        await Assert.ThrowsAsync<HubException>(() =>
            editor.Hub.InvokeAsync<JArray>("FindInParagraph", editor.Project, editor.Program, ParagraphId.New(), "go", true));
    }

    [Fact]
    public async Task Caption_routes_edit_the_rows_named_or_all_and_push_them()
    {
        await using var editor = await Editor.Open(service);
        // Posts to a caption route and parses the reply without waiting for a push; Route wraps it
        // in Saved for edits that should succeed.
        async Task<JObject> Post(string op, string query, HttpContent? form = null)
        {
            var response = await service.Client.PostAsync($"/api/captions/{editor.Project}/{editor.Program}/{op}?{query}", form);
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }
        async Task Route(string op, string query, HttpContent? form = null) => await editor.Saved(() => Post(op, query, form));

        var empty = await Post("changeCase", "mode=Upper");
        // A route on a program with no rows is refused with a reason.
        Assert.Equal("program is empty", (string)empty["reason"]![0]!);
        var a = await editor.Add("Hello <span tts:color=\"red\" xmlns:tts=\"http://www.w3.org/ns/ttml#styling\">£5</span> world", "00:00:01.000", "00:00:02.000");
        var b = await editor.Add("and a second line that is much longer than the limit", "00:00:03.000", "00:00:04.000");
        var (qa, qb) = (Uri.EscapeDataString(a.ToString()), Uri.EscapeDataString(b.ToString())); // ids may hold + and /
        (float?, float?) Times(ParagraphId id) => (editor.Row(id).Begin, editor.Row(id).End);

        // a moves by 1.5 s: 1–2 becomes 2.5–3.5.
        await Route("addTime", $"paragraphIds={qa}&time=1.5");
        Assert.Equal((2.5f, 3.5f), Times(a));
        // Stretched around 0 at rate 2: 2.5–3.5 becomes 5–7.
        await Route("stretchTime", $"paragraphIds={qa}&time=0&rate=2");
        Assert.Equal((5f, 7f), Times(a));
        // a moves so that the reference time 5 lands on 10, a shift of 5 s giving 10–12; b, not
        // named, keeps 3–4.
        await Route("moveStartTime", $"paragraphIds={qa}&time=10&referenceTimeBegin=5");
        Assert.Equal((10f, 12f), Times(a));
        Assert.Equal((3f, 4f), Times(b));

        await Route("changeCase", $"paragraphIds={qb}&mode=Upper");
        Assert.StartsWith("AND A SECOND", editor.Text(b));
        // Without paragraphIds the route applies to every row.
        await Route("convertIllegalCharacters", "replacement=_");
        Assert.Equal("Hello #5 world", editor.Text(a));
        await Route("legalize", "");
        // b, upper-cased earlier, is broken into two lines of at most 32 characters.
        Assert.Equal("AND A SECOND LINE THAT IS\nMUCH LONGER THAN THE LIMIT", editor.Text(b));
        await Route("clearFormatting", $"paragraphIds={qa}");
        Assert.DoesNotContain("red", editor.Document.GetParagraph(a)!.ToString());

        // Without horizontal and vertical the route answers InvalidCommand.
        Assert.Equal("InvalidCommand", (string)(await Post("setAlignment", $"paragraphIds={qa}"))["resultType"]!);
        await Route("setAlignment", $"paragraphIds={qa}&horizontal=left&vertical=Top");
        Assert.Equal(("left", "Top"), (editor.Row(a).TextAlign, editor.Row(a).Region));
        // Row 16 is refused; row 3 places a in the region row3.
        Assert.Equal("InvalidCommand", (string)(await Post("setVerticalRow", $"paragraphIds={qa}&row=16"))["resultType"]!);
        await Route("setVerticalRow", $"paragraphIds={qa}&row=3");
        Assert.Equal("row3", editor.Row(a).Region);

        // paragraphIds repeated in the query names several rows; each row's region then carries
        // the roll-up mode value ru2.
        await Route("setDisplayMode", $"paragraphIds={qa}&paragraphIds={qb}&mode=RollUp2");
        Assert.All(editor.Document.ParagraphWrappers, p => Assert.Contains(editor.Document.Regions,
            r => (string?)r.Attribute(TtmlNamespaces.Xml + "id") == p.Region && (string?)r.Attribute(TtmlNamespaces.Obratia + "ccmode") == "ru2"));
        // Settings go as config.* form fields; at one line per caption b's two lines become two
        // rows, giving three.
        await Route("reformatRows", "", new FormUrlEncodedContent(new Dictionary<string, string> { ["config.LinesPerCaption"] = "1", ["config.CharactersPerLine"] = "32" }));
        Assert.Equal(3, editor.Ids.Length);
        // Two roll-up rows become one pop-on caption of two lines.
        await editor.Edit("ConvertRollupToPopon", editor.Ids.Skip(1).ToArray(), 2);
        // The merged text is laid out again into lines of 30 and 21 characters, and its region
        // carries no caption mode.
        Assert.Equal(["Hello #5 world", "AND A SECOND LINE THAT IS MUCH\nLONGER THAN THE LIMIT"], editor.Document.ParagraphWrappers.Select(p => p.XElement.GetPlainText()));
        Assert.Null(editor.Document.Regions.Single(r => (string?)r.Attribute(TtmlNamespaces.Xml + "id") == editor.Row(editor.Ids[1]).Region).Attribute(TtmlNamespaces.Obratia + "ccmode"));
    }
}
