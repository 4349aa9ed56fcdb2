/*
 * Returns the font names held by the settings writer, passing them through unchanged.
 */
using Obratia.Stanza.AppSettings;

namespace Obratia.Stanza.Settings.Managers;

public class FontSettingsManager : IFontSettingsManager
{
    private readonly IStanzaSettingsWriter _stanzaSettingsWriter;

    public FontSettingsManager(IStanzaSettingsWriter stanzaSettingsWriter)
    {
        _stanzaSettingsWriter = stanzaSettingsWriter;
   }

    public IEnumerable<string> GetFonts() =>
        _stanzaSettingsWriter.GetFonts();
}
