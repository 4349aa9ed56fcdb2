/*
 * Receives licensing callbacks, hands each loaded licence to the LicenseProvider and forwards log
 * messages to it.
 */
using Obratia.Licensing;

namespace Obratia.Stanza.Licensing;

public class LicenseActivationHandler : LicensingHandler
{
    private readonly LicenseProvider _provider;

    public LicenseActivationHandler(LicenseProvider provider)
    {
        _provider = provider;
    }

    /// <summary>
    /// Activation, deactivation and offline activation all store the given licence without checking
    /// the response result.
    /// </summary>
    public override void ActivateLicenseLoaded(ServerResponse response, License license)
    {
        _provider.SetLicense(license);
    }

    public override void DeactivateLicenseLoaded(ServerResponse response, License license)
    {
        _provider.SetLicense(license);
    }
    
    public override void ActivateOfflineLicenseLoaded(ServerResponse response, License license)
    {
        _provider.SetLicense(license);
    }

    public override void LoadLicense(ServerResponse response, License license)
    {
        // When the server call did not succeed, the licence argument is ignored and the provider
        // falls back to its stored licence.
        if (response.Result() != ServerResult.Success)
        {
            _provider.SetLicenseFromStorage();
        }
        else
        {
            _provider.SetLicense(license);
        }
    }

    public override void Logger(string logMessage)
    {
        _provider.Log(logMessage);
    }
}
