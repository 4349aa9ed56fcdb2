/*
 * Changes and reads the authentication type through the settings writer, turning the writer's
 * reply into a Result.
 */
using Obratia.Stanza.AppSettings;
using Obratia.Stanza.Authentication;

namespace Obratia.Stanza.Settings.Managers;

public class AuthenticationSettingsManager : IAuthenticationSettingsManager
{
    private readonly IStanzaSettingsWriter _stanzaSettingsWriter;

    public AuthenticationSettingsManager(IStanzaSettingsWriter stanzaSettingsWriter)
    {
        _stanzaSettingsWriter = stanzaSettingsWriter;
    }

    public Result UpdateAuthentication(AuthenticationType type)
    {
        // A null reply from the writer means the update failed and becomes a Failure; any other
        // value counts as success.
        var authenticationSettings = _stanzaSettingsWriter.UpdateAuthentication(type);

        if (authenticationSettings != null)
        {
            return new Success();
        }

        return new Failure("Cannot set Authentication type");
    }

    public AuthenticationType GetAuthenticationType() {
        return _stanzaSettingsWriter.GetAuthenticationType();
    }
}
