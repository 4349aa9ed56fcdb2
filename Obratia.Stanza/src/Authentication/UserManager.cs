/*
 * Manages user accounts and roles stored through StanzaDbContext. Each operation that changes data
 * validates its inputs and returns a Failure with a message when a check fails; otherwise it saves
 * with SaveChangesRetryAsync. In these methods passwords go only to Hasher, and the salt, hash and
 * iteration count it returns are stored together on the user for later verification. The
 * administrator account and the built-in roles are identified by fixed ids and refused for
 * deletion. When the administrator's password is set or changed, IAdminPasswordState is told after
 * the save completes.
 */
using Microsoft.EntityFrameworkCore;
using Obratia.Stanza.Persistence;
using Obratia.Stanza.Settings;
using Obratia.Stanza.SignalR.Dto;

namespace Obratia.Stanza.Authentication;

public class UserManager : IUserManager
{
    /// <summary>
    /// Fixed id of the administrator user. RemoveUser refuses this id, and password changes on it
    /// notify IAdminPasswordState.
    /// </summary>
    public static readonly Guid AdministratorId = Guid.Parse("9EE89F9B-CE3F-4661-93F9-4BD998378F5B");
    public static readonly Guid AdministratorRoleId = Guid.Parse("AE7631AF-BFBE-4530-B700-F8C76F39DC39");
    public static readonly Guid CaptionerRoleId = Guid.Parse("88D542A6-F948-438A-AAC9-78B6419C680C");
    public static readonly Guid ReviewerRoleId = Guid.Parse("3A360C53-3254-4911-B5FA-AB8EAC17537A");

    /// <summary>
    /// Roles that RemoveUsersRole refuses to delete; it matches them by id.
    /// </summary>
    public static readonly IEnumerable<Guid> BuiltInRoles = [AdministratorRoleId, CaptionerRoleId, ReviewerRoleId];
    private readonly ILogger<UserManager> _logger;
    private readonly StanzaDbContext _dbContext;
    private readonly IAdminPasswordState _adminPasswordState;
    
    public const string AdministratorName = "Administrator";
    public const string AdministratorRole = "Administrator";
    public const string CaptionerRole = "Captioner";
    public const string ReviewerRole = "Reviewer";

    public UserManager(ILogger<UserManager> logger, StanzaDbContext dbContext, IAdminPasswordState adminPasswordState)
    {
        _logger = logger;
        _dbContext = dbContext;
        _adminPasswordState = adminPasswordState;
    }

    public async Task<Result> AddUser(string name, string password, Guid roleId)
    {
        // User names are kept unique. UpdateUser applies the same rule but excludes the user being
        // renamed.
        if (_dbContext.Users.Any(x => x.Name == name))
        {
            return new Failure("User with this name already exists");
        }
 
        if (_dbContext.UserRoles.Any(x => x.Id == roleId) == false)
        {
            return new Failure("No such role");
        }

        // The existence check above guarantees a match here, which is why role is passed with the
        // null-forgiving operator.
        var role = await _dbContext.UserRoles.FirstOrDefaultAsync(x => x.Id == roleId);
        
        // All three values are stored because PasswordMatchesHash needs the same salt and
        // iteration count to verify the password later.
        var (salt, passwordHash, iterationCount) = Hasher.HashPassword(password);
        
        await _dbContext.AddAsync(new User(name, passwordHash, salt, iterationCount, role: role!));
        await _dbContext.SaveChangesRetryAsync(_logger, nameof(AddUser));

        _logger.LogInformation("A new user {name} has been added", name);
        
        return new Success();
    }

    public async Task<Result> RemoveUser(Guid userId)
    {
        var userToRemove = await _dbContext.Users.FirstOrDefaultAsync(user => user.Id == userId);
        
        if (userToRemove == null)
        {
            return new Failure("No such user");
        }
        
        // Only the administrator account is protected from deletion. Other users are removed
        // without checking their role.
        if (userToRemove.Id == AdministratorId)
        {
            return new Failure("Cannot remove Administrator user");
        }
        
        _dbContext.Users.Remove(userToRemove);
        await _dbContext.SaveChangesRetryAsync(_logger, nameof(RemoveUser));
        
        _logger.LogInformation("A user with if {id} has been deleted", userToRemove.Id);
        
        return new Success();
    }

