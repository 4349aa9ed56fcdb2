/*
 * Requests removal of one connection's session in one project; the key joins both ids with a
 * semicolon, so connection "c1" and project "p7" give "c1;p7".
 */
namespace Obratia.Stanza.Sessions
{
    public class AdminSessionRemover : SessionChanger
    {
        public override string SessionKey { get; }
        public TaskCompletionSource<Result> Response { get; }
        public string ConnectionId { get; init; }
        public string ProjectId { get; init; }

        public AdminSessionRemover(string connectionId, string projectId)
        {
            SessionKey = string.Join(';', connectionId, projectId);
            Response = new TaskCompletionSource<Result>();
            ConnectionId = connectionId;
            ProjectId = projectId;
        }
    }
}
