/*
 * Reads characters lazily and yields a Lexeme for each whitespace-separated word, plus a
 * ParagraphTerminator wherever a caption should end. A caption ends on a blank line, on every line
 * break when configured, before a word starting with a caption-start character, and after a word
 * ending with a caption-end character that is not a listed abbreviation. Tokens come out only as
 * the enumeration advances, so the stream must stay open until it finishes; Dispose closes the
 * CharacterStream.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Obratia.Stanza.PlainTextImport
{
    // Splits text into words (Lexeme) and caption ends (ParagraphTerminator).
    public sealed class Lexer : IDisposable
    {
        // abbreviations whose full stop does not end a sentence
        public static readonly IEnumerable<string> nonBreakingTokens = new[]
        {
            "Mr.", "Mrs.", "Ms.", "Dr.", "Prof.", "St.", "Jr.", "Sr.", "Mt.", "vs.", "etc.", "e.g.", "i.e.",
            "a.m.", "p.m.", "No.", "Inc.", "Ltd.", "Co.", "Sra.", "Srta.", "Dra.",
        };

        /// <summary>
        /// These are trimmed off a word's end before the punctuation check, so 'Done."' and
        /// 'Hello.)' still end a caption and 'etc.)' still counts as an abbreviation.
        /// </summary>
        private static readonly char[] closingCharacters = { '"', '\'', '»', '’', '”', '」', ')', ']' };

        private readonly PlainTextImportConfig _config;
        private readonly CharacterStream _stream;

        public Lexer(PlainTextImportConfig config, CharacterStream stream)
        {
            _config = config;
            _stream = stream;
        }

        public IEnumerable<object> GetTokens()
        {
            var word = new StringBuilder();
            var lineBreaks = 0; // line breaks since the last word
            int c;
            while ((c = _stream.Read()) != -1)
            {
                var ch = (char)c;
                if (!Char.IsWhiteSpace(ch))
                {
                    word.Append(ch);
                    lineBreaks = 0;
                    continue;
                }

                foreach (var token in EndWord(word))
                {
                    yield return token;
                }

                // Only '\n' is counted, so a CRLF pair counts once. Without
                // PreserveExistingLineBreaks, only the second break in a row emits a terminator,
                // so a blank line gives one and further blank lines add none.
                if (ch == '\n')
                {
                    lineBreaks++;
                    if (_config.PreserveExistingLineBreaks || lineBreaks == 2)
                    {
                        yield return new ParagraphTerminator();
                    }
                }
            }

            foreach (var token in EndWord(word))
            {
                yield return token;
            }
        }

        private IEnumerable<object> EndWord(StringBuilder word)
        {
            if (word.Length == 0)
            {
                yield break;
            }

            var value = word.ToString();
            word.Clear();

            // A start character such as '¿' in '¿Qué' puts the terminator before the word rather
            // than after it.
            if (_config.CaptionStartCharacters?.Contains(value[0]) == true)
            {
                yield return new ParagraphTerminator();
            }

            yield return new Lexeme(value);

            var end = value.TrimEnd(closingCharacters);
            if (end.Length > 0 && _config.CaptionEndCharacters?.Contains(end[^1]) == true
                && !nonBreakingTokens.Contains(end))
            {
                yield return new ParagraphTerminator();
            }
        }

        public void Dispose() => _stream.Dispose();
    }
}
