/*
 * Keeps one TtmlWrapper per non-empty program id in a concurrent map, each behind an accessor that
 * lets one caller hold it at a time. Renting fetches or creates the accessor, waits up to 60
 * seconds for its one-slot semaphore, then starts a 10-second timer that releases the slot by
 * force unless the caller disposes first. Each rent or update then drops entries idle for over an
 * hour; a held wrapper reports the current time, so it is never dropped.
 */
using System.Collections.Concurrent;
using Obratia.Stanza.Ttml;

namespace Obratia.Stanza.TtmlWrapperProvisioning;

public class ReleaseTimeoutException : Exception
{
	public ReleaseTimeoutException(string message) : base(message) { }
}

public sealed class TtmlWrapperAccessor : IDisposable
{
	public DateTime LastAccessedTime
	{
		get {
			// Don't update LastAccessedTime while TtmlWrapper is rented (or a request to rent its ownership is in progress) 
			if (_sem.CurrentCount != 0)
			{
				return _lastAccessed;
			}
			else
			{
				return DateTime.Now;
			}
		}
	}

	private static readonly TimeSpan WaitTimeout = TimeSpan.FromSeconds(60);
	private static readonly TimeSpan ReleaseTimeout = TimeSpan.FromSeconds(10);
	private readonly SemaphoreSlim _sem = new(1, 1);
	
	private CancellationTokenSource? _cts;
	private DateTime _lastAccessed;

	public TtmlWrapperAccessor(TtmlWrapper wrapper)
	{
		Wrapper = wrapper;
		_lastAccessed = DateTime.Now;
	}

	public TtmlWrapper Wrapper { get; }

	public void Acquire()
	{
		if (!_sem.Wait(WaitTimeout))
		{
			throw new Exception("TtmlWrapperAccessor request timeout");
		}

		CheckIfReleased();
	}

	public async Task AcquireAsync()
	{
		var acquired = await _sem.WaitAsync(WaitTimeout);
		if (!acquired)
		{
			throw new Exception("TtmlWrapperAccessor request timeout");
		}

		CheckIfReleased();
	}

	private void CheckIfReleased()
	{
		_lastAccessed = DateTime.Now;

		// A fresh token per acquisition ties the timer to this hold only.
		_cts = new CancellationTokenSource();
		Task.Delay(ReleaseTimeout, _cts.Token).ContinueWith(CheckIfReleased, _cts.Token);
	}

	/// <summary>
	/// Runs when the delay ends; the token is checked again because Dispose may cancel it after the
	/// continuation was already scheduled.
	/// </summary>
	private void CheckIfReleased(Task _)
	{
		if (_cts!.Token.IsCancellationRequested)
		{
			return;
		}

		Serilog.Log.Logger.Fatal("!!! A release timeout of TtmlWrapperAccessor exceeded. !!!\n"
			+ "Are you performing a very long TtmlWrapper update of just forgot to release TtmlWrapperAccessor?\n"
			+ "In first case before increasing ReleaseTimeout consider optimizing TtmlWrapper.");
		Release();
	}

	private void Release()
	{
		// Cancelling first stops a pending timer and lets Dispose see that a forced release
		// already happened.
		_cts!.Cancel();
		_sem.Release();

		_lastAccessed = DateTime.Now;
	}

	/// <summary>
	/// Each acquisition must be released once: after a forced release the slot is free, so
	/// releasing again here would exceed the semaphore's maximum of 1.
	/// </summary>
	public void Dispose()
	{
		// Checking if cancellation is requested ensures our promise to not release TtmlWrapper externally so the next thread can rent it immediatelly
		if (_cts!.Token.IsCancellationRequested)
		{
			throw new ReleaseTimeoutException($"!!! Usage of {nameof(TtmlWrapperAccessor)} exceeded release timeout ({ReleaseTimeout}). !!!\n"
				+ "Are you performing a very long TtmlWrapper update?\n"
				+ "In first case before increasing ReleaseTimeout consider optimizing TtmlWrapper.");
		}
		Release();
	}
}

public class TtmlWrapperProvider : ITtmlWrapperProvider
{
	private static TimeSpan WrapperExpirationTime = TimeSpan.FromHours(1);
	
	private readonly ConcurrentDictionary<Guid, TtmlWrapperAccessor> _ttmlWrappers = new();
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
		// The ttml argument is used only when the id is absent; an existing wrapper keeps its
		// current content.
		var accessor = _ttmlWrappers.GetOrAdd(programId, (_, t) => new(new(t)), ttml);

		accessor.Acquire();
		RemoveOldWrappers();

		return accessor;
	}

	public async Task<TtmlWrapperAccessor> RentTtmlWrapperAsync(Guid programId, string ttml)
	{
		CheckGuid(programId);
		var accessor = _ttmlWrappers.GetOrAdd(programId, (_, t) => new(new(t)), ttml);

		await accessor.AcquireAsync();
		RemoveOldWrappers();

		return accessor;
	}

	public void UpdateTtmlWrapper(Guid programId, string ttml)
	{
		CheckGuid(programId);
		// Always installs a new accessor, so later renters get the new wrapper while a caller
		// holding the old one keeps it.
		_ttmlWrappers.AddOrUpdate(programId, (_, t) => new(new(t)), (_, _, t) => new(new(t)), ttml);
		RemoveOldWrappers();
	}

	private void RemoveOldWrappers()
	{
		// An entry last accessed 61 minutes ago gives an age over one hour and is removed.
		var oldWrappers = _ttmlWrappers.Where(w => DateTime.Now - w.Value.LastAccessedTime > WrapperExpirationTime);
		foreach (var wrapper in oldWrappers)
		{
			// Logs only when this call did the removal, since another thread may remove the same
			// key first.
			if (_ttmlWrappers.Remove(wrapper.Key, out _))
			{
				_logger.LogDebug("Expired TtmlWrapper age={age} id={key}", DateTime.Now - wrapper.Value.LastAccessedTime, wrapper.Key);
			}
		}
	}
}
