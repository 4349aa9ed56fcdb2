/*
 * The new TTML of one paragraph, as sent by clients in batch updates and built by replace-all.
 */
namespace Obratia.Stanza.Ttml;

public record ParagraphUpdate(ParagraphId ParagraphId, string ParagraphTtml);
