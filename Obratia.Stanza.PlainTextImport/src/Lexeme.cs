namespace Obratia.Stanza.PlainTextImport
{
    // a word of the text
    public sealed class Lexeme
    {
        public Lexeme(string value)
        {
            Value = value;
        }

        public string Value { get; }
    }

    // the end of a caption
    public sealed class ParagraphTerminator
    {
    }
}
