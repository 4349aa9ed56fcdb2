/*
 * Keeps one TtmlWrapperAccessor per programme id in a concurrent dictionary. It hands it out
 * already acquired, replaces it on update and drops entries idle for over an hour on every call.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Obratia.Stanza.Ttml;

namespace Obratia.Stanza.TtmlWrapperProvisioning;

public class TtmlWrapperProvider : ITtmlWrapperProvider
{
	private static TimeSpan WrapperExpirationTime = TimeSpan.FromHours(1);

	private readonly ConcurrentDictionary<Guid, TtmlWrapperAccessor> _ttmlWrappers = new ConcurrentDictionary<Guid, TtmlWrapperAccessor>();
	private readonly ILogger<ITtmlWrapperProvider> _logger;

	public TtmlWrapperProvider(ILogger<ITtmlWrapperProvider> logger)
	{
		_logger = logger;
	}

	private void CheckGuid(Guid programId)
	{
		if (programId == Guid.Empty)
		{
			throw new Exception("invalid program id");
		}
	}

	public TtmlWrapperAccessor RentTtmlWrapper(Guid programId, string ttml)
	{
		CheckGuid(programId);

		// The ttml argument only builds a new wrapper when the id is absent. An existing cached
		// wrapper is returned regardless of the text passed.
		var accessor = _ttmlWrappers.GetOrAdd(programId, (_,t) => new TtmlWrapperAccessor(new TtmlWrapper(t)), ttml);
		accessor.Acquire();

		// The sweep runs after acquiring, so the accessor just rented reports the current time and
		// survives it.
		RemoveOldWrappers();

		return accessor;
	}

	public async Task<TtmlWrapperAccessor> RentTtmlWrapperAsync(Guid programId, string ttml)
	{
		CheckGuid(programId);

		var accessor = _ttmlWrappers.GetOrAdd(programId, (_,t) => new TtmlWrapperAccessor(new TtmlWrapper(t)), ttml);
		await accessor.AcquireAsync();

		RemoveOldWrappers();

		return accessor;
	}

	public void UpdateTtmlWrapper(Guid programId, string ttml)
	{
		CheckGuid(programId);

		// Always installs a fresh accessor. Anyone still holding the old one keeps using that old
		// instance.
		_ttmlWrappers.AddOrUpdate(programId,
			(_,t) => new TtmlWrapperAccessor(new TtmlWrapper(t)),
			(_,_,t) => new TtmlWrapperAccessor(new TtmlWrapper(t)),
			ttml);

		RemoveOldWrappers();
	}

	private void RemoveOldWrappers()
	{
		// Example: an accessor last released 61 minutes ago exceeds the one-hour limit and is
		// removed. Removing while enumerating is allowed on ConcurrentDictionary.
		var outdatedWrappers = _ttmlWrappers.Where(w => DateTime.Now - w.Value.LastAccessedTime > WrapperExpirationTime);

		foreach (var wrapper in outdatedWrappers)
		{
			if (_ttmlWrappers.Remove(wrapper.Key, out var _))
			{
				_logger.LogDebug("Expired TtmlWrapper age={age} id={key}", DateTime.Now-wrapper.Value.LastAccessedTime, wrapper.Key);
			}
		}
	}
}
