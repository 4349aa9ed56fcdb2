using System.ComponentModel;
using System.Text.Json;
using Obratia.Stanza.Persistence;
using Obratia.Stanza.Ttml;
using Obratia.Stanza.Validation;
using Xunit;

namespace Obratia.Stanza.Tests;

public class TtmlTests
{
    private const string Ttml =
        "<tt xmlns=\"http://www.w3.org/ns/ttml\" xmlns:tts=\"http://www.w3.org/ns/ttml#styling\" " +
        "xmlns:tele=\"http://www.obratia.net\" xml:lang=\"en\"><head><styling><style xml:id=\"s1\" tts:color=\"yellow\"/>" +
        "</styling><layout><region xml:id=\"Bottom\" tts:origin=\"10% 10%\" tts:extent=\"80% 80%\" tts:displayAlign=\"after\"/>" +
        "</layout></head><body><div>" +
        "<p id=\"AAAAAQ\" begin=\"00:00:01.000\" end=\"00:00:03.200\" region=\"Bottom\">Hello there, my friend</p>" +
        "<p id=\"AAAAAg\" begin=\"00:00:04.000\" end=\"00:00:06.000\" region=\"Bottom\">How are you<br/>today</p>" +
        "<p id=\"AAAAAw\" begin=\"00:00:07.000\" end=\"00:00:09.000\" region=\"Bottom\">Fine</p>" +
        "</div></body></tt>";

    private const string Clipboard = "<!-- Stanza Clipboard Data -->";

    private static readonly ParagraphId A = (ParagraphId)"AAAAAQ";
    private static readonly ParagraphId B = (ParagraphId)"AAAAAg";
    private static readonly ParagraphId C = (ParagraphId)"AAAAAw";

    // As the hubs open a program: a wrapper on its stored document.
    private static (TtmlDocument Document, TtmlWrapper Wrapper) Open()
    {
        var document = new TtmlDocument(Ttml);
        return (document, new TtmlWrapper(document, document.ToTtml()));
    }

    private static string Text(TtmlWrapper wrapper, ParagraphId id) => wrapper.GetParagraph(id)!.GetPlainText();

    private static PElementWrapper Row(TtmlWrapper wrapper, ParagraphId id) => wrapper.GetParagraphWrapper(id)!;

    [Fact]
    public void Edits_are_written_back_to_the_document()
    {
        var (document, wrapper) = Open();

        wrapper.UpdateParagraph(B, "<p xmlns=\"http://www.w3.org/ns/ttml\" begin=\"00:00:04.000\" end=\"00:00:05.000\">Changed</p>");
        wrapper.Language = "fr";

        var stored = new TtmlWrapper(document.ToTtml());
        Assert.Equal("Changed", Text(stored, B));
        Assert.Equal("fr", stored.Language);
        Assert.Contains(document.Paragraphs, p => p.XmlId == "AAAAAg" && p.Element!.Contains("Changed"));
    }

    [Fact]
    public async Task Split_then_merge_restores_the_row()
    {
        var (document, wrapper) = Open();

        var second = wrapper.SplitParagraph(A, 6)!.Value;

        Assert.Equal(["Hello", "there, my friend", "How are you\ntoday", "Fine"],
            wrapper.ParagraphWrappers.Select(pw => pw.XElement.GetPlainText()));
        Assert.Equal(1.6f, Row(wrapper, A).End!.Value, 3);
        Assert.Equal(1.6f, Row(wrapper, second).Begin!.Value, 3);
        Assert.Null(wrapper.SplitParagraph(A, 0));

        await wrapper.MergeParagraph(A, [second], 32, false);

        var stored = new TtmlWrapper(document.ToTtml());
        Assert.Equal(3, stored.ParagraphWrappers.Count());
        Assert.Equal("Hello there, my friend", Text(stored, A));
        Assert.Equal((1f, 3.2f), (Row(stored, A).Begin!.Value, Row(stored, A).End!.Value));
    }

    [Fact]
    public void Add_and_stretch_time_move_the_selected_rows()
    {
        var (document, wrapper) = Open();

        wrapper.BatchUpdate([A, B], pw =>
        {
            pw.Begin += 1;
            pw.End += 1;
        });
        wrapper.BatchUpdate([A], pw =>
        {
            pw.Begin = (pw.Begin - 2) * 2 + 2;
            pw.End = (pw.End - 2) * 2 + 2;
        });

        var stored = new TtmlWrapper(document.ToTtml());
        Assert.Equal("00:00:02.000", stored.GetParagraph(A)!.Attribute("begin")!.Value);
        Assert.Equal(6.4f, Row(stored, A).End!.Value, 3);
        Assert.Equal(5f, Row(stored, B).Begin);
        Assert.Equal(7f, Row(stored, C).Begin);
    }

    [Fact]
    public void Change_case_reports_only_rows_it_changed()
    {
        var (_, wrapper) = Open();

        Assert.Equal([A, B], wrapper.ChangeCase([A, B], TtmlWrapper.ChangeCaseMode.Upper));
        Assert.Equal("HOW ARE YOU\nTODAY", Text(wrapper, B));
        Assert.Empty(wrapper.ChangeCase([A], TtmlWrapper.ChangeCaseMode.Upper));
    }

