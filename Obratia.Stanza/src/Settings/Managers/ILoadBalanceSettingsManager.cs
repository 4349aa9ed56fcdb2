/*
 * Changes load balancing settings and reports the current settings and role. Every changing member
 * returns Result, while the matching IStanzaSettingsWriter members return LoadBalanceSettings.
 */
namespace Obratia.Stanza.Settings.Managers;

public interface ILoadBalanceSettingsManager
{
    Result EnableLoadBalancing(bool enable);

    Result ChangeNodeRole(LoadBalanceSettings.RoleType nodeRole);

    Result AddLoadBalanceWorkerNode(LoadBalanceSettings.Node newNode);

    Result UpdateLoadBalanceWorkerNode(LoadBalanceSettings.Node nodeToUpdate);

    Result UpdateLoadBalanceMainNode(LoadBalanceSettings.Node nodeToUpdate);

    Result UpdateLoadBalanceRedirectUri(string uri);

    Result RemoveLoadBalanceWorkerNode(Guid nodeId);

    LoadBalanceSettings GetLoadBalanceSettings();

    LoadBalanceSettings.RoleType GetLoadBalanceRole();
}
