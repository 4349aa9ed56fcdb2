/*
 * Request bodies for user and role management. They cover adding a user with a password and role
 * id, moving a user to another role, changing a password, and creating a role from selected
 * actions. They hold values only and declare no validation.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using Obratia.Stanza.Authentication;


namespace Obratia.Stanza.Controllers;

// request models
public class AddUserRequest
{
    public string Name { get; set; }
    public string Password { get; set; }
    public Guid RoleId { get; set; }
}

public class UpdateUserRoleRequest
{
    public string UserName { get; set; }
    public Guid UserRoleId { get; set; }
}

public class ChangePasswordRequest
{
    public string OldPassword { get; set; }
    public string NewPassword { get; set; }
}

public class AddUsersRoleRequest
{
    public string Name { get; set; }
    public ActionType[] SelectedFields { get; set; }
}
