/*
 * Joins caption fragments into one text while recording each fragment's character range, has a
 * plain-text parser cut that text into sentences, then finds each sentence back in the text and
 * interpolates its times linearly within the fragments holding its first and last characters.
 */
namespace Obratia.Stanza.TttRunner;

using System.Text;
using Obratia.Stanza.PlainTextImport;

public class CharacterRangeSentenceSplitter : ISentenceSplitter
{
    public CharacterRangeSentenceSplitter()
    {
    }

    public async Task<List<TimedSubtitle>> Split(IList<TimedSubtitle> subtitles, CancellationToken token)
    {
        // Track the position of each subtitle in the combined text to be able to interpolate times later
        var positionToSubtitle = new List<(int Start, int End, TimedSubtitle Subtitle)>();
        var currentPos = 0;
        var textBuilder = new StringBuilder();
        foreach (var sub in subtitles)
        {
            // Inner line breaks become spaces so only the newlines added below force boundaries.
            var subText = sub.text?.Replace("\r\n", "\n").Replace('\n', ' ').Trim() ?? string.Empty;
            var subLen = subText.Length;

            // Special handling for non-verbal text and lines starting with "-" or ">>"
            var isNonVerbal = IsNonVerbal(subText);
            var currentText = textBuilder.ToString();
            // Cues and dash or >> lines start a fresh line; only cues also end one, so dialogue
            // after a dash line joins it with a space.
            if (isNonVerbal || subText.StartsWith("-") || subText.StartsWith(">>"))
            {
                // Special handling for non-verbal text and lines starting with "-" or ">>"
                // Force a newline before if not already there
                if (!currentText.EndsWith("\n"))
                {
                    textBuilder.Append("\n");
                    subLen++;
                }
            }
            else if (textBuilder.Length > 0 && !currentText.EndsWith("\n") && !currentText.EndsWith(" "))
            {
                textBuilder.Append(' ');
                subLen++;
            }

            textBuilder.Append(subText);

            if (isNonVerbal)
            {
                textBuilder.Append("\n");
                subLen++;
            }

            positionToSubtitle.Add((currentPos, currentPos + subLen, sub));
            currentPos += subLen;
        }

        var fullText = (textBuilder.ToString()).Replace("\r\n", "\n");

        var sentences = SplitSentences(textBuilder.ToString());
        var result = new List<TimedSubtitle>();

        // Searching from the last match maps repeated sentences to successive occurrences; a
        // sentence not found verbatim is dropped.
        var searchPos = 0;
        foreach (var sentence in sentences)
        {
            // Find sentence in full text to get character range
            var startChar = fullText.IndexOf(sentence, searchPos, StringComparison.Ordinal);
            if (startChar == -1) continue;

            var endChar = startChar + sentence.Length;
            searchPos = endChar;

            // With 'How are you?' at 13–25 in a fragment spanning 12–25 and timed 2–4, start is 2
            // + 2 × 1/13 ≈ 2.15 and end is 4. A boundary character counts toward the later
            // fragment for starts and the earlier one for ends; empty ranges match neither test,
            // so End − Start is never zero.
            float? startTime = null, endTime = null;

            // Interpolate times based on character position
            foreach (var (Start, End, Subtitle) in positionToSubtitle)
            {
                // If sentence starts in or after this subtitle
                if (startTime == null && startChar >= Start && startChar < End)
                {
                    // Calculate position within this subtitle (0.0 to 1.0)
                    var posInSub = (float)(startChar - Start) / (End - Start);

                    // Interpolate time
                    startTime = (Subtitle.begin! + ((Subtitle.end - Subtitle.begin) * posInSub));
                }

                // If sentence ends in this subtitle
                if (endTime == null && endChar > Start && endChar <= End)
                {
                    // Calculate position within this subtitle (0.0 to 1.0)
                    var posInSub = (float)(endChar - Start) / (End - Start);

                    // Interpolate time
                    endTime = (Subtitle.begin + ((Subtitle.end - Subtitle.begin) * posInSub));
                }

                if (startTime != null && endTime != null) break;
            }

            // Fallbacks
            if (startTime == null)
            {
                // A null begin or end on the matching fragment also lands here, since the lifted
                // arithmetic keeps the result null.
                Console.Error.WriteLine($"startTime==null for startChar={startChar} sentence='{sentence}'");
                startTime ??= subtitles.First().begin;
            }

            if (endTime == null)
            {
                Console.Error.WriteLine($"endTime==null for endChar={endChar} sentence='{sentence}'");
                // Sentences exist only if some fragment was joined, so First and Last can't throw.
                endTime ??= subtitles.Last().end;
            }

            result.Add(new TimedSubtitle(startTime, endTime, 1.0f, sentence));
        }

        // Everything above runs synchronously; this is the method's only await.
        await Task.Yield();

        return result;
    }

    private string[] SplitSentences(string text)
    {
        if (string.IsNullOrEmpty(text)) return Array.Empty<string>();
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(text));

        // The settings request single-line captions up to 512 characters, ending at sentence
        // punctuation and keeping line breaks, so the added newlines stay boundaries.
        var config = new PlainTextImportConfig
        {
            LinesPerCaption = 1,
            CharactersPerLine = 512,
            CaptionStartCharacters = ['¡', '¿'],
            CaptionEndCharacters = ['.', '!', '?', '。', '！', '？', '।', '。', '！', '？'],
            PreserveExistingLineBreaks = true
        };

        var paragraphs = PlainTextParser.ParsePlainTextToParagraphs(stream, config);
        return paragraphs.ToArray();
    }

    private bool IsNonVerbal(string text)
    {
        // Only text fully wrapped by a matching bracket, parenthesis, note or asterisk pair
        // counts.
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Common non-verbal markers
        if (text.StartsWith('[') && text.EndsWith(']')) return true; // [CRYING]
        if (text.StartsWith('(') && text.EndsWith(')')) return true; // (GASPS)
        if (text.StartsWith('♪') && text.EndsWith('♪')) return true; // ♪ MUSIC ♪
        if (text.StartsWith('*') && text.EndsWith('*')) return true; // *SOBS*

        return false;
    }
}
