/*
 * Stores or clears the TTS access key, secret key and project id through the settings writer.
 */
using Obratia.Stanza.AppSettings;

namespace Obratia.Stanza.Settings.Managers;

public class TtsSettingsManager : ITtsSettingsManager
{
    private readonly IStanzaSettingsWriter _stanzaSettingsWriter;

    public TtsSettingsManager(IStanzaSettingsWriter stanzaSettingsWriter)
    {
        _stanzaSettingsWriter = stanzaSettingsWriter;
    }

    /// <summary>
    /// Logging out means writing an empty string to all three values. The writer's replies are
    /// ignored, so the result is always Success.
    /// </summary>
    public Result TtsLogout()
    {
        _stanzaSettingsWriter.UpdateTtsAccessKey(string.Empty);
        _stanzaSettingsWriter.UpdateTtsSecretKey(string.Empty);
        _stanzaSettingsWriter.UpdateTtsProjectId(string.Empty);
        return new Success();
    }

    public Result UpdateTtsAccessKey(string accessKey)
    {
        // A null reply from the writer becomes a Failure; the update methods below follow the same
        // rule.
        var ttsSettings = _stanzaSettingsWriter.UpdateTtsAccessKey(accessKey);

        return ttsSettings != null ? new Success() : new Failure("Cannot set Authentication type");
    }

    public Result UpdateTtsProjectId(string projectId)
    {
        var ttsSettings = _stanzaSettingsWriter.UpdateTtsProjectId(projectId);

        return ttsSettings != null ? new Success() : new Failure("Cannot set Authentication type");
    }

    public Result UpdateTtsSecretKey(string secretKey)
    {
        var ttsSettings = _stanzaSettingsWriter.UpdateTtsSecretKey(secretKey);

        return ttsSettings != null ? new Success() : new Failure("Cannot set Authentication type");
    }
}
