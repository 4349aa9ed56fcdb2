/*
 * Gives one caller at a time exclusive use of a TtmlWrapper. It does this through a one-slot
 * semaphore and a 10-second watchdog that force-releases a holder who keeps it too long. Callers
 * acquire, use Wrapper, then Dispose.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using Obratia.Stanza.Ttml;

namespace Obratia.Stanza.TtmlWrapperProvisioning;

public class ReleaseTimeoutException : Exception
{
	public ReleaseTimeoutException(string message) : base(message)
	{
	}
}

public sealed class TtmlWrapperAccessor : IDisposable
{
	private static readonly TimeSpan WaitTimeout = TimeSpan.FromSeconds(60);
	private static readonly TimeSpan ReleaseTimeout = TimeSpan.FromSeconds(10);

	/// <summary>
	/// A single slot: CurrentCount is 0 while a caller holds the wrapper.
	/// </summary>
	private readonly SemaphoreSlim _sem = new SemaphoreSlim(1, 1);
	private CancellationTokenSource _cts;

	public TtmlWrapper Wrapper { get; }

	private DateTime _lastAccessed;
	/// <summary>
	/// While held, this reports the current time, so a rented accessor never looks idle to the
	/// provider's expiry sweep.
	/// </summary>
	public DateTime LastAccessedTime => _sem.CurrentCount != 0 ? _lastAccessed : DateTime.Now;

	public TtmlWrapperAccessor(TtmlWrapper wrapper)
	{
		Wrapper = wrapper;
		_lastAccessed = DateTime.Now;
	}

	/// <summary>
	/// Waits up to 60 s and throws if the slot is not freed, then starts the watchdog.
	/// </summary>
	public void Acquire()
	{
		var gained = _sem.Wait(WaitTimeout);
		if (!gained)
		{
			throw new Exception("TtmlWrapperAccessor request timeout");
		}

		CheckIfReleased();
	}

	public async Task AcquireAsync()
	{
		var gained = await _sem.WaitAsync(WaitTimeout);
		if (!gained)
		{
			throw new Exception("TtmlWrapperAccessor request timeout");
		}

		CheckIfReleased();
	}

	/// <summary>
	/// A fresh token source is created on every acquire. Release cancels it, which skips the
	/// ContinueWith and stops the forced release.
	/// </summary>
	private void CheckIfReleased()
	{
		_lastAccessed = DateTime.Now;
		_cts = new CancellationTokenSource();
		Task.Delay(ReleaseTimeout, _cts.Token).ContinueWith(CheckIfReleased, _cts.Token);
	}

	/// <summary>
	/// The token is checked again because a release may land between the delay ending and this
	/// continuation running.
	/// </summary>
	private void CheckIfReleased(Task _)
	{
		if (_cts.Token.IsCancellationRequested)
		{
			return;
		}

		Log.Logger.Fatal("!!! A release timeout of TtmlWrapperAccessor exceeded. !!!\n" +
		                   "Are you performing a very long TtmlWrapper update of just forgot to release TtmlWrapperAccessor?\n" +
		                   "In first case before increasing ReleaseTimeout consider optimizing TtmlWrapper.");
		Release();
	}

	private void Release()
	{
		_cts.Cancel();
		_sem.Release();
		_lastAccessed = DateTime.Now;
	}

	/// <summary>
	/// If the watchdog already released the slot, the token is cancelled, and this throws instead
	/// of releasing the semaphore a second time.
	/// </summary>
	public void Dispose()
	{
		if (_cts.Token.IsCancellationRequested)
		{
			throw new ReleaseTimeoutException(
				$"!!! Usage of {nameof(TtmlWrapperAccessor)} exceeded release timeout ({ReleaseTimeout}). !!!\n" +
				"Are you performing a very long TtmlWrapper update?\n" +
				"In first case before increasing ReleaseTimeout consider optimizing TtmlWrapper.");
		}

		Release();
	}
}
