/*
 * Authenticates users and gates actions using the single authentication type read from settings at
 * construction. Authenticate succeeds outright under None. Under Windows it validates credentials
 * against the domain and then local machine accounts. Under BuiltIn it checks database users with
 * Hasher, and under OpenIdConnect it uses the current request's claims. On a first OpenID Connect
 * login, a database user is created with the first Stanza role the principal holds.
 * CanPerformAction allows listed admin actions only from localhost under None, allows everything
 * under Windows, uses database role permissions for BuiltIn and uses claim-matched role privileges
 * for OpenIdConnect.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Serilog;
using Obratia.Stanza.Persistence;
using Obratia.Stanza.Settings;

namespace Obratia.Stanza.Authentication;

public class UserAuthenticator : IUserAuthenticator
{
    private readonly ILogger<UserAuthenticator> _logger;
    private readonly StanzaDbContext _dbContext;
    private readonly IIpAuthentication _ipAuthentication;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IUserManager _userManager;

    /// <summary>
    /// The name of the current request's identity, or null when there is no HttpContext or no
    /// identity.
    /// </summary>
    private string UserName => _httpContextAccessor.HttpContext?.User.Identity?.Name;

    private ConnectionInfo ConnectionInfo => _httpContextAccessor.HttpContext?.Connection;

    /// <summary>
    /// Under None, these actions are allowed only for requests from the local machine; any other
    /// action is allowed from anywhere.
    /// </summary>
    private static readonly List<ActionType> LocalHostRequiredForActionsList = new()
    {
        ActionType.ManageAliases,
        ActionType.ManageExportLocations,
        ActionType.ManageLoadBalanceSettings,
        ActionType.ManageUserRoles,
        ActionType.ManageUsers,
        ActionType.ManageSessions,
        ActionType.ManageSystem,
        ActionType.DownloadApplicationLogsAndConfig
    };

    public UserAuthenticator(ILogger<UserAuthenticator> logger, AuthenticationSettings authenticationSettings, StanzaDbContext dbContext, IIpAuthentication ipAuthentication, IHttpContextAccessor httpContextAccessor, IUserManager userManager)
    {
        _logger = logger;
        _dbContext = dbContext;
        // Fixed for the lifetime of the instance; every result and permission check branches on
        // this value.
        Authentication = authenticationSettings.Type;
        _ipAuthentication = ipAuthentication;
        _httpContextAccessor = httpContextAccessor;
        _userManager = userManager;
    }

    /// <summary>
    /// Only the Windows and BuiltIn paths use login and password; OpenIdConnect ignores both and
    /// checks the current request's user instead.
    /// </summary>
    public AuthenticationResult Authenticate(string login, string password)
    {
        switch (Authentication)
        {
            case AuthenticationType.None:
                return AuthenticationResult(true);
            case AuthenticationType.Windows:
                try
                {
                    // The inner try means a domain context that throws is only logged. That case,
                    // and a domain rejection, both fall through to checking local machine
                    // accounts.
                    try
                    {
                        using var domainContext = new PrincipalContext(ContextType.Domain);
                        if (domainContext.ValidateCredentials(login, password))
                        {
                            return AuthenticationResult(true);
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.LogWarning(e, "Domain authentication unavailable, trying local machine accounts");
                    }
                        
                    using var machineContext = new PrincipalContext(ContextType.Machine);
                    if (machineContext.ValidateCredentials(login, password))
                    {
                        return AuthenticationResult(true);
                    }
                        
                    return AuthenticationResult(false);
                }
                catch (Exception e)
                {
                    // Exceptions from the machine-account check are logged and reported as a
                    // failed authentication rather than rethrown.
                    _logger.LogError(e, "Could not authenticate a user");
                    return AuthenticationResult(false);
                }
            case AuthenticationType.BuiltIn:
            {
                // An unknown login and a wrong password both return false, so the result does not
                // reveal which one failed.
                var user = _dbContext.Users.FirstOrDefault(x => x.Name == login);
                return AuthenticationResult(user is not null && Hasher.PasswordMatchesHash(password, user.PasswordHash, user.Salt, user.IterationCount));
            }
            case AuthenticationType.OpenIdConnect:
            {
                // Dereferences HttpContext, so this throws when there is no current request.
                var claimsPrincipal = new ClaimsPrincipal(_httpContextAccessor.HttpContext.User);
                return Authenticate(claimsPrincipal);
            }
            default:
                throw new ArgumentOutOfRangeException($"{nameof(AuthenticationType)}: '{Authentication}' not handled.");
        }
    }

    /// <summary>
    /// Succeeds at once if a database user with the principal's name exists, without checking roles
    /// again. Otherwise the first role, in GetUserRoles order, that the principal holds is used to
    /// create the user with an empty password. If no role matches or the creation fails, an
    /// exception is thrown instead of returning false.
    /// </summary>
    public AuthenticationResult Authenticate(ClaimsPrincipal claimsPrincipal)
    {
        var name = claimsPrincipal.Identity!.Name;

        var user = _dbContext.Users.FirstOrDefault(x => x.Name == name);

        if (user is not null)
        {
            Log.Debug("User {login} already exists in db", name);
            return AuthenticationResult(true);
        }

        var stanzaRoles = _userManager.GetUserRoles();
        var matchingRole = stanzaRoles.FirstOrDefault(stanzaRole => claimsPrincipal.IsInRole(stanzaRole.Name));
        if (matchingRole != null)
        {
            // Waits synchronously on the async AddUser by running it on the thread pool and
            // reading Result; any exception inside reaches the caller wrapped in an
            // AggregateException.
            var result = Task.Run(async () => await _userManager.AddUser(name, string.Empty, matchingRole.Id)).Result;
            if (result.ResultType == ResultType.Success)
            {
                Log.Information("OpenID first login for user {login} with role {role}={id}", name, matchingRole.Name, matchingRole.Id);
                return AuthenticationResult(true);
            }

            throw new Exception($"Error {result} creating new user {name} with role {matchingRole.Name}");
        }

        throw new Exception($"OpenID user {name} has no role matching a Stanza role name");
    }

    public bool BuiltInUserExists(string login)
    {
        return _dbContext.Users.Any(x => x.Name == login);
    }

    /// <summary>
    /// Used for every returned result, so each one carries the configured authentication type.
    /// </summary>
    private AuthenticationResult AuthenticationResult(bool isAuthenticated) => new(isAuthenticated, Authentication);

    public AuthenticationType Authentication { get; }

    public bool CanPerformAction(ActionType actionType)
    {
        switch (Authentication)
        {
            case AuthenticationType.None:
                // For example, ManageUsers from a remote address returns false, while an action
                // not in the list returns true from any address.
                return LocalHostRequiredForActionsList.Contains(actionType) == false
                       || _ipAuthentication.IsConnectionLocalHost(ConnectionInfo);
            case AuthenticationType.Windows:
                // Returns true for every action, whoever makes the request.
                return true;
            case AuthenticationType.BuiltIn:
            
                // Anonymous requests, unknown users and users without a role are all denied before
                // the role's permission is checked.
                if (string.IsNullOrWhiteSpace(UserName))
                {
                    return false;
                }

                // Include loads the user's role in the same query so that HasPermission can be
                // called on it.
                var user = _dbContext.Users.Include(u => u.UserRole)
                    .FirstOrDefault(user => user.Name == UserName);
                if (user is null) 
                {
                    return false;
                }

                if (user.UserRole is null)
                {
                    return false;
                }

                return user.UserRole.HasPermission(actionType);
            case AuthenticationType.OpenIdConnect:
            {
                if (actionType == ActionType.ManageUsers)
                {
                    return false; // manage your users in the openId identity provider
                }
                var claimsPrincipal = new ClaimsPrincipal(_httpContextAccessor.HttpContext.User);
                var stanzaRoles = _userManager.GetUserRoles();
                    
                // Privileges come from the first role, in GetUserRoles order, that the principal
                // holds, not from a database user. If several roles match, only that first one
                // counts.
                var stanzaRole = stanzaRoles.FirstOrDefault(stanzaRole => claimsPrincipal.IsInRole(stanzaRole.Name));
                if (stanzaRole == null)
                {
                    return false;
                }

                // Allowed only when that role has an enabled privilege named after the action.
                return stanzaRole.Privileges.Any(p => p.Name == actionType && p.IsEnabled);
            }
            default:
                // Unrecognised authentication types deny every action, whereas Authenticate throws
                // for them.
                return false;
        }
    }

    public bool IsRequestFromLocalHost(ConnectionInfo connection)
    {
        return _ipAuthentication.IsConnectionLocalHost(connection);
    }

    private class ResourceAccess
    {
        public string[] Stanza { get; init; }
    }
}
