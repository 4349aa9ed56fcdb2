/*
 * Tells clients whether a restart or admin password change is needed.
 */
using System.Threading.Tasks;

namespace Obratia.Stanza.SignalR
{
    public interface ISettingsClient
    {
        Task IsRestartNeeded(bool isNeeded);
        Task IsAdminPasswordChangeNeeded(bool isNeeded);
    }
}
