/*
 * Checks TtmlWrapper edits on a three-paragraph document with one style and one region named
 * Bottom, and checks how ParagraphId converts between strings, GUIDs and both JSON libraries. Open
 * builds the document and a wrapper on its own TTML output, so each test edits a fresh copy. A, B
 * and C are the id attributes of the sample's paragraphs.
 */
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

    /// <summary>
    /// Marker put in front of TTML handed to UpdateElements in the paste test.
    /// </summary>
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
    public void Back_to_pop_on_reuses_the_region_the_row_came_from()
    {
        var (_, wrapper) = Open();

        // Row 14 in roll-up 2 uses region row14-ru2. Going back to pop-on gives row14, named after
        // the row alone, not the original Bottom.
        wrapper.SetVerticalRow([A], "14");
        wrapper.SetDisplayMode([A], TtmlWrapper.DisplayMode.RollUp2);
        Assert.Equal("row14-ru2", Row(wrapper, A).Region);
        wrapper.SetDisplayMode([A], TtmlWrapper.DisplayMode.PopOn);
        Assert.Equal("row14", Row(wrapper, A).Region);
    }

    [Fact]
    public void A_pasted_region_that_clashes_by_id_but_not_by_look_is_added_under_a_new_id()
    {
        var (_, wrapper) = Open();

        // The pasted copy differs only in displayAlign, so its Bottom region shares the id but not
        // the look. UpdateElements returns the ids of the pasted paragraphs, and the first one's
        // region must come out as Bottom_1.
        var pasted = wrapper.UpdateElements(new TtmlWrapper(Clipboard + Ttml.Replace("tts:displayAlign=\"after\"", "tts:displayAlign=\"before\""))).First();

        Assert.Equal("Bottom_1", Row(wrapper, pasted).Region);
        Assert.Equal(2, wrapper.Regions.Count());
    }

    [Fact]
    public void ParagraphId_reads_strings_and_guids_and_travels_as_a_string()
    {
        var guid = Guid.Parse("0f8fad5b-d9cb-469f-a165-70867728950e");
        // A GUID converts implicitly to an id whose string form is six characters, and that string
        // parses back to an equal id.
        ParagraphId fromGuid = guid;

        Assert.Equal("AAAAAQ", A.ToString());
        Assert.Equal(6, fromGuid.ToString().Length);
        Assert.Equal(fromGuid, (ParagraphId)fromGuid.ToString());
        Assert.Equal(A, (ParagraphId)"AAAAAQ");
        // A GUID fragment is not a valid id string and throws FormatException.
        Assert.Throws<FormatException>(() => (ParagraphId)"0f8fad5b-d9cb");
        Assert.Equal(B, TypeDescriptor.GetConverter(typeof(ParagraphId)).ConvertFromInvariantString("AAAAAg"));

        // Both System.Text.Json and Newtonsoft write an id as a plain string, here in
        // ValidationErrors' CaptionId. Newtonsoft reads JSON null into a null nullable id.
        Assert.Contains("\"CaptionId\":\"AAAAAQ\"", JsonSerializer.Serialize(new ValidationErrors(A)));
        Assert.Equal([A, C], JsonSerializer.Deserialize<ParagraphId[]>("[\"AAAAAQ\",\"AAAAAw\"]"));
        Assert.Contains("\"CaptionId\":\"AAAAAQ\"", Newtonsoft.Json.JsonConvert.SerializeObject(new ValidationErrors(A)));
        Assert.Equal([A, null], Newtonsoft.Json.JsonConvert.DeserializeObject<ParagraphId?[]>("[\"AAAAAQ\",null]"));
    }
}
