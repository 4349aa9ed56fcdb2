/*
 * Adds imported text to a program's caption document as bottom-centred paragraphs and records the
 * change for undo. In timed mode the stream is split into blocks, and each block must carry one or
 * two timecodes. Timecodes become seconds, and a missing end time is taken from the next
 * subtitle's begin. In plain mode, PlainTextParser supplies the paragraph texts. Either way, the
 * project's Updated stamp is refreshed.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Obratia.Stanza.Helpers;
using Obratia.Stanza.Persistence;
using Obratia.Stanza.Ttml;
using Obratia.Stanza.TtmlWrapperProvisioning;
using Obratia.Stanza.UndoRedo;

namespace Obratia.Stanza.PlainTextImport;

public static class PlainTextImporter
{
    public static async Task Import(Project project, Program program, Stream plainTextStream, PlainTextImportConfig config, IUndoRedoProvider undoRedoProvider, ITtmlWrapperProvider ttmlWrapperProvider)
    {
        // The Ttml is captured before any paragraph is added, so the undo entry can hold both the
        // earlier and the later state.
        var oldTtml = program.Ttml;
        var wrapper = new TtmlWrapper(program.Document, oldTtml);
        if (config.TimedMode)
        {
            List<TimedSubtitle> timedTexts = ParseTimedPlainText(plainTextStream, config);
            for (int i = 0; i < timedTexts.Count; i++)
            {
                TimedSubtitle subtitle = timedTexts[i];
                if (!string.IsNullOrEmpty(subtitle.text))
                {
                    // Each line of a subtitle becomes separate content, with TTML br elements set
                    // between the lines by Intersperse.
                    IEnumerable<object> content = subtitle.text.Split("\n").Intersperse<object>(new XElement(TtmlNamespaces.Ttml + "br"));
                    // An open-ended subtitle ends where the next parsed subtitle begins, even if
                    // that next one has empty text and is skipped. The last subtitle keeps a null
                    // end.
                    if (subtitle.end == null && i + 1 < timedTexts.Count)
                    {
                        subtitle.end = timedTexts[i + 1].begin;
                    }

                    PElementWrapper paragraph = new(new XElement(TtmlNamespaces.Ttml + "p", content),
                        null as double?,
                        null as string)
                    {
                        Region = "Bottom",
                        TextAlign = "center",
                        Begin = subtitle.begin,
                        End = subtitle.end
                    };
                    wrapper.AddParagraph(paragraph);
                }
            }
        }
        else
        {
            var texts = PlainTextParser.ParsePlainTextToParagraphs(plainTextStream, config);

            foreach (var text in texts)
            {
                IEnumerable<object> content = text.Split("\n").Intersperse<object>(new XElement(TtmlNamespaces.Ttml + "br"));
                PElementWrapper paragraph = new(new XElement(TtmlNamespaces.Ttml + "p", content),
                    null as double?,
                    null as string)
                {
                    Region = "Bottom",
                    TextAlign = "center"
                };
                wrapper.AddParagraph(paragraph);
            }
        }

        // Program.Ttml is read again here, after the paragraphs were added, as the new state for
        // the undo entry.
        await undoRedoProvider.UpdateFromOldTtml(UndoRedoOperationKind.ImportPlainText, program, oldTtml, program.Ttml);
        project.Updated = DateTime.UtcNow;
    }

    private class TimedSubtitle
    {
        public readonly float begin;
        /// <summary>
        /// The end is left writable so Import can fill it from the following subtitle.
        /// </summary>
        public float? end = null;
        public readonly string text;
        public TimedSubtitle(float begin, float? end, string text)
        {
            this.begin = begin;
            this.end = end;
            this.text = text;
        }
    }

    private static List<TimedSubtitle> ParseTimedPlainText(Stream plainTextStream, PlainTextImportConfig config)
    {
        var result = new List<TimedSubtitle>();
        // With no encoding configured, Encoding.Default is used. Otherwise the configured number
        // is treated as a code page.
        Encoding enc = config.Encoding == null ? Encoding.Default : Encoding.GetEncoding((int)config.Encoding!);
        var reader = new StreamReader(plainTextStream, enc);
        string content = reader.ReadToEnd();
        content = content.Replace("\r\n", "\n");
        // Blocks are normally separated by blank lines. Text with no blank line is split per line
        // instead, and a single line is rejected.
        string[] blocks = content.Split("\n\n");
        if (blocks.Length == 1)
        {
            blocks = content.Split("\n");
            if (blocks.Length < 2)
            {
                throw new FormatException("couldn't parse timed plain text file");
            }
        }

        // Matches hh:mm:ss followed by frames (":15") or a fraction of two or three digits (",500"
        // or ".50"). Either ':' or ';' may separate the parts.
        const string Timecode = @"\d\d[:;]\d\d[:;]\d\d([:;]\d\d|[,.]\d\d\d?)";
        var TC = new Regex(Timecode);
        // Two timecodes joined by optional spaces, dashes, a closing bracket, a comma and an
        // opening bracket. For example, "00:00:01,000 --> 00:00:03,500" matches.
        var TCBlock = new Regex(Timecode + @"\s*[-]*[\]>)]?[,]?[\[<(]?\s*" + Timecode);
        foreach (string block in blocks)
        {
            var matchBlock = TCBlock.Match(block);
            string begin;
            string? end = null;
            string text = null!;
            if (matchBlock.Value != string.Empty)
            {
                MatchCollection matches = TC.Matches(matchBlock.Value);
                begin = matches[0].Value;
                end = matches[1].Value;
                // The subtitle text is whatever follows the timecodes in the block, and anything
                // before them is dropped.
                text = block[(matchBlock.Index + matchBlock.Length)..];
            }
            else
            {
                var matchTC = TC.Match(block);
                if (matchTC.Value != string.Empty)
                {
                    begin = matchTC.Value;
                    text = block[(matchTC.Index + matchTC.Length)..];
                }
                else
                {
                    // A block without any timecode is skipped.
                    begin = null!;
                }
            }

            if (begin != null)
            {
                // Tabs become line breaks, and the text is trimmed.
                text = text.Replace("\t", "\n").Trim();
                result.Add(new TimedSubtitle(ParseTC(begin).GetValueOrDefault(), ParseTC(end), text));
            }
        }

        return result;
    }

    /// <summary>
    /// Converts a timecode to seconds, and returns null for a missing or empty one. For
    /// "00:01:02,500" the result is 62 + 500/1000 = 62.5. For "00:01:02:15" at 30 fps, the frames
    /// give (15/30)*1000 = 500 ms, so the result is also 62.5. Any other shape throws
    /// FormatException.
    /// </summary>
    private static float? ParseTC(string? tc, double frameRate = 30.0)
    {
        if (string.IsNullOrEmpty(tc))
        {
            return null;
        }
        string[] s = tc.Split(':', ';');
        int h = int.Parse(s[0]);
        int m = int.Parse(s[1]);
        int sec;
        int ms;
        if (s.Length == 3 && (s[2].Contains('.') || s[2].Contains(',')))
        {
            string[] ss = s[2].Split(',', '.');
            sec = int.Parse(ss[0]);
            ms = int.Parse(ss[1].PadRight(3, '0'));
        }
        else if (s.Length == 4)
        {
            sec = int.Parse(s[2]);
            ms = (int)((int.Parse(s[3]) / frameRate) * 1000);
        }
        else
        {
            throw new FormatException("couldn't parse TC " + tc);
        }
        return (float)(h * 3600.0 + m * 60.0 + sec + ms / 1000.0);
    }
}
