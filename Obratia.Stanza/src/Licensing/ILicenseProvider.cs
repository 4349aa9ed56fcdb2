/*
 * Validates, activates and deactivates a license key, either online or with an offline server
 * result, and exposes the loaded license, the session limit and feature flags.
 */
using System;

using Obratia.Licensing;

namespace Obratia.Stanza.Licensing
{
    public interface ILicenseProvider
    {
        ValidateEntityResult ValidateKey(string key);

        ActivationResult Activate(string key);

        string GetInstallationID(string key);

        ActivationResult ActivateWithOfflineLicense(string key, string offlineServerResult);

        ActivationResult Deactivate();

        LicenseInfo LicenseInfo { get; }

        bool HasValidLicense { get; }

        bool HasLightSpeed { get; }

        int SessionLimit { get; }

        /// <summary>
        /// Takes a TimeSpan and returns a bool, so callers can wait a bounded time for the license
        /// to load.
        /// </summary>
        bool WaitForLicenseLoad(TimeSpan timeout);

        void UpdateDemoOverlay(string width, string height);

        void LicenseReminder(string accessorIdentifier);

        void AddOrUpdateAccessorLastReminder(string accessorIdentifier);

        void TryToRemoveAccessorLastReminder(string accessorIdentifier);
    }
}
