/*
 * Users and roles as clients see them: no password hash, salt or iteration count leaves the
 * server. A role's permission flags travel as one Privilege per ActionType.
 */
using Obratia.Stanza.Authentication;
using Obratia.Stanza.Persistence;

namespace Obratia.Stanza.SignalR.Dto;

public class UserDto
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public Guid? RoleId { get; set; }
    public string RoleName { get; set; }

    /// <summary>
    /// A user without a role maps to null RoleId and RoleName rather than failing.
    /// </summary>
    public static UserDto FromUser(User user) => new()
    {
        Id = user.Id,
        Name = user.Name,
        RoleId = user.UserRole?.Id,
        RoleName = user.UserRole?.Name
    };
}

public class UserRoleDto
{
    public UserRoleDto(Guid id, string name, ICollection<Privilege> privileges)
    {
        Id = id;
        Name = name;
        Privileges = privileges;
    }

    public Guid Id { get; set; }
    public string Name { get; set; }
    public ICollection<Privilege> Privileges { get; set; }

    /// <summary>
    /// One Privilege is built for every ActionType value, ordered by value, so the list always
    /// covers the whole enum. IsEnabled comes from the role's HasPermission.
    /// </summary>
    public static UserRoleDto FromUserRole(UserRole role) => new(
        role.Id,
        role.Name,
        Enum.GetValues<ActionType>()
            .Select(action => new Privilege { Name = action, IsEnabled = role.HasPermission(action) })
            .ToList());

    public class Privilege
    {
        public ActionType Name { get; set; }
        public bool IsEnabled { get; set; }
    }
}

/// <summary>
/// Unlike UserDto, RoleId here is not nullable.
/// </summary>
public class UserWithRoleIdDto
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public Guid RoleId { get; set; }

    /// <summary>
    /// A user whose UserRole is null throws here instead of mapping to null.
    /// </summary>
    public static UserWithRoleIdDto FromUser(User user) => new()
    {
        Id = user.Id,
        Name = user.Name,
        RoleId = user.UserRole.Id
    };
}

public class UserInfoDto
{
    public UserInfoDto(Guid id, string name, string roleName)
    {
        Id = id;
        Name = name;
        RoleName = roleName;
    }

    public Guid Id { get; set; }
    public string Name { get; set; }
    public string RoleName { get; set; }

    /// <summary>
    /// A missing role yields a null RoleName.
    /// </summary>
    public static UserInfoDto FromUser(User user) => new(user.Id, user.Name, user.UserRole?.Name);
}
