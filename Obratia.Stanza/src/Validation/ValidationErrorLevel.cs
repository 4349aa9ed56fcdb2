/*
 * Severity levels, with values rising from Info through Warning to Error.
 */
namespace Obratia.Stanza.Validation;

public enum ValidationErrorLevel
{
    Info,
    Warning,
    Error
}
