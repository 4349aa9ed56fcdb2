/*
 * Reads and changes named sections of the application settings through an injected
 * IAppsettingsWriter, with typed operations for TTS credentials, user preferences, location
 * aliases, export locations, spellings, authentication and load balancing. Each change is a
 * function handed to UpdateKey: it receives the section's current value, or a section-specific
 * default, and returns the replacement, and the public method returns whatever UpdateKey returns.
 * Alias and export-location changes also stamp a companion timestamp key with the current UTC
 * time. The Get...Timestamp methods read that key, and the Synchronize... methods overwrite both
 * the section and its timestamp with supplied values. Export-location credentials are encrypted on
 * add and edit, and only GetExportLocations decrypts them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obratia.Glimpse.Locations.Aliases;
using Obratia.Stanza.Appsettings.Dto;
using Obratia.Stanza.Authentication;
using Obratia.Stanza.Settings;
namespace Obratia.Stanza.AppSettings;

/// <summary>
/// Every public method either reads one key or rewrites one key, plus a timestamp key for aliases
/// and export locations; no settings values are cached in this class.
/// </summary>
public class StanzaSettingsWriter : IStanzaSettingsWriter
{
    /// <summary>
    /// Does all reading and writing of settings keys; this class only decides which key, which
    /// fallback value and which transformation to use.
    /// </summary>
    private readonly IAppsettingsWriter _appsettingsWriter;

    public StanzaSettingsWriter(IAppsettingsWriter appsettingsWriter)
    {
        _appsettingsWriter = appsettingsWriter;
    }

    private T UpdateFile<T>(string file, Func<T, T> newValueFactory)
    {
        return _appsettingsWriter.UpdateFile(file, newValueFactory);
    }

    /// <summary>
    /// Passes the section key, the transformation and the fallback value straight to the writer;
    /// the typed Update... helpers below differ only in these three arguments.
    /// </summary>
    private T UpdateKey<T>(string key, Func<T, T> update, T defaultT)
    {
        return _appsettingsWriter.UpdateKey(key, update, defaultT);
    }

    private TtsSettings UpdateTtsSettings(Func<TtsSettings, TtsSettings> update)
    {
        // The key is "TtsCredentials" even though the stored type is TtsSettings, so renaming
        // either side would break the mapping to existing settings.
        return UpdateKey("TtsCredentials", update, TtsSettings.Default());
    }

    private T UpdateLocationAliasesWrappers<T>(Func<T, T> update, T defaultT) where T : IEnumerable<AliasWrapper>
    {
        // The alias section is written first and the timestamp second, so after a change
        // GetLocationAliasesTimestamp reports when the aliases were last modified.
        var result = _appsettingsWriter.UpdateKey("LocationAliases", update, defaultT);
        // The previous timestamp is ignored; the new value is always the current UTC time.
        _appsettingsWriter.UpdateKey<DateTime?, DateTime?>("LocationAliasesTimestamp", _ => DateTime.UtcNow, null);
        return result;
    }
    
    private UserPreferences UpdateTtsConfidence(Func<UserPreferences, UserPreferences> update)
    {
        // Covers the whole UserPreferences section, not only the confidence values;
        // UpdatePreferredTimeFormat goes through here too.
        return UpdateKey("UserPreferences", update, UserPreferences.Default());
    }

    private ExportLocation[] UpdateExportLocations(Func<ExportLocation[], ExportLocation[]> update)
    {
        var result = UpdateKey("Export", update, Array.Empty<ExportLocation>());
        // Same timestamp rule as for aliases: the export section is written first, then its
        // timestamp is set to the current UTC time.
        _appsettingsWriter.UpdateKey<DateTime?, DateTime?>("ExportLocationsTimestamp", _ => DateTime.UtcNow, null);
        return result;
    }

    private LoadBalanceSettings UpdateLoadBalanceSettings(Func<LoadBalanceSettings, LoadBalanceSettings> update)
    {
        return UpdateKey("LoadBalance", update, LoadBalanceSettings.Default());
    }

    private Spellings[] UpdateSpellings(Func<Spellings[], Spellings[]> update)
    {
        return UpdateKey("Spelling", update, Array.Empty<Spellings>());
    }

    private AuthenticationSettings UpdateAuthenticationType(Func<AuthenticationSettings, AuthenticationSettings> update)
    {
        return UpdateKey("Authentication", update, AuthenticationSettings.Default());
    }

    private Alias[] UpdateLocationAliases(Func<Alias[], Alias[]> update)
    {
        // Aliases are stored as AliasWrapper objects, so this unwraps them for the caller's
        // function and wraps its result before storage.
        var result = UpdateLocationAliasesWrappers(
            (AliasWrapper[] aliasWrappers) =>
            {
                var aliases = Array.ConvertAll(aliasWrappers, AliasWrapper.Unwrap);
                var newAliases = update.Invoke(aliases);
                return Array.ConvertAll(newAliases, Alias.Wrap);
            }
            , Array.Empty<AliasWrapper>());

        // The stored wrappers are unwrapped again so callers of AddAlias, EditAlias... and
        // RemoveAlias get Alias objects.
        var unwrapped = Array.ConvertAll(result, AliasWrapper.Unwrap);
        return unwrapped;
    }

    public TtsSettings UpdateTtsAccessKey(string accessKey)
    {
        return UpdateTtsSettings(
            (credentials) =>
            {
                // The TtsSettings instance is changed in place and returned, so the other
                // credential fields keep their stored values.
                credentials.LegacyAccessKey = accessKey;
                return credentials;
            });
    }

    public TtsSettings UpdateTtsSecretKey(string secretKey)
    {
        return UpdateTtsSettings(
            (credentials) =>
            {
                credentials.LegacySecretKey = secretKey;
                return credentials;
            });
    }

    public TtsSettings UpdateTtsProjectId(string projectId)
    {
        return UpdateTtsSettings(
            (credentials) =>
            {
                credentials.ProjectId = projectId;
                return credentials;
            });
    }

    public TtsSettings UpdateTtsHostName(string hostName)
    {
        return UpdateTtsSettings(
            (credentials) =>
            {
                credentials.HostName = hostName;
                return credentials;
            });
    }

    public Alias[] GetAliases()
    {
        // A read only: the alias timestamp is not touched.
        var result = _appsettingsWriter.GetKey<AliasWrapper[]>("LocationAliases", Array.Empty<AliasWrapper>());
        var unwrapped = Array.ConvertAll(result, AliasWrapper.Unwrap);
        return unwrapped;
    }

    public AliasWrapper[] GetAliasesWrapped()
    {
        return _appsettingsWriter.GetKey<AliasWrapper[]>("LocationAliases", Array.Empty<AliasWrapper>());
    }

    public Alias[] AddAlias(Alias newAlias)
    {
        return UpdateLocationAliases(
            (aliases) =>
            {
                // Names must be unique by exact equality. Because nameof(newAlias.Name) evaluates
                // to "Name", a duplicate produces the message "Name is taken."
                if (Array.Exists(aliases, alias => alias.Name == newAlias.Name))
                {
                    throw new Exception($"{nameof(newAlias.Name)}" + " is taken.");
                }
                aliases = aliases.Append(newAlias).ToArray();
                return aliases;
            });
    }

    public Alias[] EditAliasPartially(AliasDto aliasDto)
    {
        return UpdateLocationAliases(
            (aliases) =>
            {
                // Looks up the alias by Id; a missing Id throws, and the message includes the
                // requested Id.
                var als = aliases.FirstOrDefault(als => als.Id == aliasDto.Id);
                if (als == null)
                    throw new Exception($"Alias with {nameof(aliasDto.Id)} = '{aliasDto.Id}' not found.");
                // The matching alias is changed in place, so it keeps its position in the array.
                AliasDto.UpdateAliasFromAliasDto(als, aliasDto);
                return aliases;
            });
    }

    public Alias[] RemoveAlias(Guid aliasId)
    {
        return UpdateLocationAliases(
            (aliases) =>
            {
                // An Id that matches nothing leaves the array as it was, but the section is still
                // rewritten and the timestamp still advances.
                return aliases.Where((alias) => alias.Id != aliasId).ToArray();
            });
    }

    public Alias[] EditAliasFully(Alias alias)
    {
        return UpdateLocationAliases(
            (aliases) =>
            {
                // Works as an upsert: the old entry is dropped and the new one appended, so the
                // edited alias moves to the end. For example, editing B in [A, B, C] gives [A, C,
                // B']. An unknown Id simply adds the alias.
                return aliases.Where(als => als.Id != alias.Id).Append(alias).ToArray();
            });
    }

    public DateTime GetLocationAliasesTimestamp()
    {
        // Returns DateTime.MinValue when the timestamp key is absent.
        var result = _appsettingsWriter.GetKey<DateTime>("LocationAliasesTimestamp", DateTime.MinValue);
        return result;
    }

    public void SynchronizeAliases(List<AliasWrapper> aliases, DateTime timestamp)
    {
        // Replaces the whole alias section with the supplied list, whatever is stored.
        _appsettingsWriter.UpdateKey("LocationAliases", (AliasWrapper[] _) => aliases, Array.Empty<AliasWrapper>());
        // Stores the supplied timestamp rather than the current time, so the local timestamp
        // matches the source of the synchronized data.
        _appsettingsWriter.UpdateKey("LocationAliasesTimestamp", (DateTime _) => timestamp, default(DateTime));
    }

    public UserPreferences UpdateTtsWarningThreshold(float warningThreshold)
    {
        return UpdateTtsConfidence(
            preferences =>
            {
                preferences.TtsConfidenceWarningThreshold = warningThreshold;
                return preferences;
            });
    }

    public UserPreferences UpdateTtsErrorThreshold(float errorThreshold)
    {
        return UpdateTtsConfidence(
            preferences =>
            {
                preferences.TtsConfidenceErrorThreshold = errorThreshold;
                return preferences;
            });
    }

    public UserPreferences UpdateTtsConfidenceInfoShow(bool isInfoShow)
    {
        return UpdateTtsConfidence(
            preferences =>
            {
                preferences.TtsConfidenceInfoShow = isInfoShow;
                return preferences;
            });

    }

    public UserPreferences UpdatePreferredTimeFormat(string timeFormat)
    {
        return UpdateTtsConfidence(
            preferences =>
            {
                preferences.TimeFormat = timeFormat;
                return preferences;
            });
    }

    public ExportLocation[] GetExportLocations()
    {
        // Decrypts the stored username and password of each location and overwrites the properties
        // of the loaded objects before returning them.
        return _appsettingsWriter.GetKey("Export", Array.Empty<ExportLocation>())
            .Select(location =>
            {
                var (username, password) = GetDecryptedCredentials(location.Username, location.Password);
                location.Username = username;
                location.Password = password;
                return location;
            }).ToArray();
    }

    public ExportLocation[] GetEncryptedExportLocations()
    {
        // Returns the credentials exactly as stored, still encrypted.
        return _appsettingsWriter.GetKey("Export", Array.Empty<ExportLocation>()).ToArray();
    }

    public ExportLocation[] AddExportLocation(ExportLocation newExportLocation)
    {

        return UpdateExportLocations(
            (exportLocations) =>
            {
                // Encrypts the caller's object in place, so after the call the passed-in
                // ExportLocation holds ciphertext.
                var (username, password) = GetEncryptedCredentials(newExportLocation.Username, newExportLocation.Password);
                newExportLocation.Username = username;
                newExportLocation.Password = password;
                exportLocations = exportLocations.Append(newExportLocation).ToArray();
                return exportLocations;
            });
    }

    public ExportLocation[] EditExportLocation(ExportLocation exportLocation)
    {
        return UpdateExportLocations(
            (exportLocations) =>
            {
                // Single throws if no stored location, or more than one, has this Id.
                var current = exportLocations.Single(location => location.Id == exportLocation.Id);
                // The stored credentials are decrypted so they can be compared with the incoming
                // plaintext values.
                var (currentExportLocationUsername, currentExportLocationPassword) = GetDecryptedCredentials(current.Username, current.Password);
                var (exportLocationUsername, exportLocationPassword) = GetEncryptedCredentials(exportLocation.Username, exportLocation.Password);
                // An unchanged value keeps the stored ciphertext. For example, if the stored
                // username decrypts to "bob" and "bob" is submitted, current.Username is kept as
                // is; if "alice" is submitted, Encrypt("alice") is stored.
                exportLocation.Username = currentExportLocationUsername == exportLocation.Username ? current.Username : exportLocationUsername;
                exportLocation.Password = currentExportLocationPassword == exportLocation.Password ? current.Password : exportLocationPassword;
                // As with aliases, the edited location is moved to the end of the array.
                return exportLocations.Where(location => location.Id != exportLocation.Id).Append(exportLocation).ToArray();
            });
    }

    public ExportLocation[] RemoveExportLocation(Guid exportLocationId)
    {
        return UpdateExportLocations(
            (exportLocations) =>
            {
                return exportLocations.Where(exportLocation => exportLocation.Id != exportLocationId).ToArray();
            });
    }

    public DateTime GetExportLocationsTimestamp()
    {
        var timestamp = _appsettingsWriter.GetKey<DateTime>("ExportLocationsTimestamp", DateTime.MinValue);
        return timestamp;
    }

    public void SynchronizeExportLocations(List<ExportLocation> exportLocations, DateTime timestamp)
    {
        // The entries are stored exactly as given, without the encryption step used by
        // AddExportLocation and EditExportLocation.
        _appsettingsWriter.UpdateKey("Export", (_) => exportLocations, Array.Empty<ExportLocation>());
        _appsettingsWriter.UpdateKey("ExportLocationsTimestamp", (_) => timestamp, default(DateTime));
    }

    public string[] GetFonts()
    {
        // Returns an empty array when no "Fonts" key exists.
        return _appsettingsWriter.GetKey("Fonts", Array.Empty<string>());
    }

    public string[] GetGlobalSpellings(string language)
    {
        var unparsed = _appsettingsWriter.GetKey("Spelling", Array.Empty<Spellings>());
        // Language match is exact. An unknown language yields an empty array, and a found list is
        // copied so callers cannot change the stored Allow collection.
        return unparsed
            .FirstOrDefault(s => s.Language == language)
            ?.Allow.ToArray()
            ?? Array.Empty<string>();
    }

    public Spellings[] AddGlobalSpelling(string language, string word)
    {
        return UpdateSpellings((spellings) =>
        {
            // For a known language the word is added only if missing, and the same array is
            // returned with that entry changed in place.
            var found = spellings.FirstOrDefault(s => s.Language == language);
            if (found != null)
            {
                if (!found.Allow.Contains(word))
                {
                    found.Allow.Add(word);
                }
                return spellings;
            }

            // For a new language, an entry is appended. For example, [en:{colour}] plus ("de",
            // "Strasse") becomes [en:{colour}, de:{Strasse}].
            var list = new List<Spellings>(spellings);
            var newSpell = new Spellings(language);
            newSpell.Allow.Add(word);
            list.Add(newSpell);

            return list.ToArray();
        });
    }

    public AuthenticationSettings UpdateAuthentication(AuthenticationType type)
    {
        return UpdateAuthenticationType(
            (authSettings) =>
            {
                authSettings.Type = type;
                return authSettings;
            });
    }

    public LoadBalanceSettings EnableLoadBalancing(bool enable)
    {
        return UpdateLoadBalanceSettings(
            (loadBalanceSettings) =>
            {
                loadBalanceSettings.Enabled = enable;
                return loadBalanceSettings;
            });
    }

    public LoadBalanceSettings ChangeNodeRole(LoadBalanceSettings.RoleType nodeRole)
    {
        return UpdateLoadBalanceSettings(
            (loadBalanceSettings) =>
            {
                loadBalanceSettings.Role = nodeRole;
                return loadBalanceSettings;
            });
    }

    public LoadBalanceSettings AddLoadBalanceWorkerNode(LoadBalanceSettings.Node newNode)
    {
        return UpdateLoadBalanceSettings(
            (loadBalanceSettings) =>
            {
                // No duplicate check is made, so adding a node with an existing Id gives two
                // entries with that Id.
                loadBalanceSettings.WorkersNodes.Add(newNode);
                return loadBalanceSettings;
            });
    }

    public LoadBalanceSettings UpdateLoadBalanceWorkerNode(LoadBalanceSettings.Node nodeToUpdate)
    {
        return UpdateLoadBalanceSettings(
            (loadBalanceSettings) =>
            {
                // Upsert by Id: the old node is removed and the new one appended, so it ends up
                // last in WorkersNodes.
                loadBalanceSettings.WorkersNodes = (loadBalanceSettings.WorkersNodes
                    .Where(node => node.Id != nodeToUpdate.Id)
                    .Append(nodeToUpdate)).ToList();
                return loadBalanceSettings;
            });
    }

    public LoadBalanceSettings RemoveLoadBalanceWorkerNode(Guid nodeId)
    {
        return UpdateLoadBalanceSettings(
            (loadBalanceSettings) =>
            {
                // An unknown Id leaves the list unchanged, but the list is still replaced by a
                // filtered copy.
                loadBalanceSettings.WorkersNodes = (loadBalanceSettings.WorkersNodes.Where(node => node.Id != nodeId)).ToList();
                return loadBalanceSettings;
            });
    }

    public LoadBalanceSettings UpdateLoadBalanceMainNode(LoadBalanceSettings.Node nodeToUpdate)
    {
        return UpdateLoadBalanceSettings(
            (loadBalanceSettings) =>
            {
                // Replaces the whole main node object rather than merging its fields.
                loadBalanceSettings.MainNode = nodeToUpdate;
                return loadBalanceSettings;
            });
    }

    public LoadBalanceSettings UpdateLoadBalanceRedirectUri(string redirectUri)
    {
        return UpdateLoadBalanceSettings(
            (loadBalanceSettings) =>
            {
                loadBalanceSettings.RedirectUri = redirectUri;
                return loadBalanceSettings;
            });
    }

    public LoadBalanceSettings GetLoadBalanceSettings()
    {
        // Falls back to LoadBalanceSettings.Default() when the section is absent.
        return _appsettingsWriter.GetKey("LoadBalance", LoadBalanceSettings.Default());
    }

    public AuthenticationType GetAuthenticationType()
    {
        // The fallback here is new AuthenticationSettings(), while UpdateAuthenticationType uses
        // AuthenticationSettings.Default().
        var authSettings = _appsettingsWriter.GetKey("Authentication", new AuthenticationSettings());
        return authSettings.Type;
    }

    private static (string username, string password) GetEncryptedCredentials(string username, string password)
    {
        // Applies Encryption.Encrypt to both values; used when adding and editing export
        // locations.
        return (Encryption.Encrypt(username), Encryption.Encrypt(password));
    }

    private static (string username, string password) GetDecryptedCredentials(string username, string password)
    {
        // The inverse of GetEncryptedCredentials; used when reading and when comparing in
        // EditExportLocation.
        return (Encryption.Decrypt(username), Encryption.Decrypt(password));
    }
}
