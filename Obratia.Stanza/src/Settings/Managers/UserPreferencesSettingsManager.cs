/*
 * Reads user preferences from an options monitor and writes changes through the settings writer.
 * An update waits until the monitor reports a reload, so the returned preferences include the new
 * values.
 */
using Microsoft.Extensions.Options;
using Obratia.Stanza.AppSettings;

namespace Obratia.Stanza.Settings.Managers;

public class UserPreferencesSettingsManager : IUserPreferencesSettingsManager
{
    private readonly IOptionsMonitor<UserPreferences> _userPreferences;
    private readonly IStanzaSettingsWriter _stanzaSettingsWriter;

    public UserPreferencesSettingsManager(IOptionsMonitor<UserPreferences> userPreferences, IStanzaSettingsWriter stanzaSettingsWriter)
    {
        _stanzaSettingsWriter = stanzaSettingsWriter;
        _userPreferences = userPreferences;
   }

    public UserPreferences GetUserPreferences() => _userPreferences.CurrentValue;

    public async Task<UserPreferences> UpdateUserPreferences(UserPreferences userPreferences)
    {
        var current = GetUserPreferences();
        // Compares the four fields that are written below; if all are equal, no reload will be
        // awaited.
        var isUnchanged = Equals(current.TimeFormat, userPreferences.TimeFormat)
            && Equals(current.TtsConfidenceInfoShow, userPreferences.TtsConfidenceInfoShow)
            && Equals(current.TtsConfidenceWarningThreshold, userPreferences.TtsConfidenceWarningThreshold)
            && Equals(current.TtsConfidenceErrorThreshold, userPreferences.TtsConfidenceErrorThreshold);

        var isStanzaSettingsUpdated = new TaskCompletionSource();
        // The listener is registered before the writes so a reload caused by them cannot be
        // missed, and it is removed when the method returns.
        using var ttsOnChange = _userPreferences.OnChange(_ =>
        {
            isStanzaSettingsUpdated.TrySetResult();
        });

        _stanzaSettingsWriter.UpdatePreferredTimeFormat(userPreferences.TimeFormat);
        _stanzaSettingsWriter.UpdateTtsConfidenceInfoShow(userPreferences.TtsConfidenceInfoShow);
        _stanzaSettingsWriter.UpdateTtsWarningThreshold(userPreferences.TtsConfidenceWarningThreshold);
        _stanzaSettingsWriter.UpdateTtsErrorThreshold(userPreferences.TtsConfidenceErrorThreshold);

        // The wait is skipped when nothing changed, because no reload is then expected.
        if (!isUnchanged)
            await isStanzaSettingsUpdated.Task;
        // The monitor's current value is read again after the reload rather than echoing the
        // input.
        return GetUserPreferences();
    }

}
