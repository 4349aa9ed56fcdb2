/*
 * Contract for reading and adding per-language global spellings, each addition returning a Result.
 */
using System.Collections.Generic;

namespace Obratia.Stanza.Settings.Managers;

public interface ISpellingSettingsManager
{
    IEnumerable<string> GetGlobalSpellings(string language);
    Result AddGlobalSpelling(string language, string word);
}
