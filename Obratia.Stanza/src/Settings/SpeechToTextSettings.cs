/*
 * Holds one switch, UseGpu, on by default; Default() returns a fresh instance.
 */
namespace Obratia.Stanza.Settings;

public class SpeechToTextSettings
{
    /// <summary>
    /// Create a default instance. The default isn't global to avoid the state being shared.
    /// </summary>
    public static SpeechToTextSettings Default() => new SpeechToTextSettings();

    public bool UseGpu { get; set; } = true;
}
