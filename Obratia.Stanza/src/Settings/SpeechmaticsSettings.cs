/*
 * Holds a URL and token for Speechmatics, both null unless configured.
 */
namespace Obratia.Stanza.Settings;

public class SpeechmaticsSettings
{
    public string Url { get; set; }
    public string Token { get; set; }
}
