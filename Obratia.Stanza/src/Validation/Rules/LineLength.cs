/*
 * Checks the character length of each text line against the fixed CEA-608 width and the configured
 * maximum, and names the lines that are too long.
 */
using System.Xml.Linq;
using Obratia.Stanza.Persistence;

namespace Obratia.Stanza.Validation.Rules;

public static class LineLength
{
    public static ValidationError? Validate(in ValidationContext context, XElement paragraph, CaptionsConfiguration configuration)
    {
        // In CEA-608 mode any line over 32 characters returns an error here, so the
        // configured-maximum check below runs only when no line breaks that fixed width.
        if (configuration.Mode == CaptioningMode.CEA_608)
        {
            var linesTooLong = new List<int>();
            for (var i = 0; i < context.TextLines.Length; i++)
            {
                // Length counts UTF-16 code units, so a character outside the basic plane counts
                // as two.
                if (context.TextLines[i].Length > 32)
                    linesTooLong.Add(i + 1);
            }

            if (linesTooLong.Count > 1)
                return new ValidationError(ValidationErrorLevel.Error, "Lines " + string.Join(',', linesTooLong) + " exceed CEA-608 limit of 32 characters.");
            else if (linesTooLong.Count == 1)
                return new ValidationError(ValidationErrorLevel.Error, $"Line {linesTooLong[0]} exceeds CEA-608 limit of 32 characters.");
        }

        // Zero or less turns the configured limit off.
        if (configuration.MaxLineLength <= 0)
            return null;

        var result = "";
        for (var i = 0; i < context.TextLines.Length; i++)
        {
            if (context.TextLines[i].Length > configuration.MaxLineLength)
            {
                if (result.Length > 0)
                    result += " ";
                result += $"Line {i + 1} is too long ({context.TextLines[i].Length}/{configuration.MaxLineLength}).";
            }
        }

        if (result.Length > 0)
            return new ValidationError(ValidationErrorLevel.Warning, result);

        return null;
    }
}
