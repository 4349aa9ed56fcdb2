/*
 * Requests removal of the session under one key; the requester awaits Response.Task for the
 * Result.
 */
namespace Obratia.Stanza.Sessions
{
    public class ConnectionSessionRemover : SessionChanger
    {
        public override string SessionKey { get; }
        public TaskCompletionSource<Result> Response { get; }

        public ConnectionSessionRemover(string sessionKey)
        {
            SessionKey = sessionKey;
            Response = new TaskCompletionSource<Result>();
        }
    }
}
