/*
 * Keeps the set of licensed client sessions in one state object that only a single reactive
 * pipeline changes. Each public call wraps its request in a changer holding a
 * TaskCompletionSource, pushes it into a synchronized subject and returns the task. Scan applies
 * the changers one at a time to the shared SessionState, and Select turns the state after each
 * step into a SessionStat summary. The constructor subscribes to that summary stream so the
 * pipeline stays connected and CurrentSummary stays current; Dispose tears both down.
 */
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Microsoft.Extensions.Logging;
using Obratia.Stanza.Licensing;

namespace Obratia.Stanza.Sessions;

public class SessionManager : ISessionManager, IDisposable
{
    private readonly ILogger<SessionManager> _logger;
    private readonly ILicenseProvider _licenseProvider;
    /// <summary>
    /// The synchronized wrapper serializes OnNext calls from concurrent callers and delivers them
    /// to subscribers on the task pool, so Scan never sees two changes at once.
    /// </summary>
    private readonly ISubject<SessionChanger?> _changes;
    private readonly IDisposable _currentSessionsSub;

    public IObservable<SessionStat> Sessions { get; }

    public SessionStat CurrentSummary { get; private set; }

    /// <summary>
    /// The raw subject behind _changes, kept so Dispose can dispose it.
    /// </summary>
    private readonly Subject<SessionChanger?> _changesSubject = new Subject<SessionChanger?>();

    public SessionManager(ILogger<SessionManager> logger, ILicenseProvider licenseProvider)
    {
        _logger = logger;
        _licenseProvider = licenseProvider;
        _changes = Subject.Synchronize(_changesSubject, TaskPoolScheduler.Default);
        // Waits up to one second so the seed state and the initial summary see a loaded license;
        // the returned value is ignored.
        licenseProvider.WaitForLicenseLoad(TimeSpan.FromMilliseconds(1000));

        Sessions = CreateSessionSummaries();
        // This subscription keeps the RefCount stream connected for the manager's lifetime, so the
        // Scan state survives between calls and changes are processed even with no other
        // subscriber.
        _currentSessionsSub = Sessions.Subscribe(summary => CurrentSummary = summary);
    }

    /// <summary>
    /// Publish with an initial value gives each new subscriber the latest summary at once. Before
    /// any change, that value is a zero-count summary with the license limit, or Empty without a
    /// valid license.
    /// </summary>
    private IObservable<SessionStat> CreateSessionSummaries()
    {
        // The seed SessionState is created once and mutated in place; each step returns the same
        // instance.
        return _changes.Scan(
                    // seed
                    new SessionState(_licenseProvider),
                    // changes by session changer according to incoming message
                    (currentState, sessionChanger) =>
                    {
                        ApplyChange(sessionChanger, currentState);
                        return currentState;
                    })
                // converting state to announced state 
                .Select(state =>
                {
                    // Entries stay in the dictionary while the license is invalid and appear in
                    // summaries again once it is valid.
                    if (!state.HasValidLicense)
                    {
                        return SessionStat.Empty;
                    }
                    
                    // The sessions are copied into a read-only list, so a published summary does
                    // not change when the dictionary is mutated later.
                    var activeSessions = state.CurrentSessions.Values
                        .Select(sessionCount => sessionCount).ToList().AsReadOnly();
                    return new SessionStat(activeSessions.Count, state.SessionLimit, activeSessions);
                }).Publish(_licenseProvider.HasValidLicense 
                    ? new SessionStat(0, _licenseProvider.SessionLimit, Array.Empty<Session>()) 
                    : SessionStat.Empty).RefCount();
    }

    /// <summary>
    /// A null changer, as sent by TryUpdateSessionLimit, or any unmatched type leaves the state
    /// untouched, but a new summary is still emitted with the license values read afresh.
    /// </summary>
    private static void ApplyChange(SessionChanger? sessionChanger, SessionState currentState)
    {
        switch (sessionChanger)
        {
            case SessionAdder adder:
                ApplySessionAdder(currentState, adder);
                break;
            case SessionRemover remover:
                ApplySessionRemover(currentState.CurrentSessions, remover);
                break;
            case ConnectionSessionRemover remover:
                ApplyConnectionSessionRemover(currentState.CurrentSessions, remover);
                break;
            case AdminSessionRemover remover:
                ApplyAdminSessionRemover(currentState.CurrentSessions, remover);
                break;
        }
    }

    private static void ApplySessionRemover(Dictionary<string, Session> currentSession, SessionRemover toRemove)
    {
        // Matching is on the exact full key; the task gets Success or Failure either way, so
        // callers are never left waiting.
        if (currentSession.ContainsKey(toRemove.SessionKey))
        {
            currentSession.Remove(toRemove.SessionKey);
            toRemove.Response.TrySetResult(new Success());
        }
        else
        {
            toRemove.Response.TrySetResult(new Failure("Cannot remove specified session"));
        }
    }

    private static void ApplyConnectionSessionRemover(Dictionary<string, Session> currentSession,
        ConnectionSessionRemover toRemove)
    {
        var sessionsToRemove = currentSession.Keys.Where(x => x.Contains(toRemove.SessionKey)).ToArray();
        toRemove.Response.TrySetResult(sessionsToRemove.Any() ? new Success() : new Failure("Cannot remove session"));
        foreach (var sessionKey in sessionsToRemove)
        {
            currentSession.Remove(sessionKey);
        }
    }

