/*
 * Licence provider that succeeds at every check and grants every feature, ignoring the keys it is
 * given. Its reminder and overlay methods do nothing.
 */
using Obratia.Licensing;

namespace Obratia.Stanza.Licensing;

public class DebugLicenseProvider : ILicenseProvider
{
    public ValidateEntityResult ValidateKey(string key)
    {
        return ValidateEntityResult.Valid;
    }

    public ActivationResult Activate(string key)
    {
        return ActivationResult.Success;
    }

    /// <summary>
    /// Returns null for any key.
    /// </summary>
    public string GetInstallationID(string key)
    {
        return null!;
    }
    
    public ActivationResult ActivateWithOfflineLicense(string key, string offlineServerResult)
    {
        return ActivationResult.Success;
    }

    public ActivationResult Deactivate()
    {
        return ActivationResult.Success;
    }

    /// <summary>
    /// A new DebugLicenseInfo is built on each read, so its expiry date stays one year after the
    /// moment of reading.
    /// </summary>
    public LicenseInfo LicenseInfo => LicenseInfo.DebugLicenseInfo;
    
    public bool HasLoadBalanceLicense => true;
    
    public bool HasValidLicense => true;

    public bool HasLightSpeed => true;
    
    public int SessionLimit => 5;

    /// <summary>
    /// Only stored; nothing here reads it, and it starts at 0.
    /// </summary>
    public int GlobalSessionLimit { get; set; }

    public void LicenseReminder(string userName)
    {
    }

    public void AddOrUpdateAccessorLastReminder(string accessorIdentifier)
    {
    }

    public void TryToRemoveAccessorLastReminder(string accessorIdentifier)
    {
    }

    /// <summary>
    /// Returns true at once without waiting, whatever the timeout.
    /// </summary>
    public bool WaitForLicenseLoad(TimeSpan timeout)
    {
        return true;
    }

    public void UpdateDemoOverlay(string width, string height)
    {
    }
}
