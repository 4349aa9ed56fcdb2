/*
 * Holds one word with nullable begin, end and conf values and a line index, where -1 means none.
 * ToString prints these inside braces, for example {word, 1.2, 1.5, 0.9}, and adds the line only
 * when it is 0 or more.
 */
using WeCantSpell.Hunspell;

namespace Obratia.Stanza.AutoTimeStamp
{
    class ResultWord(string word, float? begin, float? end, float? conf, int line = -1)
    {
        public float? conf = conf;
        public float? begin = begin;
        public float? end = end;
        public string word = word;
        public int line = line;

        public override string ToString()
        {
            return $"{{{word}, {begin}, {end}, {conf}{(line > -1 ? ", " + line : "")}}}";
        }
    }
}
