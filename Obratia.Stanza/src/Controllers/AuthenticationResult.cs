/*
 * Immutable record pairing a sign-in outcome with a name and authentication type.
 */
using Obratia.Stanza.Authentication;

namespace Obratia.Stanza.Controllers;

public record AuthenticationResult(bool IsAuthenticated, string Name, AuthenticationType Authentication)
{
    
}
