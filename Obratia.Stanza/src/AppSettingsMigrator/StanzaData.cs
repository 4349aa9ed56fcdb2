using System.Runtime.InteropServices;

namespace Obratia.Stanza.AppSettingsMigrator;

/// <summary>
/// The data folder: database, settings files, backups and exports. STANZA_DATA overrides the
/// platform default; child processes inherit it with the environment.
/// </summary>
public static class StanzaData
{
    public static string Path { get; set; } = DefaultPath();

#if DEBUG
    public static bool IsDebug => true;
#else
    public static bool IsDebug => false;
#endif

    private static string DefaultPath()
    {
        var fromEnvironment = Environment.GetEnvironmentVariable("STANZA_DATA");
        if (!string.IsNullOrEmpty(fromEnvironment))
        {
            return fromEnvironment;
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Obratia", "Stanza");
        }

        return RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
            ? "/Library/Application Support/net.obratia.stanza"
            : "/var/lib/net.obratia.stanza";
    }
}

/// <summary>
/// The settings files that AppSettingsWriter writes; the host loads them as configuration sources.
/// </summary>
public static class SettingsFiles
{
    public static string GeneralSettings => System.IO.Path.Combine(StanzaData.Path, "StanzaSettings.json");
    public static string GlimSettings => System.IO.Path.Combine(StanzaData.Path, "GlimSettings.json");
    public static string LocationsSettings => System.IO.Path.Combine(StanzaData.Path, "LocationsSettings.json");
    public static string SpellingSettings => System.IO.Path.Combine(StanzaData.Path, "SpellingSettings.json");

    public static IEnumerable<string> All => new[] { GeneralSettings, GlimSettings, LocationsSettings, SpellingSettings };
}
