/*
 * Holds per-user TTS confidence thresholds, whether confidence information is shown, and the time
 * format.
 */
namespace Obratia.Stanza.Settings;

public class UserPreferences
{
    /// <summary>
    /// Create a default instance. The default isn't global to avoid the state being shared.
    /// </summary>
    public static UserPreferences Default() => new UserPreferences();

    /// <summary>
    /// The defaults put the warning threshold (0.9) above the error threshold (0.7); the
    /// four-argument constructor accepts any values as given.
    /// </summary>
    public float TtsConfidenceWarningThreshold { get; set; } = 0.9f;
    public float TtsConfidenceErrorThreshold { get; set; } = 0.7f;
    public bool TtsConfidenceInfoShow { get; set; } = true;
    public string TimeFormat { get; set; } = "ampm";

    public UserPreferences(float ttsConfidenceWarningThreshold, float ttsConfidenceErrorThreshold, bool ttsConfidenceInfoShow, string timeFormat)
    {
        TtsConfidenceWarningThreshold = ttsConfidenceWarningThreshold;
        TtsConfidenceErrorThreshold = ttsConfidenceErrorThreshold;
        TtsConfidenceInfoShow = ttsConfidenceInfoShow;
        TimeFormat = timeFormat;
    }

    /// <summary>
    /// Keeps the property defaults, which is what Default() relies on.
    /// </summary>
    public UserPreferences()
    {
    }
}