    public async Task<Result> UpdateUser(Guid userId, string userName, Guid userRoleId)
    {
        var userToUpdate = await _dbContext.Users.FirstOrDefaultAsync(user => user.Id == userId);
        var role = await _dbContext.UserRoles.FirstOrDefaultAsync(role => role.Id == userRoleId);
        
        // A missing user and a missing role yield the same message, so callers cannot tell which
        // one was absent.
        if (userToUpdate == null || role == null)
        {
            return new Failure("No such user or user's role");
        }

        // Excluding userId lets a user keep its current name, so only a clash with another user
        // fails.
        if (_dbContext.Users.Any(x => x.Name == userName && x.Id != userId))
        {
            return new Failure("User with this name already exists");
        }
        
        userToUpdate.UserRole = role;
        userToUpdate.Name = userName;

        _dbContext.Users.Update(userToUpdate);
        await _dbContext.SaveChangesRetryAsync(_logger, nameof(UpdateUser));
        
        _logger.LogInformation("A user with if {id} has been updated", userToUpdate.Id);
        
        return new Success();
    }

    public async Task<Result> UpdateUserPassword(Guid userId, string oldPassword, string newPassword)
    {
        var userToUpdate = await _dbContext.Users.FirstOrDefaultAsync(user => user.Id == userId);
        
        if (userToUpdate == null)
        {
            return new Failure("No such user");
        }
        
        // The old password is verified against the stored salt and iteration count before anything
        // changes. A wrong password leaves the record as it was.
        if (Hasher.PasswordMatchesHash(oldPassword, 
                userToUpdate.PasswordHash, 
                userToUpdate.Salt, 
                userToUpdate.IterationCount) == false)
        {
            return new Failure("Old password is incorrect");
        }
        
        // Salt, hash and iteration count are replaced together because verification needs all
        // three from the same hashing call.
        var (salt, passwordHash, iterationCount) = Hasher.HashPassword(newPassword);
        
        userToUpdate.Salt = salt;
        userToUpdate.PasswordHash = passwordHash;
        userToUpdate.IterationCount = iterationCount;
        
        _dbContext.Users.Update(userToUpdate);
        await _dbContext.SaveChangesRetryAsync(_logger, nameof(UpdateUserPassword));
        
        _logger.LogInformation("A user with id {id} has been updated", userToUpdate.Id);

        // This check runs after the save, so the admin state is only notified once the new
        // password is persisted.
        if (userId == AdministratorId)
        {
            _adminPasswordState.AdminPasswordUpdated();
        }
        
        return new Success();
    }

    public IEnumerable<UserDto> GetUsers()
    {
        // Include loads each user's role so UserDto.FromUser can read it. ToArray runs the query
        // immediately instead of returning a deferred sequence.
        return _dbContext.Users
            .Include(u => u.UserRole)
            .Select(UserDto.FromUser)
            .ToArray();
    }

    public async Task<Result> AddUsersRole(string name, ICollection<ActionType> selectedFields)
    {
        if (_dbContext.UserRoles.Any(x => x.Name == name))
        {
            return new Failure("User role with this name already exists");
        }

        // ORs the selected flags together starting from None. For example, selecting two flags A
        // and B gives A | B, an empty selection gives None, and repeated flags change nothing.
        var permissionsFlags = selectedFields
            .Aggregate(ActionTypeExt.None,
                (accumulator, permission) => accumulator | permission);
        
        // The flags are stored as their integer value, and HasPermission casts them back to
        // ActionType.
        await _dbContext.UserRoles.AddAsync(new UserRole(name, (int)permissionsFlags));
        await _dbContext.SaveChangesRetryAsync(_logger, nameof(AddUsersRole));
        
        _logger.LogInformation("A new user's role {name} has been added", name);
        
        return new Success();
    }

    public async Task<Result> RemoveUsersRole(Guid roleId)
    {
        // This check runs before the lookup, so built-in ids are refused whether or not they exist
        // in the database.
        if (BuiltInRoles.Contains(roleId))
        {
            return new Failure("Cannot remove built-in user role");
        }

        var roleToRemove = await _dbContext.UserRoles.FirstOrDefaultAsync(userRole => userRole.Id == roleId);

        if (roleToRemove == null)
        {
            return new Failure("No such User's role");
        }
        
        _dbContext.Remove(roleToRemove);
        await _dbContext.SaveChangesRetryAsync(_logger, nameof(RemoveUsersRole));
        
        _logger.LogInformation("A user's role with id {id} has been removed", roleToRemove.Id);
        
        return new Success();
    }

    public async Task<Result> UpdateUsersRole(UserRoleDto updatedRole)
    {
        var roleToUpdate = await _dbContext.UserRoles.FirstOrDefaultAsync(userRole => userRole.Id == updatedRole.Id);

        if (roleToUpdate == null)
        {
            return new Failure("No such User's role");
        }

        // Only enabled privileges contribute, and their Name values are ORed together as
        // ActionType flags. A role with every privilege disabled ends up with None.
        var permissionFlags = updatedRole.Privileges
            .Where(x => x.IsEnabled)
            .Select(x => x.Name)
            .Aggregate(ActionTypeExt.None,
                (accumulator, permission) => accumulator | permission);
        
        // The previous flags are replaced outright, not merged with the new ones.
        roleToUpdate.Name = updatedRole.Name;
        roleToUpdate.PermissionFlags = (int)permissionFlags;

        _dbContext.UserRoles.Update(roleToUpdate);
        await _dbContext.SaveChangesRetryAsync(_logger, nameof(UpdateUsersRole));
        
        _logger.LogInformation("A user's role with id {id} has been updated", roleToUpdate.Id);
        
        return new Success();
    }

