/*
 * Immutable record wrapping a single token string, compared by value.
 */
namespace Obratia.Stanza.Controllers;

public record JwtResult(string token)
{
}
