/*
 * Captioning modes with fixed integer values; Default equals Subtitle (0).
 */
namespace Obratia.Stanza.Persistence;

public enum CaptioningMode
{
    Subtitle = 0,
    CEA_608 = 1,
    Teletext = 2,
    Custom = 99,
    Default = Subtitle
}
