/*
 * Contract for pushing license changes, days left before expiry, and load-balancing license
 * validity.
 */
using System.Threading.Tasks;
using Obratia.Stanza.Licensing;

namespace Obratia.Stanza.SignalR
{
    public interface ILicenseClient
    {
        Task LicenseUpdated(LicenseInfo licenseInfo);
        Task NotifyLicenseExpiration(int daysToExpire);
        Task LoadBalanceLicense(bool valid);
    }
}
