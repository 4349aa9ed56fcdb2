/*
 * Turns a plain-text stream into caption paragraphs. The text is decoded with the configured code
 * page and split by a Lexer into word and paragraph-end tokens. Words are packed greedily into
 * lines of about CharactersPerLine characters. A paragraph is emitted when the lexer marks its
 * end, when it reaches LinesPerCaption lines, or at end of input, and whitespace-only results are
 * dropped. All accumulation lives in one PlainTextParserState value passed by ref between the
 * helpers, so the order of ProcessWord and EndParagraph calls decides where lines and paragraphs
 * break.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Obratia.Stanza.PlainTextImport
{
    public static class PlainTextParser
    {
        public static IEnumerable<string> ParsePlainTextToParagraphs(
            Stream plainTextStream, PlainTextImportConfig config)
        {
            var state = new PlainTextParserState
            {
                config = config,
                paragraphLines = new List<List<string>>(),
                lineWords = new List<string>(),
            };

            // The configured value is used as a numeric code page; without one, Encoding.Default
            // decodes the input.
            var encoding = state.config.Encoding != null
                ? Encoding.GetEncoding((int)state.config.Encoding)
                : Encoding.Default;

            var stream = new CharacterStream(plainTextStream, encoding, 256);
            using var lexer = new Lexer(state.config, stream);
            foreach (var token in lexer.GetTokens())
            {
                var para = token switch
                {
                    Lexeme l => ProcessWord(l.Value, ref state),
                    ParagraphTerminator _ => EndParagraph(ref state),
                    _ => throw new ArgumentOutOfRangeException(nameof(token)),
                };
                if (!String.IsNullOrWhiteSpace(para))
                {
                    yield return para;
                }
            }

            // Words still pending after the last token would be lost without this final flush.
            var lastParagraph = EndParagraph(ref state);
            if (!String.IsNullOrWhiteSpace(lastParagraph))
            {
                yield return lastParagraph;
            }
        }

        private static string? ProcessWord(string word, ref PlainTextParserState state)
        {
            // Counts the joined line plus one separator for the incoming word, e.g. ["ab","cde"]
            // gives 5 + 2 = 7, so a 3-letter word makes 10 and wraps when the limit is 9.
            var lineCharacters = state.lineWords.Sum(s => s.Length) + state.lineWords.Count;
            string? result = null;
            // The Count check means the first word of a line never wraps, so an over-long word
            // sits alone on its line.
            if (state.lineWords.Count > 0 && lineCharacters + word.Length > state.config.CharactersPerLine)
            {
                state.paragraphLines.Add(state.lineWords);
                state.lineWords = new List<string>();
                // The new word is added after this flush, so it opens the next paragraph's first
                // line.
                if (state.paragraphLines.Count == state.config.LinesPerCaption)
                {
                    result = EndParagraph(ref state);
                }
            }
            state.lineWords.Add(word);
            return result;
        }

        private static string? EndParagraph(ref PlainTextParserState state)
        {
            if (state.lineWords.Count > 0)
            {
                state.paragraphLines.Add(state.lineWords);
                state.lineWords = new List<string>();
            }

            // Rebalancing keeps the same line count and only moves words between lines.
            if (state.paragraphLines.Any() && state.config.SquareUpMultilineCaptions)
            {
                var words = state.paragraphLines.SelectMany(x => x);
                state.paragraphLines = SquareUpExt.SquareUp(words, state.paragraphLines.Count)
                    .Select(l => l.ToList())
                    .ToList();
            }

            // With no lines this joins to an empty string, which the caller filters out.
            var result = ParagraphToString(state.paragraphLines);
            state.paragraphLines.Clear();

            return result;
        }

        public static string ParagraphToString(IEnumerable<IEnumerable<string>> paragraph) =>
           String.Join('\n', paragraph.Select(l => String.Join(' ', l)));

        /// <summary>
        /// Being a struct, the state must travel by ref so that replacing lineWords or
        /// paragraphLines reaches the caller.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct PlainTextParserState
        { 
            public PlainTextImportConfig config; // config
            public List<List<string>> paragraphLines; // words accumulating to lines (represented by list of words)
            public List<string> lineWords; // words of current line
        }
    }
}
