/*
 * Manages built-in users and roles; every changing call returns Task<Result>, while the list
 * getters return plain enumerables of DTOs or strings.
 */
using Obratia.Stanza.Authentication;
using Obratia.Stanza.SignalR.Dto;

namespace Obratia.Stanza.Authentication
{
    public interface IUserManager
    {
        Task<Result> AddUser(string name, string password, Guid roleId);

        Task<Result> RemoveUser(Guid userId);

        Task<Result> UpdateUser(Guid userId, string userName, Guid userRoleId);

        /// <summary>
        /// Needs the old password, unlike SetUserPassword, which sets a password directly by user
        /// id.
        /// </summary>
        Task<Result> UpdateUserPassword(Guid userId, string oldPassword, string newPassword);

        IEnumerable<UserDto> GetUsers();

        /// <summary>
        /// Role permissions arrive as a collection of ActionType values rather than as one combined
        /// flags value.
        /// </summary>
        Task<Result> AddUsersRole(string name, ICollection<ActionType> selectedFields);

        Task<Result> RemoveUsersRole(Guid roleId);

        Task<Result> UpdateUsersRole(UserRoleDto updatedRole);

        IEnumerable<UserRoleDto> GetUserRoles();

        Task<Result> GetLoggedUserInfo(string userName);

        Task<Result> GetUserRole(Guid userId);

        Task<Result> SetUserPassword(Guid userId, string password);

        IEnumerable<string> GetUserRoleFields();

        IEnumerable<UserWithRoleIdDto> GetUsersWithRole(Guid roleId);

        /// <summary>
        /// Takes the role to remove together with users that each carry a role id, all in one call.
        /// </summary>
        Task<Result> ReassignUserRolesAndRemoveRole(Guid roleId, UserWithRoleIdDto[] usersWithRoleId);
    }
}
