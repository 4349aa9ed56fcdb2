/*
 * Exposes HTTP endpoints under api/users for listing users and roles, reporting the caller's
 * authentication state, issuing signed JWTs and managing users and roles. Read endpoints pass
 * straight to IUserManager. Each write endpoint first asks IUserAuthenticator whether the caller
 * may perform ManageUsers or ManageUserRoles and returns NotAuthorized otherwise.
 * GenerateJsonWebToken builds tokens from JwtSettings, either for a caller who is already
 * authenticated (token) or after a credential check (jwt-login).
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using Obratia.Glimpse.Core;
using Obratia.Stanza.Authentication;
using Obratia.Stanza.Persistence;
using Obratia.Stanza.SignalR.Dto;
using Obratia.Stanza.Settings;

namespace Obratia.Stanza.Controllers
{
	[Route("api/users")]
	public class UsersController : Controller
	{
		private readonly IUserManager _userManager;
		private readonly IUserAuthenticator _userAuthenticator;
		/// <summary>
		/// Read once from the options at construction. Key and Issuer feed every token this
		/// controller signs.
		/// </summary>
		private readonly JwtSettings _jwtSettings;

		public UsersController(IUserManager userManager, IUserAuthenticator userAuthenticator, IOptions<JwtSettings> jwtSettings)
		{
			_userManager = userManager;
			_userAuthenticator = userAuthenticator;
			_jwtSettings = jwtSettings.Value;
		}

		[HttpGet]
		[AllowAnonymous]
		public IEnumerable<UserDto> GetUsers()
		{
			return _userManager.GetUsers();
		}

		[HttpGet("me")]
		[AllowAnonymous]
		public ActionResult<AuthenticationResult> GetAuthentication()
		{
			// Anonymous object. When the request has no identity, IsAuthenticated and UserName
			// serialize as null. The third property takes its name from the Authentication member.
			return Json(new
			{
				IsAuthenticated = HttpContext.User.Identity?.IsAuthenticated,
				UserName = HttpContext.User.Identity?.Name,
				_userAuthenticator.Authentication
			});
		}

		[HttpGet("token")]
		[ApiExplorerSettings(IgnoreApi = false)]
		public ActionResult<JwtResult> GetToken()
		{
			var  isAuthenticated = User.Identity?.IsAuthenticated;
			// The value is a nullable bool, so both a missing identity (null) and an
			// unauthenticated identity (false) end in 401 before any token is created.
			if (!isAuthenticated.HasValue || !isAuthenticated.Value)
			{
				return Unauthorized();
			}

			var token = GenerateJsonWebToken(User.Identity?.Name);
			return Ok(new { Token = token });
		}

		[HttpPost("jwt-login")]
		[AllowAnonymous]
		[ApiExplorerSettings(IgnoreApi = false)]
		public ActionResult<JwtResult> JwtLogin([FromBody] JwtLogInModel model)
		{
			var authenticationResult = _userAuthenticator.Authenticate(model.UserName, model.Password);

			// None is tested before IsAuthenticated. A None result therefore redirects to the site
			// root whatever its IsAuthenticated says, and only other types can reach 401 or a
			// token.
			if (authenticationResult.AuthenticationType == AuthenticationType.None)
			{
				return Redirect("/");
			}
			else if (!authenticationResult.IsAuthenticated)
			{
				return Unauthorized();
			}

			var token = GenerateJsonWebToken(model.UserName);
			return Ok(new { Token = token });
		}

		private string GenerateJsonWebToken(string userName)
		{
			// The UTF-8 bytes of the configured Key become the HMAC-SHA256 secret. Any validator
			// must use the same bytes to accept these tokens.
			var issuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_jwtSettings.Key));
			var credentials = new SigningCredentials(issuerSigningKey, SecurityAlgorithms.HmacSha256);
			var claims = new List<Claim>
			{
				new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name", userName),
			};
			// Issuer fills both the issuer and the audience. Expiry is 120 minutes after the
			// current local time.
			var token = new JwtSecurityToken(
				issuer: _jwtSettings.Issuer,
				audience: _jwtSettings.Issuer,
				claims: claims,
				expires: (DateTime?)DateTime.Now.AddMinutes(120),
				signingCredentials: credentials);
			return new JwtSecurityTokenHandler().WriteToken(token);
		}

		[HttpGet("{userId}/role")]
		[AllowAnonymous]
		[ProducesResponseType(200, Type = typeof(SuccessWithPayload<UserRole>))]
		public async Task<Result> GetUserRole(Guid userId)
		{
			return await _userManager.GetUserRole(userId);
		}

		[HttpGet("roles")]
		[AllowAnonymous]
		public IEnumerable<UserRoleDto> GetUserRoles()
		{
			return _userManager.GetUserRoles();
		}

		[HttpPost]
		public async Task<Result> AddUser([FromBody] AddUserRequest request)
		{
			// The permission check runs before any manager call, so a refused caller causes no
			// change and gets NotAuthorized as a Result rather than an HTTP error status.
			if (!_userAuthenticator.CanPerformAction(ActionType.ManageUsers))
				return new NotAuthorized();

			return await _userManager.AddUser(request.Name, request.Password, request.RoleId);
		}

		[HttpDelete("{userId}")]
		public async Task<Result> RemoveUser(Guid userId)
		{
			if (!_userAuthenticator.CanPerformAction(ActionType.ManageUsers))
				return new NotAuthorized();

			return await _userManager.RemoveUser(userId);
		}

		[HttpPost("{userId}/set-role")]
		public async Task<Result> UpdateUserRole(Guid userId, [FromBody] UpdateUserRoleRequest request)
		{
			if (!_userAuthenticator.CanPerformAction(ActionType.ManageUsers))
				return new NotAuthorized();

			return await _userManager.UpdateUser(userId, request.UserName, request.UserRoleId);
		}

		[HttpPost("{userId}/change-password/")]
		public async Task<Result> UpdateUserPassword(Guid userId, [FromBody] ChangePasswordRequest request)
		{
			if (!_userAuthenticator.CanPerformAction(ActionType.ManageUsers))
				return new NotAuthorized();

			return await _userManager.UpdateUserPassword(userId, request.OldPassword, request.NewPassword);
		}

		[HttpPost("roles")]
		public async Task<Result> AddUsersRole([FromBody] AddUsersRoleRequest request)
		{
			if (!_userAuthenticator.CanPerformAction(ActionType.ManageUserRoles))
				return new NotAuthorized();

			return await _userManager.AddUsersRole(request.Name, request.SelectedFields);
		}

		[HttpDelete("roles/{userRoleId}")]
		public async Task<Result> RemoveUsersRole(Guid userRoleId)
		{
			if (!_userAuthenticator.CanPerformAction(ActionType.ManageUserRoles))
				return new NotAuthorized();

			return await _userManager.RemoveUsersRole(userRoleId);
		}

		[HttpPut("role/{userRoleId}")]
		public async Task<Result> UpdateUsersRole(Guid userRoleId, [FromBody] UserRoleDto updatedRole)
		{
			if (!_userAuthenticator.CanPerformAction(ActionType.ManageUserRoles))
				return new NotAuthorized();

			// The id from the route replaces any id sent in the body. Only Name and Privileges are
			// taken from the request.
			return await _userManager.UpdateUsersRole(new UserRoleDto(userRoleId, updatedRole.Name, updatedRole.Privileges));
		}

		[HttpPost("{userId}/set-password")]
		public async Task<Result> SetUserPassword(Guid userId, [FromBody] string password)
		{
			if (!_userAuthenticator.CanPerformAction(ActionType.ManageUsers))
				return new NotAuthorized();

			return await _userManager.SetUserPassword(userId, password);
		}

		/// <summary>
		/// Bound from the JSON body of jwt-login. Its UserName also becomes the token's name claim.
		/// </summary>
		public class JwtLogInModel
		{
			public string UserName { get; set; }
			public string Password { get; set; }
		}
	}
}