    private static void ApplyAdminSessionRemover(Dictionary<string, Session> currentSession,
        AdminSessionRemover toRemove)
    {
        // Matches sessions whose key contains the connection id and whose ProjectId equals the
        // given one.
        var sessionsToRemove = currentSession
            .Where(x => x.Key.Contains(toRemove.ConnectionId) && x.Value.ProjectId?.ToString() == toRemove.ProjectId)
            .Select(x => x.Key).ToArray();
        foreach (var sessionKey in sessionsToRemove)
        {
            currentSession.Remove(sessionKey);
        }
        
        toRemove.Response.TrySetResult(sessionsToRemove.Any() ? new Success() : new Failure("Cannot remove session"));
    }

    private static void ApplySessionAdder(SessionState currentState, SessionAdder toAdd)
    {
        var (session, response) = toAdd;
        var (currentSession, sessionLimit) = currentState;

        // if admin wants to open the same project without closing the app
        if (currentSession.Values.Any(x => x.ProjectId != null && toAdd.SessionKey.Contains(x.Ip)
                                           && toAdd.SessionKey.Contains(x.ProjectId.ToString())))
        {
            // Reached when some stored session's Ip and ProjectId both occur in the new key. The
            // caller gets Success, but the new session is not stored and the old one is not
            // replaced.
            response.TrySetResult(new Success());
            return;
        }

        // An existing key is always overwritten. A new key is accepted only below the limit: with
        // limit 2 and two sessions stored, a third distinct key gets "Limit reached".
        if (currentSession.TryGetValue(session.SessionKey, out _) || currentSession.Count < sessionLimit)
        {
            response.TrySetResult(new Success());
            currentSession[session.SessionKey] = session;
        }
        else
        {
            response.TrySetResult(new Failure("Limit reached"));
        }
    }

    /// <summary>
    /// Returns the last published snapshot, which does not yet include changes still queued on the
    /// task pool.
    /// </summary>
    public IEnumerable<Session> GetActiveSessions()
    {
        return CurrentSummary.ActiveSessions;
    }

    /// <summary>
    /// The task completes only after the pipeline applies the changer on the task pool, not inside
    /// this call.
    /// </summary>
    public Task<Result> AddSessionAsync(Session session)
    {
        _logger.LogTrace("Try to add session {sessionKey}", session.SessionKey);
        var changer = new SessionAdder(session);
        _changes.OnNext(changer);
        return changer.Response.Task;
    }

    public Task<Result> RemoveSessionAsync(string sessionKey)
    {
        _logger.LogTrace("Try to remove session {sessionKey}", sessionKey);
        var changer = new SessionRemover(sessionKey);
        _changes.OnNext(changer);
        return changer.Response.Task;
    }

    public Task<Result> AdminRemoveSessionAsync(string connectionId, string projectId)
    {
        _logger.LogTrace("Try to remove session for project {projectId}, for connection: {connectionId}",
            projectId, connectionId);
        var changer = new AdminSessionRemover(connectionId, projectId);
        _changes.OnNext(changer);
        return changer.Response.Task;
    }

    public Task<Result> RemoveAllSessionForConnectionAsync(string ip, string connectionId)
    {
        _logger.LogTrace("Try to remove all sessions for {ip} with connectionId: {connectionId}", ip, connectionId);
        // Builds the same "connectionId;ip" prefix that Session.CalculateSessionKey puts at the
        // start of every key.
        var changer = new ConnectionSessionRemover(string.Join(';', connectionId, Session.NormalizeLocalhost(ip)));
        _changes.OnNext(changer);
        return changer.Response.Task;
    }

    public void TryUpdateSessionLimit()
    {
        // Pushes a null changer only to make the pipeline re-emit a summary with the current
        // license limit.
        _changes.OnNext(null);
    }

    public void Dispose()
    {
        // The subscription is disposed first, so the pipeline detaches before its source subject
        // is disposed.
        _currentSessionsSub.Dispose();
        _changesSubject.Dispose();
    }
}

/// <summary>
/// Mutable state shared by the Scan steps. License validity and the limit are read live from the
/// provider on each access, so a limit change takes effect at the next summary.
/// </summary>
public class SessionState
{
    private readonly ILicenseProvider _licenseProvider;
    public readonly Dictionary<string, Session> CurrentSessions;
    public bool HasValidLicense => _licenseProvider.HasValidLicense;
    public int SessionLimit => _licenseProvider.SessionLimit;

    public SessionState(ILicenseProvider licenseProvider)
    {
        _licenseProvider = licenseProvider;
        var sessionsCount = _licenseProvider.SessionLimit;
        // The limit read at construction is used only as the starting capacity.
        CurrentSessions = new Dictionary<string, Session>(sessionsCount);
    }
    
    public void Deconstruct(out Dictionary<string, Session> currentSessions, out int sessionLimit)
    {
        currentSessions = CurrentSessions;
        sessionLimit = SessionLimit;
    }
}

public abstract class SessionChanger
{
    public abstract string SessionKey { get; }
}

/// <summary>
/// The add request. Deconstruct gives ApplySessionAdder the session and the TaskCompletionSource it
/// must complete.
/// </summary>
public class SessionAdder : SessionChanger
{
    public Session Session { get; }
    public TaskCompletionSource<Result> Response { get; }

    public override string SessionKey => Session.SessionKey;

    public SessionAdder(Session session)
    {
        Session = session;
        Response = new TaskCompletionSource<Result>();
    }

    public void Deconstruct(out Session session, out TaskCompletionSource<Result> response)
    {
        session = Session;
        response = Response;
    }
}

/// <summary>
/// A request to remove one session by its exact key.
/// </summary>
public class SessionRemover : SessionChanger
{
    public override string SessionKey { get; }
    public TaskCompletionSource<Result> Response { get; }

    public SessionRemover(string sessionKey)
    {
        SessionKey = sessionKey;
        Response = new TaskCompletionSource<Result>();
    }
}
