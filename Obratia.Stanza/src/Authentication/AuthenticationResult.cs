/*
 * Holds an authentication outcome together with an AuthenticationType. Both values are set once in
 * the constructor and cannot change afterwards.
 */
namespace Obratia.Stanza.Authentication;

public class AuthenticationResult
{
    public bool IsAuthenticated { get; }

    public AuthenticationType AuthenticationType { get; }

    public AuthenticationResult(bool isAuthenticated, AuthenticationType authenticationType)
    {
        IsAuthenticated = isAuthenticated;
        AuthenticationType = authenticationType;
    }
}
