/*
 * Regroups timed subtitle lines into timed sentences. Split joins the normalised lines into one
 * text, with separators chosen by IsNonVerbal and leading dashes, and passes it to SplitSentences.
 * It then walks each returned sentence back across the subtitle texts by character count to find
 * where it starts and ends. Times are interpolated linearly by character position, so the mapping
 * depends on the sentences reproducing the joined text with one separator character between
 * subtitles.
 */
using Obratia.Stanza.PlainTextImport;

namespace Obratia.Stanza.TttRunner;

using System.Text;

public class SimpleSentenceSplitter : ISentenceSplitter
{
    public SimpleSentenceSplitter() { }

    public async Task<List<TimedSubtitle>> Split(IList<TimedSubtitle> subtitles, CancellationToken token)
    {
        // Work on the same normalized text that is fed to the sentence splitter
        subtitles = subtitles.Select(s => new TimedSubtitle(s.begin, s.end, 1.0f, s.text?.Replace('\n', ' ').Trim() ?? string.Empty)).ToList();

        // Add line feed before/after non-verbal lines which begin with [, (, -, etc.
        var text = new StringBuilder();
        // Non-verbal lines and lines starting with '-' or ">>" begin on a new line, and non-verbal
        // lines also end one. This keeps a cue like "[laughs]" apart from the dialogue around it;
        // all other lines join with a single space.
        foreach (var subtitle in subtitles)
        {
            var line = subtitle.text?.Replace('\n', ' ').Trim() ?? string.Empty;
            var nonVerbal = IsNonVerbal(line);
            if (nonVerbal || line.StartsWith('-') || line.StartsWith(">>"))
            {
                text.AppendLine();
            }
            else if (text.Length > 0)
            {
                text.Append(' ');
            }

            text.Append(line);

            if (nonVerbal)
            {
                text.AppendLine();
            }
        }

        // Chop into sentences using SRT technique
        var sentences = SplitSentences(text.ToString());

        // Cursor into the subtitle list marking where the next sentence begins, carried from one
        // sentence to the next.
        var currentSubtitle = 0;
        var currentCharacter = 0;
        var timedSplitSentences = new List<TimedSubtitle>();
        foreach (var sentence in sentences)
        {
            token.ThrowIfCancellationRequested();

            var startSubtitle = currentSubtitle;
            var startCharacter = currentCharacter;

            if (startSubtitle >= subtitles.Count)
            {
                Serilog.Log.Error($"Split error: startSubtitle={startSubtitle} subtitles.Length={subtitles.Count} startCharacter={startCharacter}");
            }
            if (startCharacter >= subtitles[startSubtitle].text!.Length)
            {
                Serilog.Log.Error($"Split error: startCharacter={startCharacter} subtitles[startSubtitle].text ({subtitles[startSubtitle].text!.Length})={subtitles[startSubtitle].text}");
            }

            // Copy partial sentences
            var currentText = subtitles[startSubtitle].text!.Substring(startCharacter);
            var currentSentence = sentence;
            var outputSentence = string.Empty;
            // Whole subtitles are consumed while the sentence runs past them, with the +1 skipping
            // the joining separator. For "Hello" and "there.": "Hello " is taken, "there."
            // remains, and the cursor moves to the second subtitle.
            while (currentText.Length < currentSentence.Length)
            {
                token.ThrowIfCancellationRequested();
                outputSentence += currentText;
                outputSentence += ' ';
                currentSentence = currentSentence.Substring(currentText.Length + 1);
                currentSubtitle++;
                currentCharacter = 0;
                currentText = subtitles[currentSubtitle].text!;
            }

            // Copy last partial sentence
            var endSubtitle = currentSubtitle;
            var sentenceLength = currentSentence.Length;
            // When the rest fits in the current subtitle it is copied, and the cursor skips past
            // it plus one separator, moving to the next subtitle once the end is reached.
            if (sentenceLength > 0 && currentCharacter + sentenceLength <= subtitles[currentSubtitle].text!.Length)
            {
                outputSentence += subtitles[currentSubtitle].text![currentCharacter..(currentCharacter + sentenceLength)];
                currentCharacter += sentenceLength + 1;
                if (currentCharacter >= subtitles[currentSubtitle].text!.Length)
                {
                    currentSubtitle++;
                    currentCharacter = 0;
                }
            }
            else
            {
                // When nothing is left over, the sentence ended exactly at the previous subtitle's
                // end, so end timing uses that subtitle's full length.
                endSubtitle--;
                if (endSubtitle < 0 || endSubtitle >= subtitles.Count)
                {
                    Serilog.Log.Error($"Split error: endSubtitle={endSubtitle} subtitles.Count={subtitles.Count}");
                }
                sentenceLength = subtitles[endSubtitle].text!.Length;
                currentCharacter = 0;
                currentSubtitle++;
            }

            outputSentence = outputSentence.Replace("\r", "").Replace("\n", " ");

            // Caclulate timing
            var begin = subtitles[startSubtitle].begin + (subtitles[startSubtitle].end - subtitles[startSubtitle].begin) * (startCharacter / (float)subtitles[startSubtitle].text!.Length);
            // For a 0–4 s subtitle reading "Hi. How are you?" (16 characters), the sentence "Hi."
            // begins at 0 s and ends at 4 × 3/16 = 0.75 s.
            var end = subtitles[endSubtitle].begin + (subtitles[endSubtitle].end - subtitles[endSubtitle].begin) * (sentenceLength / (float)subtitles[endSubtitle].text!.Length);
            timedSplitSentences.Add(new TimedSubtitle(begin, end, 1.0f, outputSentence));
            // Yields once per sentence so long inputs do not run the whole loop synchronously on
            // the caller's thread.
            await Task.Yield();
        }

        return timedSplitSentences;
    }

    /// <summary>
    /// Returns no sentences for empty text, so Split then returns an empty list.
    /// </summary>
    private string[] SplitSentences(string text)
    {
        // Use SRT Importer to split sentences
        if (string.IsNullOrEmpty(text))
        {
            return Array.Empty<string>();
        }

        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(text));
        // Each caption holds one line of up to 512 characters. Inverted ¡ and ¿ may open a
        // caption, and Latin, full-width and danda terminators close one.
        var importConfig = new PlainTextImportConfig
        {
            LinesPerCaption = 1,
            CharactersPerLine = 512,
            CaptionStartCharacters = ['¡', '¿'],
            CaptionEndCharacters = ['.', '!', '?', '。', '！', '？', '।', '。', '！', '？'],
            PreserveExistingLineBreaks = true
        };
        return PlainTextParser.ParsePlainTextToParagraphs(stream, importConfig).ToArray();
    }

    /// <summary>
    /// True only when the whole line is wrapped by a matching pair: "[laughs]" and "♪ la ♪" match,
    /// "(sighs) OK" and blank lines do not.
    /// </summary>
    private bool IsNonVerbal(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;

        if (text.StartsWith('[') && text.EndsWith(']'))
            return true;

        if (text.StartsWith('(') && text.EndsWith(')'))
            return true;

        if (text.StartsWith('♪') && text.EndsWith('♪'))
            return true;

        if (text.StartsWith('*') && text.EndsWith('*'))
            return true;

        return false;
    }
}
