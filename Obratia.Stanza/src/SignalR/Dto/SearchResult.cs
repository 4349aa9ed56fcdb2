/*
 * Pairs a ParagraphId from the Ttml namespace with an integer Offset.
 */
using Obratia.Stanza.Ttml;

namespace Obratia.Stanza.SignalR.Dto
{
    public class SearchResult
    {
        public ParagraphId ParagraphId { get; set; }
        public int Offset { get; set; }
    }
}
