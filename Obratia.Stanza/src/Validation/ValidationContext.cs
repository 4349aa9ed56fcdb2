using Obratia.Stanza.Ttml;

namespace Obratia.Stanza.Validation
{
    /// <summary>
    /// Containts all necessary context for validating a caption and its properties.
    /// </summary>
    public readonly ref struct ValidationContext
    {
        public string[] TextLines { get; }
        public double? Duration { get; }
        public TtmlWrapper TtmlWrapper { get; }

        public ValidationContext(string[] textLines, double? duration,TtmlWrapper ttmlWrapper)
        {
            TextLines = textLines;
            Duration = duration;
            this.TtmlWrapper = ttmlWrapper;
        }
    }
}
