/*
 * Holds one rule finding: its severity level and its message.
 */
namespace Obratia.Stanza.Validation;

public record ValidationError(
    ValidationErrorLevel Level,
    string Description
);
