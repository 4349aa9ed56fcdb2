/*
 * Plain classes that give each settings file its shape for the migrator, one property per
 * top-level key. Properties typed as object take their section in whatever form the serializer
 * produces, with no fixed shape here. The DateTime properties hold the timestamps kept beside the
 * export locations and the location aliases.
 */
using Obratia.Stanza.Settings;

namespace Obratia.Stanza.AppSettingsMigrator;

/// <summary>
/// The top-level keys of each settings file (see SettingsFiles); AppSettingsWriter maps keys to
/// files by these property names.
/// </summary>
public class StanzaSettings
{
    public TtsSettings TtsCredentials { get; set; }
    public UserPreferences UserPreferences { get; set; }
    public List<ExportLocation> Export { get; set; }
    public List<string> Fonts { get; set; }
    public AuthenticationSettings Authentication { get; set; }
    public LoadBalanceSettings LoadBalance { get; set; }
    public DateTime ExportLocationsTimestamp { get; set; }
    public WorkersSettings Workers { get; set; }
    public SpeechToTextSettings SpeechToText { get; set; }
    public SpeechmaticsSettings Speechmatics { get; set; }
}

public class GlimSettings
{
    public object FileBrowser { get; set; }
    public object Cache { get; set; }
}

public class LocationsSettings
{
    public object LocationAliases { get; set; }
    public DateTime LocationAliasesTimestamp { get; set; }
}

public class SpellingSettings
{
    public Spellings[] Spelling { get; set; }
}
