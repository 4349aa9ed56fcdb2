/*
 * Holds the host name, legacy key pair and project id for TTS; Default() gives a new instance with
 * only HostName preset.
 */
namespace Obratia.Stanza.Settings;

public class TtsSettings
{
    /// <summary>
    /// Create a default instance. The default isn't global to avoid the state being shared.
    /// </summary>
    public static TtsSettings Default() => new TtsSettings();

    public string HostName { get; set; } = "api.cloud.example";
    public string LegacyAccessKey { get; set; }
    public string LegacySecretKey { get; set; }
    public string ProjectId { get; set; }
}
