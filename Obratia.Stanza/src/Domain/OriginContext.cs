/*
 * Works out which signed-in user a request comes from, so changes can record their origin. The
 * first read of CurrentOrigin runs GetOrigin and caches the result for the life of the instance.
 * Under built-in authentication, GetOrigin looks up the request's identity name in Users and wraps
 * a snapshot of that user. Every other case returns Origin.Empty.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Obratia.Stanza.Persistence;

namespace Obratia.Stanza.Domain;

public class OriginContext : IOriginContext
{
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly Authentication.IUserAuthenticator _userAuthenticator;
    private readonly StanzaDbContext _dbContext;
    private Persistence.Origin? _origin;

    public Persistence.Origin CurrentOrigin => _origin ??= GetOrigin();

    public OriginContext(IHttpContextAccessor httpContextAccessor,
                         Authentication.IUserAuthenticator userAuthenticator,
                         StanzaDbContext dbContext)
    {
        _httpContextAccessor = httpContextAccessor;
        _userAuthenticator = userAuthenticator;
        _dbContext = dbContext;
    }

    /// <summary>
    /// Each failing condition returns Origin.Empty rather than throwing.
    /// </summary>
    private Persistence.Origin GetOrigin()
    {
        if (_userAuthenticator.Authentication != Authentication.AuthenticationType.BuiltIn)
        {
            return Persistence.Origin.Empty;
        }

        var userName = _httpContextAccessor.HttpContext?.User.Identity?.Name;
        if (string.IsNullOrWhiteSpace(userName))
        {
            return Persistence.Origin.Empty;
        }

        // Matches on the exact Name with FirstOrDefault, so if several users share a name,
        // whichever row comes back first is used.
        var user = _dbContext.Users.FirstOrDefault(u => u.Name == userName);
        if (user is null)
        {
            return Persistence.Origin.Empty;
        }

        var origin = new Persistence.UserOrigin
        {
            User = Persistence.UserSnapshot.FromUser(user),
        };
        return origin;
    }
}
