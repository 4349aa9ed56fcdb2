/*
 * Load-balancing settings for a worker node, with forwarding identical to the main-node manager.
 * Each change goes to the settings writer, and the returned settings are wrapped as
 * SuccessWithPayload.
 */
using Obratia.Stanza.AppSettings;

namespace Obratia.Stanza.Settings.Managers;

public class LoadBalanceWorkerNodeSettingsManager : ILoadBalanceSettingsManager
{
    private readonly IStanzaSettingsWriter _stanzaSettingsWriter;

    public LoadBalanceWorkerNodeSettingsManager(IStanzaSettingsWriter stanzaSettingsWriter)
    {
        _stanzaSettingsWriter = stanzaSettingsWriter;
    }

    /// <summary>
    /// No result from these forwarding methods is ever a Failure; a null return from the writer
    /// still becomes the payload.
    /// </summary>
    public Result EnableLoadBalancing(bool enable) => 
        new SuccessWithPayload<LoadBalanceSettings>(_stanzaSettingsWriter.EnableLoadBalancing(enable));

    public Result ChangeNodeRole(LoadBalanceSettings.RoleType nodeRole) => 
        new SuccessWithPayload<LoadBalanceSettings>(_stanzaSettingsWriter.ChangeNodeRole(nodeRole));

    public Result AddLoadBalanceWorkerNode(LoadBalanceSettings.Node newNode) => 
        new SuccessWithPayload<LoadBalanceSettings>(_stanzaSettingsWriter.AddLoadBalanceWorkerNode(newNode));

    public Result UpdateLoadBalanceWorkerNode(LoadBalanceSettings.Node nodeToUpdate) => 
        new SuccessWithPayload<LoadBalanceSettings>(_stanzaSettingsWriter.UpdateLoadBalanceWorkerNode(nodeToUpdate));

    public Result UpdateLoadBalanceMainNode(LoadBalanceSettings.Node nodeToUpdate) =>
        new SuccessWithPayload<LoadBalanceSettings>(_stanzaSettingsWriter.UpdateLoadBalanceMainNode(nodeToUpdate));
    public Result RemoveLoadBalanceWorkerNode(Guid nodeId) => 
        new SuccessWithPayload<LoadBalanceSettings>(_stanzaSettingsWriter.RemoveLoadBalanceWorkerNode(nodeId));

    public Result UpdateLoadBalanceRedirectUri(string uri) =>
        new SuccessWithPayload<LoadBalanceSettings>(_stanzaSettingsWriter.UpdateLoadBalanceRedirectUri(uri));

    public LoadBalanceSettings GetLoadBalanceSettings() =>
        _stanzaSettingsWriter.GetLoadBalanceSettings();

    /// <summary>
    /// The role is fixed and not read from the settings, so it stays Worker even after
    /// ChangeNodeRole stores another role.
    /// </summary>
    public LoadBalanceSettings.RoleType GetLoadBalanceRole() =>
        LoadBalanceSettings.RoleType.Worker;
}
