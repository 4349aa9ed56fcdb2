/*
 * Limits how many text lines a caption has: the CEA-608 and roll-up limits are errors, and the
 * configured maximum is a warning.
 */
using System.Xml.Linq;
using Obratia.Stanza.Persistence;
using Obratia.Stanza.Ttml;

namespace Obratia.Stanza.Validation.Rules;

public static class LineCount
{
    public static ValidationError? Validate(in ValidationContext context, XElement paragraph, CaptionsConfiguration configuration)
    {
        // More than 4 lines in CEA-608 mode returns here, so the roll-up check runs only in the
        // other cases that have two or more lines.
        if (configuration.Mode == CaptioningMode.CEA_608 &&
            context.TextLines.Length > 4)
        {
            return new ValidationError(ValidationErrorLevel.Error, "Exceeds CEA-608 limit of 4 lines.");
        }
        else if (context.TextLines.Length > 1)
        {
            // The paragraph's region attribute is matched against the xml:id of the document's
            // regions; with no match, ccmode stays null and the roll-up check is skipped.
            var regionName = paragraph.Attribute("region")?.Value;
            var region = context.TtmlWrapper.Regions
                .FirstOrDefault(r => r.Attribute(TtmlNamespaces.Xml + "id")?.Value == regionName);
            // read custom ccmode attribute
            var ccmode = region?.Attribute(TtmlNamespaces.Obratia + "ccmode")?.Value;
            // if it starts with "ru", it's a roll-up; these have only 1 line per row
            if (ccmode != null && ccmode.StartsWith("ru"))
            {
                return new ValidationError(ValidationErrorLevel.Error, "Roll-up captions are limited to 1 line per row.");
            }
        }

        // Zero or less turns the configured limit off; for example, with a maximum of 2, three
        // lines give a warning.
        if (configuration.MaxLineCount <= 0)
            return null;

        if (context.TextLines.Length <= configuration.MaxLineCount)
            return null;

        return new ValidationError(ValidationErrorLevel.Warning, $"There are more than {configuration.MaxLineCount} lines.");
    }
}
