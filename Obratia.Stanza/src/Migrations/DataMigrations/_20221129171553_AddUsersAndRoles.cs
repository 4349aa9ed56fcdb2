/*
 * Seeds the built-in user roles and a single administrator account inside one database
 * transaction. The three roles are inserted first with fixed ids from UserManager, and then the
 * administrator user is inserted referencing the administrator role id, so the role rows must go
 * in before the user. Any failure logs the exception, rolls back every insert made in this run and
 * rethrows.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Data;
using System.Data.Common;
using Obratia.Stanza.Authentication;
using Obratia.Stanza.Persistence;

namespace Obratia.Stanza.Migrations.DataMigrations;

internal static class _20221129171553_AddUsersAndRoles
{
	public static void Migrate(ILogger logger, DbConnection dbConnection)
	{
		logger.LogInformation("Adding built-in user roles and users");

		dbConnection.Open();
		// The role and user inserts share this transaction, so a partial seed is never committed.
		using var transaction = dbConnection.BeginTransaction();

		try
		{
			// Administrator receives every flag in ActionTypeExt.All, while the other two roles
			// carry fixed flag values.
			var userRoles = new UserRole[]
			{
				new UserRole("Administrator", (int)ActionTypeExt.All) { Id = UserManager.AdministratorRoleId },
				new UserRole("Captioner", 488) { Id = UserManager.CaptionerRoleId },
				new UserRole("Reviewer", 128) { Id = UserManager.ReviewerRoleId },
			};

			using (var userRoleCommand = dbConnection.CreateCommand())
			{
				userRoleCommand.CommandText =
					"INSERT INTO \"UserRoles\" (\"Id\", \"Name\", \"PermissionFlags\") " +
					"VALUES (@Id, @Name, @PermissionFlags);";

				// Parameters are created once, and their values are replaced for each role before
				// each ExecuteNonQuery.
				var idParameter = userRoleCommand.CreateParameter();
				idParameter.DbType = DbType.Guid;
				idParameter.ParameterName = "@Id";
				userRoleCommand.Parameters.Add(idParameter);

				var nameParameter = userRoleCommand.CreateParameter();
				nameParameter.DbType = DbType.String;
				nameParameter.ParameterName = "@Name";
				userRoleCommand.Parameters.Add(nameParameter);

				var permissionFlagsParameter = userRoleCommand.CreateParameter();
				permissionFlagsParameter.DbType = DbType.Int32;
				permissionFlagsParameter.ParameterName = "@PermissionFlags";
				userRoleCommand.Parameters.Add(permissionFlagsParameter);

				foreach (var userRole in userRoles)
				{
					userRoleCommand.Parameters["@Id"].Value = userRole.Id;
					userRoleCommand.Parameters["@Name"].Value = userRole.Name;
					userRoleCommand.Parameters["@PermissionFlags"].Value = userRole.PermissionFlags;
					userRoleCommand.ExecuteNonQuery();

					logger.LogInformation("Added built-in user role: '{UserRoleName}'", userRole.Name);
				}
			}

			// The fixed built-in password is hashed here, and the salt, hash and iteration count
			// are all stored so the same hash can be reproduced from those inputs.
			var (salt, passwordHash, iterationCount) = Hasher.HashPassword("admin");

			using (var userCommand = dbConnection.CreateCommand())
			{
				userCommand.CommandText =
					"INSERT INTO \"Users\" (\"Id\", \"Name\", \"PasswordHash\", \"Salt\", \"IterationCount\", \"UserRoleId\") " +
					"VALUES (@Id, @Name, @PasswordHash, @Salt, @IterationCount, @UserRoleId);";

				var idParameter = userCommand.CreateParameter();
				idParameter.DbType = DbType.Guid;
				idParameter.ParameterName = "@Id";
				userCommand.Parameters.Add(idParameter);

				var nameParameter = userCommand.CreateParameter();
				nameParameter.DbType = DbType.String;
				nameParameter.ParameterName = "@Name";
				userCommand.Parameters.Add(nameParameter);

				var passwordHashParameter = userCommand.CreateParameter();
				passwordHashParameter.DbType = DbType.String;
				passwordHashParameter.ParameterName = "@PasswordHash";
				userCommand.Parameters.Add(passwordHashParameter);

				var saltParameter = userCommand.CreateParameter();
				saltParameter.DbType = DbType.String;
				saltParameter.ParameterName = "@Salt";
				userCommand.Parameters.Add(saltParameter);

				var iterationCountParameter = userCommand.CreateParameter();
				iterationCountParameter.DbType = DbType.Int32;
				iterationCountParameter.ParameterName = "@IterationCount";
				userCommand.Parameters.Add(iterationCountParameter);

				var userRoleIdParameter = userCommand.CreateParameter();
				userRoleIdParameter.DbType = DbType.Guid;
				userRoleIdParameter.ParameterName = "@UserRoleId";
				userCommand.Parameters.Add(userRoleIdParameter);

				// The user's role id must equal the Administrator role id inserted above for the
				// reference to resolve.
				userCommand.Parameters["@Id"].Value = UserManager.AdministratorId;
				userCommand.Parameters["@Name"].Value = "Administrator";
				userCommand.Parameters["@PasswordHash"].Value = passwordHash;
				userCommand.Parameters["@Salt"].Value = salt;
				userCommand.Parameters["@IterationCount"].Value = iterationCount;
				userCommand.Parameters["@UserRoleId"].Value = UserManager.AdministratorRoleId;
				userCommand.ExecuteNonQuery();

				logger.LogInformation("Added built-in administrator user");
			}

			// Commit runs only after all three roles and the user have been written.
			transaction.Commit();
		}
		catch (Exception e)
		{
			logger.LogError(e, "An exception occurred while adding user roles and administrator user, rolling transaction back");
			transaction.Rollback();
			// Rethrowing after the rollback passes the failure on to the caller instead of
			// treating the migration as done.
			throw;
		}
	}
}
