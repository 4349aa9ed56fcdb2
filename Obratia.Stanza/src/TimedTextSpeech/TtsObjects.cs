/*
 * Signs in to a text-to-speech service, lists its projects and keeps the chosen keys and project
 * id in settings. Keys come from an auth_credentials POST and are stored through
 * ITtsSettingsManager. Later project listings fall back to the stored legacy keys and host from
 * the options monitor when called without arguments.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Obratia.Stanza.Converters;
using Obratia.Stanza.Settings;
using Obratia.Stanza.Settings.Managers;
using Microsoft.Extensions.Options;


namespace Obratia.Stanza.TimedTextSpeech
{
	/// <summary>
	/// Provides operations related to TTS (Text-to-Speech) functionalities.
	/// </summary>
	public class TimedTextSpeechOperations : ITimedTextSpeechOperations
	{
		private readonly IOptionsMonitor<TtsSettings> _ttsSettings;
		private readonly ITtsSettingsManager _settingsManager;
		private readonly HttpClient _httpClient;

		/// <summary>
		/// Initializes a new instance of the <see cref="TimedTextSpeechOperations"/> class.
		/// </summary>
		/// <param name="ttsSettings">The TTS settings.</param>
		/// <param name="settingsManager">The settings manager.</param>
		public TimedTextSpeechOperations(IOptionsMonitor<TtsSettings> ttsSettings, ITtsSettingsManager settingsManager)
		{
			this._ttsSettings = ttsSettings;
			this._settingsManager = settingsManager;
			// One HttpClient per instance, reused by every request it makes.
			this._httpClient = new HttpClient();
		}

		/// <summary>
		/// Logs in to TTS with the specified credentials and retrieves a TTS project.
		/// </summary>
		/// <param name="username">The username.</param>
		/// <param name="password">The password.</param>
		/// <param name="hostName">The hostname of the TTS service.</param>
		/// <returns>An asynchronous operation that returns the TTS project.</returns>
		public async Task<IEnumerable<TtsProject>> LoginAndGetTtsProjects(string username, string password, string hostName)
		{
			var keys = await GetTtsKeys(username, password, string.IsNullOrEmpty(hostName) ? _ttsSettings.CurrentValue.HostName : hostName);

			// Failed logins come back as a default TtsKeys with null keys, which lands here and
			// yields an empty list.
			if (string.IsNullOrEmpty(keys.AccessKey) || string.IsNullOrEmpty(keys.SecretKey))
			{
				return [];
			}

			var project = await GetTtsProjects(keys.AccessKey, keys.SecretKey, hostName);

			return project;
		}

		/// <summary>
		/// Gets the TTS projects.
		/// </summary>
		/// <returns>An asynchronous operation that returns the TTS projects.</returns>
		public async Task<IEnumerable<TtsProject>> GetTtsProjects(string accessKey = "", string secretKey = "", string hostName = "")
		{
			// Each empty argument is replaced by its configured counterpart, so a call with no
			// arguments uses the stored login.
			var buildSignature = TtsClient.SignatureBuilder(
				string.IsNullOrEmpty(accessKey ) ? _ttsSettings.CurrentValue.LegacyAccessKey : accessKey,
				string.IsNullOrEmpty(secretKey) ? _ttsSettings.CurrentValue.LegacySecretKey : secretKey,
				string.IsNullOrEmpty(hostName) ? _ttsSettings.CurrentValue.HostName : hostName,
				"tts/v1.0");

			// The builder's result is used as the host-and-path part of the URL, so it must not
			// include a scheme.
			var resource = new Uri("https://" + buildSignature("GET", "/projects"));
			// EnsureSuccessStatusCode throws HttpRequestException on any non-2xx reply.
			var response = await _httpClient.GetAsync(resource);
			response.EnsureSuccessStatusCode();

			var res = await response.Content.ReadAsStringAsync();
			// The project array sits under a top-level "projects" property, and GetProperty throws
			// KeyNotFoundException if it is missing.
			using var doc = JsonDocument.Parse(res);
			var projectsElement = doc.RootElement.GetProperty("projects");
			return JsonSerializer.Deserialize<List<TtsProject>>(projectsElement);
		}

		/// <summary>
		/// Saves the current TTS project ID.
		/// </summary>
		/// <param name="projectId">The project ID.</param>
		public void SaveTtsProjectId(string projectId)
		{
			// An empty id is rejected as well as null, both with ArgumentNullException.
			if (string.IsNullOrEmpty(projectId))
			{
				throw new ArgumentNullException(nameof(projectId));
			}

			_settingsManager.UpdateTtsProjectId(projectId);
		}

		/// <summary>
		/// Gets the current TTS project ID.
		/// </summary>
		/// <returns>The current TTS project ID.</returns>
		public string GetCurrentTtsProject()
		{
			return _ttsSettings?.CurrentValue?.ProjectId;
		}

		/// <summary>
		/// Checks if a user is logged in to TTS.
		/// </summary>
		/// <returns><c>true</c> if a user is logged in; otherwise, <c>false</c>.</returns>
		public bool IsUserLogged()
		{
			// Logged in means both stored legacy keys are non-empty. No request to the service is
			// made.
			return !string.IsNullOrEmpty(_ttsSettings.CurrentValue.LegacyAccessKey) && !string.IsNullOrEmpty(_ttsSettings.CurrentValue.LegacySecretKey);
		}

		/// <summary>
		/// Logs in to TTS with the specified credentials.
		/// </summary>
		/// <param name="username">The username.</param>
		/// <param name="password">The password.</param>
		/// <returns>An asynchronous operation that returns the task.</returns>
		public async Task<bool> TtsLogin(string username, string password)
		{
			var keys = await GetTtsKeys(username, password, _ttsSettings.CurrentValue.HostName);

			if (string.IsNullOrEmpty(keys.AccessKey) || string.IsNullOrEmpty(keys.SecretKey))
			{
				return false;
			}

			// The keys are written through the settings manager, and the options monitor only sees
			// them after its change notification.
			_settingsManager.UpdateTtsAccessKey(keys.AccessKey);
			_settingsManager.UpdateTtsSecretKey(keys.SecretKey);

			// Waiting for OnChange means that when this returns true, CurrentValue already holds
			// the new keys. The wait has no timeout and completes only on a change notification.
			// Disposing the registration stops later changes from calling SetResult.
			var isTtsSettingsUpdated = new TaskCompletionSource();
			using (_ttsSettings.OnChange(_ => isTtsSettingsUpdated.SetResult()))
			{
				await isTtsSettingsUpdated.Task;
			}

			return true;
		}

		private async Task<TtsKeys> GetTtsKeys(string username, string password, string hostName)
		{
			var url = new Uri($"https://" + hostName + "/tts/v1.0/auth_credentials");
			// The body serialises as {"email": ..., "password": ...} because ExpandoObject members
			// become JSON properties.
			dynamic body = new ExpandoObject();
			body.email = username;
			body.password = password;

			// The cast to object is needed because extension methods such as PostAsJsonAsync
			// cannot be bound with a dynamic argument.
			var response = await _httpClient.PostAsJsonAsync(url, (object)body);

			if (!response.IsSuccessStatusCode)
			{
				// Returns a default TtsKeys with null keys, which callers treat as a failed login.
				return default;
			}

			var result = await response.Content.ReadFromJsonAsync<TtsKeys>();

			return result;
		}

		/// <summary>
		/// Logs out the current user from TTS.
		/// </summary>
		public void TtsLogout()
		{
			_settingsManager.TtsLogout();
		}

	}

	/// <summary>
	/// JSON names are snake_case, matching the auth_credentials reply.
	/// </summary>
	public struct TtsKeys
	{
		[JsonPropertyName("secret_key")]
		public string SecretKey { get; set; }

		[JsonPropertyName("access_key")]
		public string AccessKey { get; set; }
	}
	public struct TtsProject
	{
		[JsonPropertyName("id")]
		public string Id { get; set; }
		[JsonPropertyName("name")]
		public string Name { get; set; }
		[JsonPropertyName("status")]
		public string Status { get; set; }
	}

}
