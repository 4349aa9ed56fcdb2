/*
 * Warns when the caption text's characters per second exceed the configured maximum.
 */
using System.Xml.Linq;
using Obratia.Stanza.Persistence;

namespace Obratia.Stanza.Validation.Rules;

public static class ReadingSpeed
{
    public static ValidationError? Validate(in ValidationContext context, XElement paragraph, CaptionsConfiguration configuration)
    {
        if (configuration.MaxCPS <= 0)
            return null;

        // Skipping null and zero durations avoids dividing by zero.
        if (context.Duration is null || context.Duration == 0d)
            return null;

        // Trimmed lengths plus one for each line break: "Hello there" and "friend" give 11 + 6 + 1
        // = 18 characters, which over 2 seconds is 9.0 CPS.
        var characterCount = context.TextLines.Sum(l => l.Trim().Length);

        // Add page breaks
        if (context.TextLines.Length > 1)
            characterCount += context.TextLines.Length - 1;

        var readingSpeed = characterCount / context.Duration.Value;

        if (readingSpeed > configuration.MaxCPS)
            return new ValidationError(ValidationErrorLevel.Warning, $"Reading speed {readingSpeed:F1} CPS is higher than maximum {configuration.MaxCPS}.");

        return null;
    }
}
