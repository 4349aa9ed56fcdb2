/*
 * Reads and adds global spelling words per language through the settings writer.
 */
using Obratia.Stanza.AppSettings;

namespace Obratia.Stanza.Settings.Managers;

public class SpellingSettingsManager : ISpellingSettingsManager
{
    private readonly IStanzaSettingsWriter _stanzaSettingsWriter;

    public SpellingSettingsManager(IStanzaSettingsWriter stanzaSettingsWriter)
    {
        _stanzaSettingsWriter = stanzaSettingsWriter;
   }

    public IEnumerable<string> GetGlobalSpellings(string language) =>
        _stanzaSettingsWriter.GetGlobalSpellings(language);

    public Result AddGlobalSpelling(string language, string word)
    {
        // Success requires a non-null, non-empty collection back from the writer; otherwise the
        // result is a Failure.
        var result = _stanzaSettingsWriter.AddGlobalSpelling(language, word);

        if (result != null && result.Any())
        {
            return new Success();
        }

        return new Failure("Could not edit given spellings");
    }
}
