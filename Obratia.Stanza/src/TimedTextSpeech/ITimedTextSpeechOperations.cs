/*
 * Contract for text-to-speech service access: listing projects by keys or by login, tracking the
 * current project ID, and checking, starting or ending a login session.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Obratia.Stanza.TimedTextSpeech;

public interface ITimedTextSpeechOperations
{
    Task<IEnumerable<TtsProject>> GetTtsProjects(string accessKey = "",
        string secretKey = "",
        string hostName = "");

    Task<IEnumerable<TtsProject>> LoginAndGetTtsProjects(string username, string password, string hostName);

    string GetCurrentTtsProject();

    void SaveTtsProjectId(string projectId);

    bool IsUserLogged();

    Task<bool> TtsLogin(string username, string password);

    void TtsLogout();
}
