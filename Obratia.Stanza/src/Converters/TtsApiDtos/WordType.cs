/*
 * Marks a token as a word or as punctuation; Word is 0.
 */
namespace Obratia.Stanza.Converters.TtsApiDtos
{
    public enum WordType
    {
        Word,

        Punctuation
    }
}
