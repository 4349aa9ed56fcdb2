/*
 * Flags a needed admin password change and lets callers report that it was done.
 */
namespace Obratia.Stanza.Settings;

public interface IAdminPasswordState
{
    bool AdminPasswordChangeNeeded { get; }

    void AdminPasswordUpdated();
}
