/*
 * Reads the leftover TTML strings with raw SQL on the context's own connection, parses each into
 * its program's document with FromTtml, saves through EF Core, then blanks that program's legacy
 * value with a separate raw update. Both public methods first look up the column in SQLite's table
 * info, so NeedsMigration and MigrateUp agree on which rows still count as pending.
 */
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Obratia.Stanza.Persistence;

namespace Obratia.Stanza.Migrations.DataMigrations;

/// <summary>
/// Moves each program's TTML text from the legacy Programs.Ttml column into the TtmlDocument
/// columns and Paragraph rows (schema migration 20240505192508_TtmlDocument). A migrated program's
/// Ttml is emptied, so the migration picks up only what is left and does nothing on a database
/// without the legacy column.
/// </summary>
public static class TtmlDocument
{
    public static bool NeedsMigration(StanzaDbContext dbContext)
    {
        if (!HasLegacyColumn(dbContext))
        {
            return false;
        }

        using var command = CreateCommand(dbContext, "SELECT COUNT(*) FROM Programs WHERE Ttml IS NOT NULL AND Ttml <> '';");
        return Convert.ToInt64(command.ExecuteScalar()) > 0;
    }

    public static void MigrateUp(ILogger logger, StanzaDbContext dbContext)
    {
        if (!HasLegacyColumn(dbContext))
        {
            return;
        }

        // All rows are read into this list first so that the reader is closed before the EF
        // queries and updates below use the same connection.
        var legacy = new List<(string Id, string Ttml)>();
        using (var command = CreateCommand(dbContext, "SELECT Id, Ttml FROM Programs WHERE Ttml IS NOT NULL AND Ttml <> '';"))
        using (var reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                legacy.Add((reader.GetString(0), reader.GetString(1)));
            }
        }

        foreach (var (id, ttml) in legacy)
        {
            var programId = Guid.Parse(id);
            var program = dbContext.Programs
                .Include(p => p.Document.Paragraphs)
                .FirstOrDefault(p => p.Id == programId);
            // An Id with no matching program is skipped and keeps its Ttml, so NeedsMigration
            // keeps reporting it.
            if (program == null)
            {
                continue;
            }

            try
            {
                program.Document.FromTtml(ttml);
            }
            catch (Exception e)
            {
                logger.LogError(e, "Could not parse ttml of program '{ProgramName}' (Id: {ProgramId}); it stays unmigrated",
                    program.Name, program.Id);
                continue;
            }

            // Saving comes before the blanking update, so if saving throws, the legacy text stays
            // and a later run picks the program up again.
            dbContext.SaveChanges();
            dbContext.Database.ExecuteSqlRaw("UPDATE Programs SET Ttml = '' WHERE Id = {0};", id);
            logger.LogInformation("Migrated program '{ProgramName}' (Id: {ProgramId}) to paragraphs", program.Name, program.Id);
        }
    }

    private static bool HasLegacyColumn(StanzaDbContext dbContext)
    {
        using var command = CreateCommand(dbContext, "SELECT COUNT(*) FROM pragma_table_info('Programs') WHERE name = 'Ttml';");
        return Convert.ToInt64(command.ExecuteScalar()) > 0;
    }

    /// <summary>
    /// Opens the context's connection so the raw command can run on it; the caller owns and
    /// disposes the returned command.
    /// </summary>
    private static DbCommand CreateCommand(StanzaDbContext dbContext, string sql)
    {
        dbContext.Database.OpenConnection();
        var command = dbContext.Database.GetDbConnection().CreateCommand();
        command.CommandText = sql;
        return command;
    }
}
