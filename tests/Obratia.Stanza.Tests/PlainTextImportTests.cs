/*
 * These tests feed plain text through PlainTextParser as a UTF-8 stream and compare the captions
 * it returns, with "\n" between the lines of one caption. Each test sets a PlainTextImportConfig
 * to exercise one rule: filling lines and captions, balancing lines, handling blank lines and line
 * breaks, and splitting on start and end characters.
 */
using System.Text;
using Obratia.Stanza.PlainTextImport;
using Xunit;

namespace Obratia.Stanza.Tests;

public class PlainTextImportTests
{
    private static string[] Parse(string text, PlainTextImportConfig config) =>
        PlainTextParser.ParsePlainTextToParagraphs(new MemoryStream(Encoding.UTF8.GetBytes(text)), config).ToArray();

    [Fact]
    public void WordsFillLinesAndLinesFillCaptions()
    {
        var config = new PlainTextImportConfig { LinesPerCaption = 2, CharactersPerLine = 10 };
        // At width 10, "one two three" would be 13 characters, so "three four" (exactly 10) starts
        // line two. The caption is then full, and "five six" plus "seven" form the next one.
        Assert.Equal(["one two\nthree four", "five six\nseven"], Parse("one two three four five six seven", config));
        // A word longer than a line starts its caption without an empty line before it.
        Assert.Equal(["abcdefghijklmno\nx"], Parse("abcdefghijklmno x", config));
    }

    [Fact]
    public void SquareUpBalancesTheLines()
    {
        var config = new PlainTextImportConfig { LinesPerCaption = 2, CharactersPerLine = 20, SquareUpMultilineCaptions = true };
        // Greedy filling at width 20 would put "one two three four" (18) on line one and leave
        // only two words for line two. Square-up splits the six words three and three instead.
        Assert.Equal(["one two three\nfour five six"], Parse("one two three four five six", config));
    }

    [Fact]
    public void BlankLineEndsACaptionAndSingleBreakOnlyWhenPreserved()
    {
        var text = "one two\nthree\r\n\r\nfour";
        // A single newline counts as a space, joining "one two three", while the blank CRLF line
        // ends the caption before "four".
        Assert.Equal(["one two three", "four"], Parse(text, new PlainTextImportConfig { CharactersPerLine = 32 }));
        Assert.Equal(["one two", "three", "four"], Parse(text, new PlainTextImportConfig { PreserveExistingLineBreaks = true }));
    }

    [Fact]
    public void StartAndEndCharactersSplitCaptionsButAbbreviationsDoNot()
    {
        var config = new PlainTextImportConfig
        {
            LinesPerCaption = 1,
            CharactersPerLine = 512,
            CaptionStartCharacters = ['¡', '¿'],
            CaptionEndCharacters = ['.', '!', '?'],
        };
        // "Mr." does not end a caption, but "Smith." does. The closing quote stays with "Bye!",
        // and "¿" starts a new caption, which leaves "so" on its own.
        Assert.Equal(["Hello Mr. Smith.", "\"Bye!\"", "so", "¿Qué tal?"], Parse("Hello Mr. Smith. \"Bye!\" so ¿Qué tal?", config));
    }
}