    [Fact]
    public void Legalize_for_608_substitutes_characters_and_compresses_long_lines()
    {
        var (_, wrapper) = Open();
        var config = new CaptionsConfiguration { Mode = CaptioningMode.CEA_608, MaxLineLength = 32, MaxLineCount = 2 };
        wrapper.UpdateParagraph(C, "<p xmlns=\"http://www.w3.org/ns/ttml\">It costs 5 € … and this line is far too long for the screen</p>");

        var substituted = wrapper.SubstituteCharacters([C], Validation.Rules.CharacterSet.Default608SubstituteRules, config);
        var compressed = wrapper.CompressIfNeeded([C], config.MaxLineLength, config.MaxLineCount);

        Assert.Equal([C], substituted.Union(compressed));
        var lines = wrapper.GetParagraph(C)!.GetPlainText().Split('\n');
        Assert.StartsWith("It costs 5 ¤ ...", lines[0]);
        Assert.All(lines, line => Assert.True(line.Length <= 32, line));
        Assert.Empty(TtmlValidation.ValidateSingle(C, wrapper, config).Errors);
    }

    [Fact]
    public void Vertical_row_alignment_and_display_mode_use_shared_regions()
    {
        var (_, wrapper) = Open();

        wrapper.SetVerticalRow([A, C], "14");
        wrapper.SetAlignment([B], "Top", "left");
        var changed = wrapper.SetDisplayMode([A], TtmlWrapper.DisplayMode.RollUp2);

        Assert.Equal([A], changed);
        var regions = wrapper.Regions.ToDictionary(r => r.Attribute(TtmlNamespaces.Xml + "id")!.Value);
        Assert.Equal("row14-ru2", Row(wrapper, A).Region);
        Assert.Equal("row14", Row(wrapper, C).Region);
        Assert.Equal("80% 74.667%", regions["row14"].Attribute(TtmlNamespaces.Tts + "extent")!.Value);
        Assert.Equal("ru2", regions["row14-ru2"].Attribute(TtmlNamespaces.Obratia + "ccmode")!.Value);
        Assert.Equal(("Top", "left"), (Row(wrapper, B).Region, Row(wrapper, B).TextAlign));
        Assert.Equal("before", regions["Top"].Attribute(TtmlNamespaces.Tts + "displayAlign")!.Value);

        // Back to pop-on reuses the region the row came from.
        wrapper.SetDisplayMode([A], TtmlWrapper.DisplayMode.PopOn);
        Assert.Equal("row14", Row(wrapper, A).Region);
    }

    [Fact]
    public async Task Copy_and_paste_give_clashing_ids_new_ones_and_sort_by_time()
    {
        var (document, wrapper) = Open();

        // Copy as the hub does: the document without the other rows and unused definitions.
        var copy = new TtmlWrapper(wrapper.ToString());
        await copy.BatchRemoveParagraph(copy.ParagraphWrappers.Select(pw => pw.Id).Where(id => id != A));
        copy.RemoveUnusedRegionsAndStyles();
        var clipboard = Clipboard + copy;
        Assert.DoesNotContain("s1", clipboard);

        var pasted = wrapper.UpdateElements(new TtmlWrapper(clipboard)).ToList();
        await wrapper.SortSelectedParagraphs(pasted);

        var id = Assert.Single(pasted);
        Assert.NotEqual(A, id);
        var stored = new TtmlWrapper(document.ToTtml());
        Assert.Equal([A, id, B, C], stored.ParagraphWrappers.Select(pw => pw.Id));
        Assert.Single(stored.Regions);

        // A region that clashes by id but not by look is added under a new id.
        var other = clipboard.Replace("tts:displayAlign=\"after\"", "tts:displayAlign=\"before\"");
        var again = wrapper.UpdateElements(new TtmlWrapper(other)).Single();
        Assert.Equal("Bottom_1", Row(wrapper, again).Region);
        Assert.Equal(2, wrapper.Regions.Count());
    }

    [Fact]
    public void Validation_reports_overlaps_and_long_lines()
    {
        var (_, wrapper) = Open();
        wrapper.BatchUpdate([B], pw => pw.Begin = 3f);
        var config = new CaptionsConfiguration { MaxLineLength = 12 };

        var errors = wrapper.ValidateAll(config, false, false).ToDictionary(e => e.CaptionId, e => e.Errors);

        const string overlap = "Caption time overlaps another row.";
        Assert.Contains(errors[A], e => e.Description == overlap);
        Assert.Contains(errors[B], e => e.Description == overlap);
        Assert.Contains(errors[A], e => e is { Level: ValidationErrorLevel.Warning, Description: "Line 1 is too long (22/12)." });
        Assert.Empty(errors[C]);
        Assert.DoesNotContain(wrapper.ValidateAll(config, false, true).SelectMany(e => e.Errors), e => e.Description == overlap);
    }

    [Fact]
    public void ParagraphId_reads_strings_and_guids_and_travels_as_a_string()
    {
        var guid = Guid.Parse("0f8fad5b-d9cb-469f-a165-70867728950e");
        ParagraphId fromGuid = guid;

        Assert.Equal("AAAAAQ", A.ToString());
        Assert.Equal(6, fromGuid.ToString().Length);
        Assert.Equal(fromGuid, (ParagraphId)fromGuid.ToString());
        Assert.Equal(A, (ParagraphId)"AAAAAQ");
        Assert.Throws<FormatException>(() => (ParagraphId)"0f8fad5b-d9cb");
        Assert.Equal(B, TypeDescriptor.GetConverter(typeof(ParagraphId)).ConvertFromInvariantString("AAAAAg"));

        Assert.Contains("\"CaptionId\":\"AAAAAQ\"", JsonSerializer.Serialize(new ValidationErrors(A)));
        Assert.Equal([A, C], JsonSerializer.Deserialize<ParagraphId[]>("[\"AAAAAQ\",\"AAAAAw\"]"));
        Assert.Contains("\"CaptionId\":\"AAAAAQ\"", Newtonsoft.Json.JsonConvert.SerializeObject(new ValidationErrors(A)));
        Assert.Equal([A, null], Newtonsoft.Json.JsonConvert.DeserializeObject<ParagraphId?[]>("[\"AAAAAQ\",null]"));
    }
}
