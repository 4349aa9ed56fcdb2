/*
 * Rebuilds the ProjectStatuses table with a UNIQUE StepNumber column and seeds it with seven
 * built-in statuses numbered 0 to 6, all inside one transaction. Dropping the table discards any
 * existing rows, so the seeded list is its entire content afterwards. On any exception the work is
 * rolled back and the exception rethrown.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Data;
using System.Data.Common;
using Obratia.Stanza.Persistence;

namespace Obratia.Stanza.Migrations.DataMigrations;
internal static class _20230215132720_AddProjectStatuses
{
	public static void Migrate(ILogger logger, DbConnection dbConnection)
	{
		logger.LogInformation("Adding built-in project statuses");

		dbConnection.Open();
		using var transaction = dbConnection.BeginTransaction();

		try
		{
			logger.LogInformation("Altering ProjectStatuses table (adding UNIQUE constraint to StepNumber)");

			using var command = dbConnection.CreateCommand();

			logger.LogInformation("Dropping old ProjectStatuses table");
			// The table is dropped and recreated rather than altered, so any rows it held are
			// lost.
			command.CommandText = "DROP TABLE \"ProjectStatuses\";";
			command.ExecuteNonQuery();
			logger.LogInformation("ProjectStatuses table dropped");

			logger.LogInformation("Creating new ProjectStatuses table (with StepNumber UNIQUE constraint)");
			// UNIQUE on StepNumber makes any second status with an existing step number fail to
			// insert.
			command.CommandText = @"
CREATE TABLE ""ProjectStatuses"" (
    ""Id"" TEXT NOT NULL CONSTRAINT ""PK_ProjectStatuses"" PRIMARY KEY,
    ""StepNumber"" INTEGER NOT NULL UNIQUE,
    ""Name"" TEXT NULL
);
";
			command.ExecuteNonQuery();
			logger.LogInformation("ProjectStatuses table created");

			// Step numbers run 0 to 6 with no repeats, as the UNIQUE constraint requires, and each
			// Id is taken from its ProjectStatus instance.
			var statuses = new ProjectStatus[]
			{
				new ProjectStatus(0, "New"),
				new ProjectStatus(1, "Captioning In Progress"),
				new ProjectStatus(2, "Ready For Review"),
				new ProjectStatus(3, "Review In Progress"),
				new ProjectStatus(4, "Ready To Export"),
				new ProjectStatus(5, "Complete"),
				new ProjectStatus(6, "Archived"),
			};

			using (var projectStatusesCommand = dbConnection.CreateCommand())
			{
				projectStatusesCommand.CommandText =
					"INSERT INTO \"ProjectStatuses\" (\"Id\", \"StepNumber\", \"Name\") " +
					"VALUES (@Id, @StepNumber, @Name);";

				// Parameters are built once and reused for every status row.
				var idParameter = projectStatusesCommand.CreateParameter();
				idParameter.DbType = DbType.Guid;
				idParameter.ParameterName = "@Id";
				projectStatusesCommand.Parameters.Add(idParameter);

				var stepNumberParameter = projectStatusesCommand.CreateParameter();
				stepNumberParameter.DbType = DbType.Int32;
				stepNumberParameter.ParameterName = "@StepNumber";
				projectStatusesCommand.Parameters.Add(stepNumberParameter);

				var nameParameter = projectStatusesCommand.CreateParameter();
				nameParameter.DbType = DbType.String;
				nameParameter.ParameterName = "@Name";
				projectStatusesCommand.Parameters.Add(nameParameter);

				foreach (var status in statuses)
				{
					projectStatusesCommand.Parameters["@Id"].Value = status.Id;
					projectStatusesCommand.Parameters["@StepNumber"].Value = status.StepNumber;
					projectStatusesCommand.Parameters["@Name"].Value = status.Name;
					projectStatusesCommand.ExecuteNonQuery();

					logger.LogInformation("Added built-in status: '{StatusName}'", status.Name);
				}
			}

			// The drop, the create and all seven inserts are committed together only after every
			// step has succeeded.
			transaction.Commit();
		}
		catch (Exception e)
		{
			// Rolling back here undoes the inserts along with the drop and create.
			logger.LogError(e, "An exception occurred while adding project statuses, rolling transaction back");
			transaction.Rollback();
			throw;
		}
	}
}
