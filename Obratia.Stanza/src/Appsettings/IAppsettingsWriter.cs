using Microsoft.Extensions.Primitives;

using System.Reactive.Subjects;

namespace Obratia.Stanza.AppSettings;

/// <summary>
/// Provider for reading appsettings.json and user-appsettings.json
/// </summary>
public interface IAppsettingsWriter
{
	T GetFile<T>(string file);

	T GetKey<T>(string key, T keyDefault);

	/// <summary>
	/// Method for save recieved property from <paramref name="newValueFactory"/> to user-appsettings in <paramref name="file"/>
	/// </summary>
	/// <typeparam name="T">Type of recieved prop from user-appsettings</typeparam>
	/// <typeparam name="TR">Type of property which function return</typeparam>
	/// <param name="file">File where func will read and save value</param>
	/// <param name="newValueFactory">Function which must return new value of changing properties </param>
	/// <returns><typeparamref name="TR"/> - returns result of <paramref name="newValueFactory"/></returns>
	TR UpdateFile<T, TR>(string file, Func<T, TR> newValueFactory);

	/// <summary>
	/// Method for save recieved property from <paramref name="newValueFactory"/> to user-appsettings in <paramref name="file"/>
	/// </summary>
	/// <typeparam name="T">Type of recieved prop from user-appsettings</typeparam>
	/// <typeparam name="TR">Type of property which function return</typeparam>
	/// <param name="key">Property key</param>
	/// <param name="newValueFactory">Function which must return new value of changing properties </param>
	/// <param name="keyDefault">Value of reading prop if prop not exist</param>
	/// <returns><typeparamref name="TR"/> - returns result of <paramref name="newValueFactory"/></returns>
	TR UpdateKey<T, TR>(string key, Func<T, TR> newValueFactory, T keyDefault = default);
    ISubject<object> SettingsStates { get; }
}
