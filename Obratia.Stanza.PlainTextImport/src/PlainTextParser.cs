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
                    ParagraphTerminator _ => ParagraphTerminator(ref state),
                    _ => throw new ArgumentOutOfRangeException(nameof(token)),
                };
                if (!String.IsNullOrWhiteSpace(para))
                {
                    yield return para;
                }
            }

            var lastpara = ParagraphTerminator(ref state);
            if (!String.IsNullOrWhiteSpace(lastpara))
            {
                yield return lastpara;
            }
        }

        private static string? ProcessWord(string word, ref PlainTextParserState c)
        {
            var lineCharacters = c.lineWords.Sum(s => s.Length) + c.lineWords.Count;
            string? result = null;
            if (c.lineWords.Count > 0 && lineCharacters + word.Length > c.config.CharactersPerLine)
            {
                c.paragraphLines.Add(c.lineWords);
                c.lineWords = new List<string>();
                if (c.paragraphLines.Count == c.config.LinesPerCaption)
                {
                    result = ParagraphTerminator(ref c);
                }
            }
            c.lineWords.Add(word);
            return result;
        }

        private static string? ParagraphTerminator(ref PlainTextParserState c)
        {
            if (c.lineWords.Count > 0)
            {
                c.paragraphLines.Add(c.lineWords);
                c.lineWords = new List<string>();
            }

            if (c.paragraphLines.Any() && c.config.SquareUpMultilineCaptions)
            {
                var words = c.paragraphLines.SelectMany(x => x);
                c.paragraphLines = SquareUpExt.SquareUp(words, c.paragraphLines.Count)
                    .Select(l => l.ToList())
                    .ToList();
            }

            var result = ParagraphToString(c.paragraphLines);
            c.paragraphLines.Clear();

            return result;
        }

        public static string ParagraphToString(IEnumerable<IEnumerable<string>> paragraph) =>
           String.Join('\n', paragraph.Select(l => String.Join(' ', l)));

        [StructLayout(LayoutKind.Auto)]
        private struct PlainTextParserState
        { 
            public PlainTextImportConfig config; // config
            public List<List<string>> paragraphLines; // words accumulating to lines (represented by list of words)
            public List<string> lineWords; // words of current line
        }
    }
}
