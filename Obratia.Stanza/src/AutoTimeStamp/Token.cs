/*
 * Pairs a word with a line number; ToString returns only the word.
 */
namespace Obratia.Stanza.AutoTimeStamp
{
    class Token(string word, int line)
    {
        public string word = word;
        public int line = line;
        public override string ToString()
        {
            return word;
        }
    }
}
