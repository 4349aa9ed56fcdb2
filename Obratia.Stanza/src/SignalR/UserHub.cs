/*
 * SignalR hub for user and role administration that forwards every call to the user manager.
 * Changes to users need ManageUsers and changes to roles need ManageUserRoles. Without them the
 * caller gets NotAuthorized and the manager is never reached. Queries, such as listing users,
 * roles, role fields, users in a role or one user's role, have no permission check. It derives
 * from the untyped Hub, so unlike the other hubs it has no typed client interface.
 */
using Microsoft.AspNetCore.SignalR;
using System.Collections.Generic;
using System.Threading.Tasks;
using Obratia.Stanza.Authentication;
using Obratia.Stanza.SignalR.Dto;
using System;

namespace Obratia.Stanza.SignalR
{
    public class UserHub : Hub
    {
        private readonly IUserManager _userManager;
        private readonly IUserAuthenticator _userAuthenticator;
       
        public  UserHub(IUserManager userManager, IUserAuthenticator userAuthenticator)
        {
            _userManager = userManager;
            _userAuthenticator = userAuthenticator;
        }
        /// <summary>
        /// The name comes from the connection's authenticated identity. The null-conditional chain
        /// passes null to the manager when there is no user or identity, instead of throwing.
        /// </summary>
        public async Task<Result> GetUserInfo()
        {
            var result = await _userManager.GetLoggedUserInfo(Context.User?.Identity?.Name );
            return result;
        }

        /// <summary>
        /// name, password and roleId are passed on unvalidated, so the manager decides what counts
        /// as a duplicate or bad value.
        /// </summary>
        public async Task<Result> AddUser(string name, string password, Guid roleId)
        {
            if (!_userAuthenticator.CanPerformAction(ActionType.ManageUsers))
                return new NotAuthorized();

            var result = await _userManager.AddUser(name, password, roleId);
            return result;
        }

        public async Task<Result> RemoveUser(Guid userId)
        {
            if (!_userAuthenticator.CanPerformAction(ActionType.ManageUsers))
                return new NotAuthorized();

            var result = await _userManager.RemoveUser(userId);
            return result;
        }

        public async Task<Result> UpdateUser(Guid userId, string userName, Guid userRoleId)
        {
            if (!_userAuthenticator.CanPerformAction(ActionType.ManageUsers))
                return new NotAuthorized();

            var result = await _userManager.UpdateUser(userId, userName, userRoleId);
            return result;
        }

        /// <summary>
        /// Gated by ManageUsers like SetUserPassword. This variant also forwards oldPassword, while
        /// SetUserPassword sends only the new password.
        /// </summary>
        public async Task<Result> UpdateUserPassword(Guid userId, string oldPassword, string newPassword)
        {
            if (!_userAuthenticator.CanPerformAction(ActionType.ManageUsers))
                return new NotAuthorized();

            var result = await _userManager.UpdateUserPassword(userId, oldPassword, newPassword);
            return result;
        }

        public IEnumerable<UserDto> GetUsers()
        {
            return _userManager.GetUsers();
        }

        public async Task<Result> AddUsersRole(string name, ActionType[] selectedFields)
        {
            if (!_userAuthenticator.CanPerformAction(ActionType.ManageUserRoles))
                return new NotAuthorized();

            var result = await _userManager.AddUsersRole(name, selectedFields);
            return result;
        }

        public async Task<Result> RemoveUsersRole(Guid roleId)
        {
            if (!_userAuthenticator.CanPerformAction(ActionType.ManageUserRoles))
                return new NotAuthorized();

            var result = await _userManager.RemoveUsersRole(roleId);
            return result;
        }

        /// <summary>
        /// The id, name and privileges are wrapped into a new UserRoleDto, so the manager gets a
        /// single object rather than separate arguments.
        /// </summary>
        public async Task<Result> UpdateUsersRole(Guid roleId, string roleName, ICollection<UserRoleDto.Privilege> privileges)
        {
            if (!_userAuthenticator.CanPerformAction(ActionType.ManageUserRoles))
                return new NotAuthorized();

            var result = await _userManager.UpdateUsersRole(new UserRoleDto(roleId, roleName, privileges));
            return result;
        }

        public IEnumerable<UserRoleDto> GetUserRoles()
        {
            return _userManager.GetUserRoles();
        }

        /// <summary>
        /// Returns a Result rather than the role directly, so a missing user or role can be
        /// reported through the result.
        /// </summary>
        public async Task<Result> GetUserRole(Guid userId)
        {
            var result = await _userManager.GetUserRole(userId);
            return result;
        }

        public async Task<Result> SetUserPassword(Guid userId, string password)
        {
            if (!_userAuthenticator.CanPerformAction(ActionType.ManageUsers))
                return new NotAuthorized();

            var result = await _userManager.SetUserPassword(userId, password);
            return result;
        }

        public IEnumerable<string> GetUserRoleFields()
        {
            return _userManager.GetUserRoleFields();
        }

        public IEnumerable<UserWithRoleIdDto> GetUsersWithRole(Guid roleId)
        {
            return _userManager.GetUsersWithRole(roleId);
        }

        /// <summary>
        /// Needs only ManageUserRoles even though it also changes the role of each listed user; the
        /// reassignment and removal both happen inside the single manager call.
        /// </summary>
        public async Task<Result> ReassignUserRolesAndRemoveRole(Guid roleId, UserWithRoleIdDto[] usersWithRoleId)
        {
            if (!_userAuthenticator.CanPerformAction(ActionType.ManageUserRoles))
                return new NotAuthorized();

            var result = await _userManager.ReassignUserRolesAndRemoveRole(roleId, usersWithRoleId);
            return result;
        }
    }
}
