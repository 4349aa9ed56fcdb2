/*
 * Flags a zero or negative caption duration as an error and a duration outside the configured
 * range as a warning.
 */
using System.Xml.Linq;
using Obratia.Stanza.Persistence;

namespace Obratia.Stanza.Validation.Rules;

public static class Duration
{
    public static ValidationError? Validate(in ValidationContext context, XElement paragraph, CaptionsConfiguration configuration)
    {
        // Zero and negative durations are errors whatever the configuration. A null duration makes
        // every comparison here false and gives no error.
        if (context.Duration == 0)
            return new ValidationError(ValidationErrorLevel.Error, "Duration is zero.");

        if (context.Duration < 0)
            return new ValidationError(ValidationErrorLevel.Error, "Duration is negative.");

        // A limit of zero or less is off, and with both limits off only the sign checks apply; the
        // minimum is tested before the maximum.
        if (configuration.MinDuration <= 0 && configuration.MaxDuration <= 0)
            return null;

        if (configuration.MinDuration > 0 && context.Duration < configuration.MinDuration)
            return new ValidationError(ValidationErrorLevel.Warning, $"Duration {context.Duration:F3}s is less than the minimum {configuration.MinDuration:F3}s.");

        if (configuration.MaxDuration > 0 && context.Duration > configuration.MaxDuration)
            return new ValidationError(ValidationErrorLevel.Warning, $"Duration {context.Duration:F3}s is more than the maximum {configuration.MaxDuration:F3}s.");

        return null;
    }
}
