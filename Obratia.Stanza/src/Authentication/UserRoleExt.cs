/*
 * Checks whether a role allows an action by casting its stored integer flags back to ActionType
 * and testing HasFlag.
 */
using Obratia.Stanza.Persistence;

namespace Obratia.Stanza.Authentication;

public static class UserRoleExt
{
    public static bool HasPermission(this UserRole userRole, ActionType actionType)
    {
        // HasFlag is true only when every bit of actionType is set, so a combined value needs all
        // of its parts, and zero always passes.
        return ((ActionType)userRole.PermissionFlags).HasFlag(actionType);
    }
}
