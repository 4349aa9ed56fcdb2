/*
 * Answers every access, local file path and administrator check with true, whatever user, location
 * or path kind is passed in.
 */
using System.Security.Claims;
using Obratia.Glimpse.Auth;

namespace Obratia.Stanza;

public class UserAuthorizer : IUserAuthorizer
{
    public bool HasAccess(ClaimsPrincipal user, string location)
    {
        return true;
    }
    public bool HasAccessToLocalFilePath(ClaimsPrincipal user, bool isUncPath)
    {
        return true;
    }

    public bool IsAdministrator(ClaimsPrincipal user)
    {
        return true;
    }
}
