/*
 * Opens and drops links between the main node and worker nodes; all four members are synchronous
 * and return void.
 */
using Obratia.Stanza.Settings;

namespace Obratia.Stanza.ManagerModel;

public interface ILoadBalancingConnector
{
    void ConnectWithWorkers();

    void ConnectWithMainNode(bool isTempWorker, string workerToken);

    void ConnectWithWorker(LoadBalanceSettings.Node node, bool isLocalWorker);

    void DisconnectWorker(string redirectUri);
}
