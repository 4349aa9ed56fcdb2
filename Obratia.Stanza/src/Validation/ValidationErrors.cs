/*
 * Groups every finding for one caption paragraph under the paragraph's id; the list starts empty
 * and the rules append to it.
 */
using Obratia.Stanza.Ttml;

namespace Obratia.Stanza.Validation;

public class ValidationErrors
{
    public ParagraphId CaptionId { get; }
    public List<ValidationError> Errors { get; }

    public ValidationErrors(ParagraphId captionId)
    {
        CaptionId = captionId;
        Errors = new List<ValidationError>();
    }
}
