/*
 * Holds recognized words with optional timing and confidence (ResultWord), and plain words tagged
 * with their zero-based source line (Token); both expose their text through ToString.
 */
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Numerics;
using Vosk;
using Whisper.net;

namespace Obratia.Stanza.AutoTimeStamp
{
    public class ResultWord
    {
        public float? conf, begin, end;
        public string word;
        public int line; // index of the line from which this word comes

        /// <summary>
        /// line defaults to -1, which ToString treats as having no source line.
        /// </summary>
        public ResultWord(string word, float? begin, float? end, float? conf, int line = -1)
        {
            this.begin = begin;
            this.end = end;
            this.conf = conf;
            this.word = word;
            this.line = line;
        }
        public override string ToString()
        {
            return $"{{{word}, {begin}, {end}, {conf}{(line > -1 ? ", " + line : "")}}}";
        }
        
    }
    public class Token
    {
        public string word; // word contents
        public int line; // 0 indexed line number this token comes from

        public Token(string word, int line)
        {
            this.word = word;
            this.line = line;
        }
        
        // Overrides
        public override string ToString()
        {
            return word;
        }
    }

} // namespace
