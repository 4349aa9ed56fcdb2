/*
 * Chooses how non-verbal parts are written; Default is the zero value.
 */
namespace Obratia.Stanza.Converters
{
    public enum NormalizeNonVerbal
    {
        Default,

        Remove,

        Parentheses,

        SquareBrackets
    }
}
