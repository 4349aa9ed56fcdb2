/*
 * Checks credentials and permissions under the mode that Authentication reports.
 */
using System.Security.Claims;

using Microsoft.AspNetCore.Http;

namespace Obratia.Stanza.Authentication
{
    public interface IUserAuthenticator
    {
        AuthenticationType Authentication { get; }

        bool CanPerformAction(ActionType actionType);

        /// <summary>
        /// Two Authenticate overloads cover a login and password pair and an already built
        /// ClaimsPrincipal, and both return AuthenticationResult.
        /// </summary>
        AuthenticationResult Authenticate(string login, string password);

        AuthenticationResult Authenticate(ClaimsPrincipal claimsPrincipal);

        bool BuiltInUserExists(string login);

        bool IsRequestFromLocalHost(ConnectionInfo connection);
    }
}
