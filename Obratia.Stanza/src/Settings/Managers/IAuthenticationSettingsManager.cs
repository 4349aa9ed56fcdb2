/*
 * Reads the authentication mode and sets it, returning a Result instead of a settings object.
 */
using Obratia.Stanza.Authentication;

namespace Obratia.Stanza.Settings.Managers
{
    public interface IAuthenticationSettingsManager
    {
        Result UpdateAuthentication(AuthenticationType type);

        AuthenticationType GetAuthenticationType();
    }
}
