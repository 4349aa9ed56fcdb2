/*
 * Upgrades the project database while the hosted service is being constructed, so the work
 * finishes before any service starts; StartAsync and StopAsync do nothing. It first deletes a
 * database that has tables but no migrations history. It then steps through the schema migrations
 * in a fixed order, running data conversions or a file backup around chosen steps. Finally it runs
 * the TtmlDocument data migration when unmigrated programs remain. Static helpers back up the
 * database files, revert to the TtmlDocument schema, and upgrade an imported backup.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Hosting;
using Obratia.Stanza.Migrations.DataMigrations;
using Obratia.Stanza.Persistence;
using Obratia.Stanza.AppSettingsMigrator;

namespace Obratia.Stanza.Migrations;

public class MigrationService : IHostedService
{
    private readonly IReadOnlyList<HistoryRow> appliedMigrations;

    public MigrationService(IServiceProvider serviceProvider)
    {
        using var scope = serviceProvider.CreateScope();
        var logger = (ILogger<MigrationService>)scope.ServiceProvider.GetRequiredService(typeof(ILogger<MigrationService>));

        using var dbContext = scope.ServiceProvider.GetRequiredService<StanzaDbContext>();
        var migrationsHistory = dbContext.Database.GetInfrastructure().GetRequiredService<IHistoryRepository>();

        logger.LogInformation("Starting database migration service");

        // The applied list is read once, before any change, and ApplyMigration checks against it
        // to skip steps already done.
        appliedMigrations = migrationsHistory.GetAppliedMigrations();

        EnsureDatabaseCreated(logger, dbContext);
        Migrate(logger, dbContext);
    }

    private static void EnsureDatabaseCreated(ILogger logger, StanzaDbContext dbContext)
    {
        var databaseCreator = dbContext.Database.GetInfrastructure().GetRequiredService<IRelationalDatabaseCreator>();
        var migrationsHistory = dbContext.Database.GetInfrastructure().GetRequiredService<IHistoryRepository>();

        logger.LogInformation("Checking if migration is needed");

        var databaseExists = databaseCreator.Exists();
        logger.LogInformation("Database exists: {DatabaseExists}", databaseExists);

        var hasTables = databaseCreator.HasTables();
        logger.LogInformation("Database has tables: {HasTables}", hasTables);

        var hasHistoryTable = migrationsHistory.Exists();
        logger.LogInformation("Database has history table: {HasHistoryTable}", hasHistoryTable);

        // A database with tables but no history cannot be matched to any migration, so it is
        // dropped. The migrator then builds the schema from scratch.
        if (databaseExists && hasTables && !hasHistoryTable)
        {
            logger.LogInformation("Found the database that has tables but no migration table. Deleting the database");
            dbContext.Database.EnsureDeleted();
        }
    }

    private void Migrate(ILogger logger, StanzaDbContext dbContext)
    {
        logger.LogInformation("Migrating database");

        var migrator = dbContext.Database.GetService<IMigrator>();
        // Each call targets the next migration in turn. Hooks therefore run at exact points
        // between steps, and the order must follow the migrations' own order.
        ApplyMigration(migrator, "20220119180127_InitialCreate");
        ApplyMigration(migrator, "20220217164144_Validation");
        // This hook runs before the schema step and works on the raw database connection.
        ApplyMigration(migrator, "20220721121525_ChangeCaptionIdsFromGuidToBase64EncodedUint32",
            () =>
            {
                using var connection = dbContext.Database.GetDbConnection();
                _20220721121525_ChangeCaptionIdsFromGuidToBase64EncodedUint32.Migrate(logger, connection);
            });
        // These hooks run after their schema step has been applied.
        ApplyMigration(migrator, "20221129171553_AddUsersAndRoles", null, () =>
        {
            using var connection = dbContext.Database.GetDbConnection();
            _20221129171553_AddUsersAndRoles.Migrate(logger, connection);
        });
        ApplyMigration(migrator, "20230215132720_AddProjectStatuses", null, () =>
        {
            using var connection = dbContext.Database.GetDbConnection();
            _20230215132720_AddProjectStatuses.Migrate(logger, connection);
        });
        ApplyMigration(migrator, "20230222154336_FixOnDeleteActionWhenUserRoleDeleted");
        ApplyMigration(migrator, "20230222180836_TimecodeTrack");
        ApplyMigration(migrator, "20240314212144_UndoRedo");
        // The database files are copied before this step changes the schema.
        ApplyMigration(migrator, "20240505192508_TtmlDocument", () => Backup(logger));
        ApplyMigration(migrator, "20260213221554_OptimizeDatabase");
        // This check runs on every start, so the data migration can also finish work left from an
        // earlier run.
        if (DataMigrations.TtmlDocument.NeedsMigration(dbContext))
        {
            logger.LogInformation("Running TtmlDocument data migration to extract unmigrated paragraphs from XML");
            DataMigrations.TtmlDocument.MigrateUp(logger, dbContext);
        }
        else
        {
            logger.LogInformation("Skipping TtmlDocument data migration - no unmigrated programs found");
        }

        logger.LogInformation("Database migrated");
    }

    public static void Backup(ILogger logger)
    {
        // Each backup goes to its own folder named by local time to the second, under
        // StanzaData.Path/backups/db.
        var path = Path.Combine(StanzaData.Path, "backups", "db", $"{DateTime.Now:yyyyMMddTHHmmss}");
        Directory.CreateDirectory(path);
        logger.LogInformation("Pre-migration database backup to {backupPath}", path);
        // Every file whose name starts with "stanza.db" in the data folder is copied.
        var files = Directory.EnumerateFiles(StanzaData.Path, "stanza.db*");
        foreach (var file in files)
        {
            try
            {
                File.Copy(file, Path.Combine(path, Path.GetFileName(file)));
            }
            catch (Exception e)
            {
                // A file that fails to copy is logged, and the rest are still copied.
                logger.LogError(e, "{message}", e.Message);
            }
        }
    }

    public static void MigrateDown(ILogger logger, StanzaDbContext dbContext)
    {
        logger.LogInformation("Down migrating database");

        var migrator = dbContext.Database.GetService<IMigrator>();
        Backup(logger);
        // Migrating to an earlier target reverts every migration applied after it.
        migrator.Migrate("20240505192508_TtmlDocument");
        logger.LogInformation("Database down migrated.");
    }

    /// <summary>
    /// Applies schema migrations to an imported backup database.
    /// </summary>
    public static void MigrateBackup(ILogger logger, StanzaDbContext dbContext)
    {
        logger.LogInformation("Migrating imported backup database");

        var migrator = dbContext.Database.GetService<IMigrator>();
        // The imported database goes straight to the latest schema, and the per-step hooks and
        // backup used in Migrate are not run.
        migrator.Migrate("20260213221554_OptimizeDatabase");
        if (DataMigrations.TtmlDocument.NeedsMigration(dbContext))
        {
            logger.LogInformation("Running TtmlDocument data migration on imported database");
            DataMigrations.TtmlDocument.MigrateUp(logger, dbContext);
        }

        logger.LogInformation("Imported backup database migrated");
    }

    private void ApplyMigration(IMigrator migrator, string migration, Action? before = null, Action? after = null)
    {
        // A migration already in the start-up history skips both its hooks as well as the schema
        // step.
        if (appliedMigrations.Any(m => m.MigrationId == migration))
        {
            return;
        }
        before?.Invoke();
        migrator.Migrate(migration);
        after?.Invoke();
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
}
