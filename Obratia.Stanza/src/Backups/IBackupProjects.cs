/*
 * Writes chosen projects to a temporary backup file, lists a backup file's projects, and restores
 * a chosen subset; only the Set method receives a file.
 */
using Obratia.Stanza.SignalR.Dto;

namespace Obratia.Stanza.Backups;

public interface IBackupProjects
{
    Task<string> ExportProjectsToTempFile(HashSet<Guid> projectsToBackup);

    Task<IEnumerable<ProjectInfoDto>> SetBackupFileAndGetAllProjects(string file);

    Task<Result> RestoreProjects(bool overrideProjects, HashSet<Guid> projectsToRestore);
}
