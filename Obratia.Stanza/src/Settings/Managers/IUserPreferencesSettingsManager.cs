/*
 * Contract for reading user preferences and updating them asynchronously, returning the resulting
 * preferences.
 */
using System.Threading.Tasks;

namespace Obratia.Stanza.Settings.Managers;

public interface IUserPreferencesSettingsManager
{
    Task<UserPreferences> UpdateUserPreferences(UserPreferences userPreferences);

    UserPreferences GetUserPreferences();
}
