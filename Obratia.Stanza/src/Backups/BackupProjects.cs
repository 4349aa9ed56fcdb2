/*
 * Exports chosen projects, with their programs and paragraphs, into a new SQLite file, and
 * restores projects from such a file into the application database. Each file is opened through
 * its own StanzaDbContext with pooling off, migrated before use, and disposed in a finally block.
 * Restoring takes two calls in order. SetBackupFileAndGetAllProjects stores the file path in
 * instance state and lists the file's projects. RestoreProjects then reads that path, imports the
 * selected projects and clears it. The live database is reached through a fresh DI scope on each
 * call.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Obratia.Stanza.Migrations.DataMigrations;
using Obratia.Stanza.Persistence;
using Obratia.Stanza.SignalR.Dto;

namespace Obratia.Stanza.Backups;

public class BackupProjects(IServiceProvider serviceProvider, ILogger<BackupProjects> logger) : IBackupProjects
{
    /// <summary>
    /// Set by SetBackupFileAndGetAllProjects and cleared after a successful restore.
    /// RestoreProjects refuses to run while it is null or empty.
    /// </summary>
    private string? FilePath { get; set; }

    public async Task<string> ExportProjectsToTempFile(HashSet<Guid> projectsToBackup)
    {
        // A null set returns an empty string, and no temp file is created.
        if (projectsToBackup == null)
        {
            return string.Empty;
        }
        // Path.GetTempFileName creates an empty file, and the migration below builds the schema
        // inside it.
        string tmpFile = Path.GetTempFileName();

        logger.LogDebug("Exporting projects to temp file: {TempFile}", tmpFile);
        // With pooling off, no pooled connection keeps the file open after the context is
        // disposed.
        SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder { DataSource = tmpFile, Pooling = false };
        StanzaDbContext backupDbContext = new(builder.ConnectionString);

        try
        {
            // Creates every table in the empty file before any rows are inserted.
            await backupDbContext.Database.MigrateAsync();
            logger.LogDebug("Export database file '{TempFile}' migrated", tmpFile);

            using IServiceScope scope = serviceProvider.CreateScope();
            using StanzaDbContext dbContext = scope.ServiceProvider.GetRequiredService<StanzaDbContext>();

            // Include and ThenInclude load the whole graph (projects, their programs, and each
            // program's document paragraphs), so the copy holds more than bare project rows.
            var allProjectsQuery = dbContext.Projects.Include(project => project.Programs)
                .ThenInclude(program => program.Document.Paragraphs)
                .AsQueryable();

            // The filter here always applies, so an empty set exports no projects. In the restore
            // helper, an empty set means all projects.
            allProjectsQuery = allProjectsQuery.Where(p => projectsToBackup.Contains(p.Id));

            List<Project> projects = await allProjectsQuery.ToListAsync();

            // Entities loaded from the live context are added to the backup context as new rows
            // and keep their Ids.
            await backupDbContext.Projects.AddRangeAsync(projects);
            await backupDbContext.SaveChangesRetryAsync(logger, nameof(ExportProjectsToTempFile));
            logger.LogInformation("Exported {ProjectCount} projects to '{TempFile}'", projects.Count, tmpFile);
            return tmpFile;
        }
        finally
        {
            // Runs even when migration or saving throws, so the file's context is always released.
            await backupDbContext.DisposeAsync();
        }
    }

    public async Task<IEnumerable<ProjectInfoDto>> SetBackupFileAndGetAllProjects(string filePath)
    {
        // The path is stored before the file is read; RestoreProjects later uses this same file.
        FilePath = filePath;
        var projects = await GetAllProjectsFromDbFileAsync(filePath, logger);
        return projects.Select(ProjectInfoDto.FromProject);
    }

    public async Task<Result> RestoreProjects(bool overrideProjects, HashSet<Guid> projectsToRestore)
    {
        if (string.IsNullOrEmpty(FilePath))
        {
            return new Failure("Backup file should be loaded first");
        }

        if (projectsToRestore == null)
        {
            return new Failure("Projects to restore should not be null");
        }

        logger.LogDebug("Importing projects from database file '{FilePath}'", FilePath);
        logger.LogTrace("Projects to restore: {ProjectsToRestore}", string.Join(", ", projectsToRestore));
        logger.LogTrace("Override database: {OverrideDatabase}", overrideProjects);

        using IServiceScope scope = serviceProvider.CreateScope();
        using StanzaDbContext dbContext = scope.ServiceProvider.GetRequiredService<StanzaDbContext>();

        // Because the helper skips filtering for an empty set, an empty projectsToRestore restores
        // every project in the file.
        var projects = await GetProjectsFromDbFileAsync(FilePath, projectsToRestore, logger);
        // The delete of all existing projects is saved before the restored ones are added. This
        // lets restored projects keep their original Ids without clashing with the rows being
        // removed.
        if (overrideProjects)
        {
            dbContext.Projects.RemoveRange(dbContext.Projects);
            await dbContext.SaveChangesRetryAsync(logger, nameof(RestoreProjects));
            dbContext.AddRange(projects);
        }
        else
        {
            // Existing project Ids are loaded into memory once and used for the collision check
            // below.
            var existingProjectIds = dbContext.Projects.Select(p => p.Id).ToHashSet();
            // Re-write changed Ids
            foreach (var project in projects.Where(p => existingProjectIds.Contains(p.Id)))
            {
                project.Id = Guid.NewGuid();
                project.Updated = DateTime.UtcNow;
                project.Name += " (imported)";
                foreach (var program in project.Programs)
                {
                    program.Id = Guid.NewGuid();
                }
            }

            foreach (var project in projects)
            {
                foreach (var program in project.Programs)
                {
                    // This second pass catches program Ids that still collide one by one, even
                    // inside projects whose own Id did not clash. It runs one query per program.
                    if (dbContext.Programs.Any(p => p.Id == program.Id))
                    {
                        program.Id = Guid.NewGuid();
                    }

                    foreach (var paragraph in program.Document.Paragraphs)
                    {
                        // Zero is the unset value for an int key, so EF Core generates new
                        // paragraph keys instead of reusing the file's values.
                        paragraph.Id = 0;
                    }
                }
            }

            dbContext.AddRange(projects);
        }

        // One save commits all the added projects, whichever branch ran.
        await dbContext.SaveChangesRetryAsync(logger, nameof(RestoreProjects));

        logger.LogInformation("Imported {ProjectCount} projects from database file '{FilePath}'", projects.Count, FilePath);
        // Clearing the path means another restore needs the file loaded again first.
        FilePath = string.Empty;
        return new Success();
    }

    // Shared helper methods
    private static Task<List<Project>> GetAllProjectsFromDbFileAsync(string filepath, ILogger logger)
    {
        // A null filter means every project in the file is returned.
        return GetProjectsFromDbFileAsync(filepath, null, logger);
    }

    private static async Task<List<Project>> GetProjectsFromDbFileAsync(string filepath, HashSet<Guid>? projectIds, ILogger logger)
    {
        var builder = new SqliteConnectionStringBuilder { DataSource = filepath, Pooling = false };
        var dbContext = new StanzaDbContext(builder.ConnectionString);
        try
        {
            // Upgrades an older backup file to the current schema before querying. This writes to
            // the file being read.
            await dbContext.Database.MigrateAsync();
            // Runs the TtmlDocument data migration against the file's context after the schema
            // migration.
            Migrations.DataMigrations.TtmlDocument.MigrateUp(logger, dbContext);
            var allProjectsQuery = dbContext.Projects
                .Include(project => project.Programs)
                .ThenInclude(program => program.Document.Paragraphs)
                .AsQueryable();
            // Both null and empty sets leave the query unfiltered.
            if (projectIds != null && projectIds.Any())
            {
                allProjectsQuery = allProjectsQuery.Where(p => projectIds.Contains(p.Id));
            }

            var projects = await allProjectsQuery.ToListAsync();
            return projects;
        }
        finally
        {
            await dbContext.DisposeAsync();
        }
    }
}
