using Obratia.Stanza.Authentication;

namespace Obratia.Stanza.Settings;

/// <summary>
/// The "Authentication" settings section: how users of the main node sign in.
/// </summary>
public class AuthenticationSettings
{
    public AuthenticationType Type { get; set; }

    public static AuthenticationSettings Default() => new() { Type = AuthenticationType.None };
}
