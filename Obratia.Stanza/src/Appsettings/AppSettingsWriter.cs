/*
 * Persists settings as JSON across several files, routing each top-level setting key to the file
 * that holds it. Every read and update goes through one static FileJsonWriter and locks on it, so
 * all instances share that lock and no two operations interleave their reads and writes of a file.
 * Before each update the current file text is copied to a matching backup file. The value returned
 * by the update is then pushed to SettingsStates.
 */
using System.Collections.ObjectModel;
using System.Reactive.Subjects;
using Obratia.Stanza.AppSettingsMigrator;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Obratia.Stanza.AppSettings;

/// <summary>
/// Class responsible to write into the app settings file following an standard format
/// </summary>
public class AppSettingsWriter : IAppsettingsWriter, IDisposable
{

    //*****************************************************************************************************************
    //** This settings class has the responsibility to persist Stanza settings into the Json settings file
    //*****************************************************************************************************************

    private readonly Subject<object> _settingsStates = new();
    /// <summary>
    /// Observers receive each value returned by UpdateFile or UpdateKey on the calling thread,
    /// while the writer lock is still held.
    /// </summary>
    public ISubject<object> SettingsStates => _settingsStates;


    /// <summary>
    /// Null properties are left out of written JSON, and enums go through NewtonsoftConverters, so
    /// they are written as names.
    /// </summary>
    private static readonly JsonSerializerSettings JsonSerializerSettings = new()
    {
        Converters = NewtonsoftConverters.AllConverters,
        NullValueHandling = NullValueHandling.Ignore
    };

    /// <summary>
    /// Built from the same settings; FileJsonWriter uses it for single-key reads and writes.
    /// </summary>
    private static readonly JsonSerializer NoNullsStringEnums =
        JsonSerializer.CreateDefault(JsonSerializerSettings);

    private static string GetDefaultSettingsContent()
    {
        var json = JObject.Parse("{}");
        return json.ToString();
    }

    /// <summary>
    /// Static, so every instance works on and locks the same writer; a file that does not exist yet
    /// reads as an empty JSON object.
    /// </summary>
    private static readonly FileJsonWriter JsonWriter = new(
        JsonSerializerSettings,
        GetDefaultSettingsContent(),
        NoNullsStringEnums);

    /// <summary>
    /// Several keys share one file as separate top-level properties; a key absent here makes GetKey
    /// and UpdateKey throw KeyNotFoundException.
    /// </summary>
    private static readonly ReadOnlyDictionary<string, string> SettingsKeyFile =
        new(new Dictionary<string, string>
        {
            {$"{nameof(StanzaSettings.TtsCredentials)}", SettingsFiles.GeneralSettings},
            {$"{nameof(GlimSettings.FileBrowser)}", SettingsFiles.GlimSettings},
            {$"{nameof(GlimSettings.Cache)}", SettingsFiles.GlimSettings},

            {$"{nameof(LocationsSettings.LocationAliases)}", SettingsFiles.LocationsSettings},
            {$"{nameof(LocationsSettings.LocationAliasesTimestamp)}", SettingsFiles.LocationsSettings},

            {$"{nameof(StanzaSettings.UserPreferences)}", SettingsFiles.GeneralSettings},
            {$"{nameof(StanzaSettings.Export)}", SettingsFiles.GeneralSettings},
            {$"{nameof(StanzaSettings.Fonts)}", SettingsFiles.GeneralSettings},
            {$"{nameof(StanzaSettings.Authentication)}", SettingsFiles.GeneralSettings},
            {$"{nameof(StanzaSettings.LoadBalance)}", SettingsFiles.GeneralSettings},

            {$"{nameof(SpellingSettings.Spelling)}", SettingsFiles.SpellingSettings},


            {$"{nameof(StanzaSettings.ExportLocationsTimestamp)}", SettingsFiles.GeneralSettings},
            {$"{nameof(StanzaSettings.Workers)}", SettingsFiles.GeneralSettings},

            {$"{nameof(StanzaSettings.SpeechToText)}", SettingsFiles.GeneralSettings},

            {$"{nameof(StanzaSettings.Speechmatics)}", SettingsFiles.GeneralSettings},
        });

    private static string GetBackupFileName(string fileName) => $"{fileName}_BACKUP";

    /// <summary>
    /// One backup name per distinct file, for example X gets X_BACKUP; UpdateFile throws for a file
    /// not listed here.
    /// </summary>
    private static readonly ReadOnlyDictionary<string, string> FileBackup =
        new(SettingsKeyFile.Values
            .Distinct()
            .ToDictionary(file => file, GetBackupFileName));

    public T GetFile<T>(string file)
    {
        lock (JsonWriter)
        {
            return JsonWriter.GetFile<T>(file);
        }
    }

    public T GetKey<T>(string key, T keyDefault)
    {
        lock (JsonWriter)
        {
            return JsonWriter.GetKey<T>(SettingsKeyFile[key], key, keyDefault);
        }
    }

    public TR UpdateFile<T, TR>(string file, Func<T, TR> newValueFactory)
    {
        lock (JsonWriter)
        {
            var result = JsonWriter.UpdateFile(file, newValueFactory, FileBackup[file]);
            // Publishing inside the lock keeps notifications in the same order as the writes to
            // disk.
            _settingsStates.OnNext(result);
            return result;
        }
    }
    
    public TR UpdateKey<T, TR>(string key, Func<T, TR> newValueFactory, T keyDefault = default(T))
    {
        lock (JsonWriter)
        {
            var file = SettingsKeyFile[key];

            var result = JsonWriter.UpdateKey(file, key, newValueFactory, keyDefault, FileBackup[file]);
            _settingsStates.OnNext(result);
            return result;
        }
    }

    public void Dispose()
    {
        _settingsStates.Dispose();
    }
}
