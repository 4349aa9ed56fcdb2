/*
 * Tracks local child process nodes, picks the next active one and waits for readiness; the
 * WaitForReady timeout defaults to 30000.
 */
namespace Obratia.Stanza.ManagerModel;

public interface IProcessIsolationManager
{
    Task WaitForReady(int timeout = 30000);
    KeyValuePair<string, ActiveNode> GetNextActiveNode();

    bool IsChildProcess();

    IEnumerable<KeyValuePair<string, ActiveNode>> GetConnectedLocalNodes();

    IEnumerable<KeyValuePair<string, ActiveNode>> GetActiveLocalNodes();

    Stats GetStats();

    bool IsActiveNode(string uri);
}

/// <summary>
/// Process lifecycle states; Starting is 0.
/// </summary>
public enum ProcessState
{
    Starting,
    Active,
    Retiring,
    Retired
}