    public IEnumerable<UserRoleDto> GetUserRoles()
    {
        return _dbContext.UserRoles
            .Select(UserRoleDto.FromUserRole)
            .ToArray();
    }

    public async Task<Result> GetLoggedUserInfo(string userName)
    {
        // A null or empty name is treated as no logged user and is rejected before any query runs.
        if (string.IsNullOrEmpty(userName))
        {
            return new Failure("There is no logged user");
        }
        var userInfo = await _dbContext.Users
            .Include(u => u.UserRole)
            .FirstOrDefaultAsync(x => x.Name == userName);
        if (userInfo == null)
        {
            return new Failure("Couldn't find specified user");
        }

        return new SuccessWithPayload<UserDto>(UserDto.FromUser(userInfo));
    }

    public async Task<Result> GetUserRole(Guid userId)
    {
        var user = await _dbContext.Users
            .Include(u => u.UserRole)
            .FirstOrDefaultAsync(x => x.Id == userId);
        
        if (user == null)
        {
            return new Failure("Cannot find specified user");
        }

        // A user without a role is reported as a failure instead of returning a null payload.
        if (user.UserRole == null)
        {
            return new Failure("User has no role assigned");
        }

        // The payload is the role entity itself, not a DTO.
        return new SuccessWithPayload<UserRole>(user.UserRole);
    }

    public async Task<Result> SetUserPassword(Guid userId, string password)
    {
        // Unlike UpdateUserPassword, this method checks no old password; the new one simply
        // replaces the stored hash.
        var userToUpdate = await _dbContext.Users.FirstOrDefaultAsync(user => user.Id == userId);
        
        if (userToUpdate == null)
        {
            return new Failure("No such user");
        }
        
        var (salt, passwordHash, iterationCount) = Hasher.HashPassword(password);
        
        userToUpdate.Salt = salt;
        userToUpdate.PasswordHash = passwordHash;
        userToUpdate.IterationCount = iterationCount;
        
        _dbContext.Users.Update(userToUpdate);
        await _dbContext.SaveChangesRetryAsync(_logger, nameof(SetUserPassword));
        
        _logger.LogInformation("A user's password with id {id} has been updated by administrator", userToUpdate.Id);
        
        if (userId == AdministratorId)
        {
            _adminPasswordState.AdminPasswordUpdated();
        }
        
        return new Success();
    }

    public IEnumerable<string> GetUserRoleFields()
    {
        // The names come straight from the ActionType enum, so every member of it appears here.
        return Enum.GetNames<ActionType>();
    }

    public IEnumerable<UserWithRoleIdDto> GetUsersWithRole(Guid roleId)
    {
        // Include loads the role so that the filter and UserWithRoleIdDto.FromUser can read it.
        return _dbContext.Users
            .Include(u => u.UserRole)
            .Where(user => user.UserRole.Id == roleId)
            .Select(x => UserWithRoleIdDto.FromUser(x))
            .ToArray();
    }

    public async Task<Result> ReassignUserRolesAndRemoveRole(Guid roleId, UserWithRoleIdDto[] usersWithRoleId)
    {
        // Rejects any reassignment to the role being deleted before anything is loaded or changed.
        if (usersWithRoleId.Any(x => x.RoleId == roleId))
        {
            return new Failure("A user cannot be assigned to the role to be deleted");
        }
        try
        {
            // FirstAsync throws when a user id or target role id is unknown. The catch below turns
            // that into a Failure carrying the exception message.
            foreach (var user in usersWithRoleId)
            {
                var userToUpdate = await _dbContext.Users.FirstAsync(u => u.Id == user.Id);
                var role = await _dbContext.UserRoles.FirstAsync(r => r.Id == user.RoleId);
                userToUpdate.UserRole = role;
            }
            
            var roleToRemove = await _dbContext.UserRoles.FirstAsync(r => r.Id == roleId);
            _dbContext.UserRoles.Remove(roleToRemove);
            
            // All reassignments and the role removal are saved in this single call, so an
            // exception before this point persists none of them.
            await _dbContext.SaveChangesRetryAsync(_logger, nameof(ReassignUserRolesAndRemoveRole));
        }
        catch (Exception e)
        {
            // Any exception, including one from the save, is logged and returned as a Failure
            // instead of propagating.
            _logger.LogError(e, "An exception occurred while reassigning user roles");
            return new Failure(e.Message);
        }

        return new Success();
    }
}
