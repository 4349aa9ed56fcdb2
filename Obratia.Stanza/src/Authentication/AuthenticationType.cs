/*
 * Selects the login mode; None is 0, so it is the default.
 */
namespace Obratia.Stanza.Authentication
{
    public enum AuthenticationType
    {
        None,
        BuiltIn,
        Windows,
        OpenIdConnect,
    }
}
