/*
 * Reads and changes grouped settings: Tts keys, location aliases, user preferences, export
 * locations, fonts, global spellings, authentication and load balancing. Most changing members
 * return a settings object or array rather than a bare success value. Aliases and export locations
 * each pair a timestamp getter with a Synchronize method that takes a full list plus a timestamp.
 */
using Obratia.Glimpse.Locations.Aliases;
using Obratia.Stanza.Appsettings.Dto;
using Obratia.Stanza.Authentication;
using Obratia.Stanza.Settings;

namespace Obratia.Stanza.AppSettings;
public interface IStanzaSettingsWriter
{
	/// <summary>
	/// The four Tts updaters each take one string, and all of them return Settings.TtsSettings, so
	/// a caller can read the section back after any single change.
	/// </summary>
	Settings.TtsSettings UpdateTtsAccessKey(string accessKey);

	Settings.TtsSettings UpdateTtsSecretKey(string secretKey);

	Settings.TtsSettings UpdateTtsProjectId(string projectId);

	Settings.TtsSettings UpdateTtsHostName(string hostName);

	Alias[] GetAliases();

	AliasWrapper[] GetAliasesWrapped();

	Alias[] AddAlias(Alias newAlias);

	Alias[] EditAliasPartially(AliasDto aliasDto);

	Alias[] RemoveAlias(Guid aliasId);

	Alias[] EditAliasFully(Alias alias);

	DateTime GetLocationAliasesTimestamp();

	/// <summary>
	/// Takes a complete list and a timestamp of the same kind GetLocationAliasesTimestamp reads,
	/// and returns nothing, unlike the other alias members.
	/// </summary>
	void SynchronizeAliases(List<AliasWrapper> aliases, DateTime timestamp);

	UserPreferences UpdateTtsWarningThreshold(float warningThreshold);

	UserPreferences UpdateTtsErrorThreshold(float errorThreshold);

	UserPreferences UpdateTtsConfidenceInfoShow(bool isInfoShow);

	UserPreferences UpdatePreferredTimeFormat(string timeFormat);

	ExportLocation[] GetExportLocations();

	ExportLocation[] GetEncryptedExportLocations();

	ExportLocation[] AddExportLocation(ExportLocation newExportLocation);

	ExportLocation[] EditExportLocation(ExportLocation exportLocation);

	ExportLocation[] RemoveExportLocation(Guid exportLocationId);

	DateTime GetExportLocationsTimestamp();

	void SynchronizeExportLocations(List<ExportLocation> exportLocations, DateTime timestamp);

	string[] GetFonts();

	string[] GetGlobalSpellings(string language);

	/// <summary>
	/// Reading spellings for a language yields plain strings, but adding one returns Spellings
	/// objects.
	/// </summary>
	Spellings[] AddGlobalSpelling(string language, string word);

	AuthenticationSettings UpdateAuthentication(AuthenticationType type);

	LoadBalanceSettings EnableLoadBalancing(bool enable);

	LoadBalanceSettings ChangeNodeRole(LoadBalanceSettings.RoleType nodeRole);

	LoadBalanceSettings AddLoadBalanceWorkerNode(LoadBalanceSettings.Node newNode);

	LoadBalanceSettings UpdateLoadBalanceWorkerNode(LoadBalanceSettings.Node nodeToUpdate);

	LoadBalanceSettings UpdateLoadBalanceMainNode(LoadBalanceSettings.Node nodeToUpdate);

	LoadBalanceSettings UpdateLoadBalanceRedirectUri(string redirectUri);

	LoadBalanceSettings RemoveLoadBalanceWorkerNode(Guid nodeId);

	LoadBalanceSettings GetLoadBalanceSettings();

	AuthenticationType GetAuthenticationType();
}
