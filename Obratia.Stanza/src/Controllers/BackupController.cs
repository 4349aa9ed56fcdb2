/*
 * Exposes three POST endpoints under /api/backup: export chosen projects as a downloadable .db
 * file, upload a backup file and list its projects, and restore projects. Every endpoint first
 * checks the ManageProjectsBackup permission. The file only reaches the backup service through the
 * upload call, since the restore request carries just a clear-database flag and project ids.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Obratia.Stanza.Authentication;
using Obratia.Stanza.Backups;
using Controller = Microsoft.AspNetCore.Mvc.Controller;

namespace Obratia.Stanza.Controllers
{
    [Route("/api/backup")]
    public class BackupController : Controller
    {
        private readonly IBackupProjects _backupProjects;
        private readonly IUserAuthenticator _userAuthenticator;

        public BackupController(IBackupProjects backupProjects, IUserAuthenticator userAuthenticator)
        {
            _backupProjects = backupProjects;
            _userAuthenticator = userAuthenticator;
        }

        /// <summary>
        /// HashSet collapses duplicate project ids sent in the JSON, so each project is exported
        /// once.
        /// </summary>
        public record CreateBackupRequest(string BackupFileName, HashSet<Guid> ProjectsToBackup);
        public record RestoreProjectsRequest(bool ClearDatabase, HashSet<Guid> ProjectsToRestore);

        [HttpPost("create")]
        public async Task<IActionResult> CreateBackup([FromBody] CreateBackupRequest createBackupRequest)
        {
            if (!_userAuthenticator.CanPerformAction(ActionType.ManageProjectsBackup))
            {
                // Plain 403 here, whereas Upload reports the same denial as a NotAuthorized result
                // object.
                return StatusCode(403);
            }
            Console.WriteLine(createBackupRequest);
            var file = await _backupProjects.ExportProjectsToTempFile(createBackupRequest.ProjectsToBackup);

            string destFileOnServer = file;
            // DeleteOnClose removes the exported temp file once the response stream is disposed;
            // the download name gets ".db" appended, so "weekly" becomes "weekly.db".
            return File(new FileStream(destFileOnServer, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.DeleteOnClose), "application/octet-stream", createBackupRequest.BackupFileName + ".db");
        }

        [HttpPost("upload")]
        public async Task<Result> Upload([FromForm(Name = "file")] IFormFile formFile)
        {
            if (!_userAuthenticator.CanPerformAction(ActionType.ManageProjectsBackup))
            {
                return new NotAuthorized();
            }
            // Model binding leaves this null when the form has no part named "file".
            if (formFile == null)
            {
                return new Failure("Specified file is empty");
            }
            // generate valid file path on current system
            var filePath = Path.ChangeExtension(Converters.Workflow.WflTools.GetTempName(), ".db");
            var stream = System.IO.File.Create(filePath);
            await using (stream)
            {
                // copy content to output stream
                await formFile.CopyToAsync(stream);
                // Closing before the service call flushes the copied bytes and releases this
                // handle, so the service can open the file by its path.
                stream.Close();
                // Gives the service the saved path and returns the project list it reads from that
                // file.
                var projectsInEpisode = await _backupProjects.SetBackupFileAndGetAllProjects(filePath);
                return new SuccessWithPayload<IEnumerable<SignalR.Dto.ProjectInfoDto>>(projectsInEpisode);
            }
        }

        [HttpPost("restore-projects")]
        public async Task<IActionResult> RestoreProjects([FromBody] RestoreProjectsRequest restoreProjectsRequest)
        {
            if (!_userAuthenticator.CanPerformAction(ActionType.ManageProjectsBackup))
            {
                return StatusCode(403);
            }

            Console.WriteLine(restoreProjectsRequest);
            var result = await _backupProjects.RestoreProjects(restoreProjectsRequest.ClearDatabase, restoreProjectsRequest.ProjectsToRestore);

            // Failure becomes 400 with its reason and Success becomes 200; any other result type
            // throws.
            return result switch
            {
                Failure failure => BadRequest(failure.Reason),
                Success => Ok(),
                _ => throw new ArgumentOutOfRangeException(nameof(result))
            };
        }
    }
}
