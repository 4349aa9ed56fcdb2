/*
 * Reports whether a settings change needs a restart.
 */
namespace Obratia.Stanza.Settings;

public interface ISettingsRestartState
{
    public bool RestartRequired { get; }
}
