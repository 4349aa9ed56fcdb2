namespace Obratia.Stanza.PlainTextImport
{
    public class PlainTextImportConfig
    {
        public int LinesPerCaption { get; set; } = 2;
        public int CharactersPerLine { get; set; } = 32;
        public bool SquareUpMultilineCaptions { get; set; }
        // code page; null means Encoding.Default
        public int? Encoding { get; set; }
        public bool TimedMode { get; set; }
        // a word starting with one of these begins a new caption
        public char[] CaptionStartCharacters { get; set; } = [];
        // a word ending with one of these ends the caption
        public char[] CaptionEndCharacters { get; set; } = [];
        // every line break of the text ends a caption, not only blank lines
        public bool PreserveExistingLineBreaks { get; set; }
    }
}
