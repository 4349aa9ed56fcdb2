/*
 * Packages diagnostic files for download. After an access check, it copies .txt and .json files
 * from the application data folder into a new temp folder. On macOS it also adds matching system
 * logs and install marker files. It then zips the folder, deletes it and streams the zip back. The
 * access check depends on configuration: a node set up as an IP-authenticated load-balancing
 * worker with a main node accepts only localhost connections, while any other node requires the
 * DownloadApplicationLogsAndConfig permission. A hidden endpoint returns one million random bytes.
 */
using Microsoft.AspNetCore.Mvc;
using System.IO.Compression;
using Microsoft.Extensions.DependencyInjection;
using System.Runtime.InteropServices;
using Microsoft.AspNetCore.Authorization;
using Obratia.Stanza.AppSettingsMigrator;
using Obratia.Stanza.Authentication;
using Obratia.Stanza.Settings;


namespace Obratia.Stanza.Controllers
{
    [Route("/api/support")]
    
    public class SupportController : Controller
    {
        private readonly IConfiguration _configuration;
        private readonly IServiceProvider _serviceProvider;
        /// <summary>
        /// These are matched against FileInfo.Extension, which includes the dot, using the array's
        /// default case-sensitive comparison, so "app.TXT" is not copied.
        /// </summary>
        private readonly string[] _fileExtensionsToCopy = [ ".txt", ".json" ];
        
        public SupportController(IConfiguration configuration, IServiceProvider serviceProvider)
        {
            _configuration = configuration;
            _serviceProvider = serviceProvider;
        }
        
        [HttpGet("logs-and-config")]
        public ActionResult GetLogsAndConfig()
        {
            if (!IsConnectionAuthenticated())
            {
                // A bare 403 with no body, unlike the project status endpoints.
                return StatusCode(403);
            }
            
            var srcPath = StanzaData.Path;
            
            // The "s" format gives a yyyy-MM-ddTHH:mm:ss stamp. Colons are stripped because
            // Windows file names cannot contain them, so a time of 14:05:09 becomes 140509 in the
            // name.
            var outputDirname = $"Obratia-Stanza-logs-{DateTime.UtcNow:s}".Replace(":", "");
            var outputFilename = $"{outputDirname}.zip";
            var tempOutputDirectory = Path.Combine(Path.GetTempPath(), $"{outputDirname}-{Guid.NewGuid():N}");
            // The zip goes beside the temp folder, not inside it, so zipping the folder cannot
            // include the archive itself.
            var tempOutputPath = $"{tempOutputDirectory}.zip";
            
            // Throws DirectoryNotFoundException if the data folder is missing. That exception
            // leaves the action before any zip is made.
            try
            {
                CopyFilesWithSpecificExtensionsToDirectory(srcPath, tempOutputDirectory);
                
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    // Only the top level of /var/log is scanned, keeping files whose names start with
                    // the product's reverse-domain prefix.
                    var unixMacLogsDirectory = new DirectoryInfo("/var/log");
                    if (unixMacLogsDirectory.Exists)
                    {
                        var filesToCopy = unixMacLogsDirectory
                            .EnumerateFiles()
                            .Where(x => x.Name.StartsWith("net.obratia.stanza"));

                        foreach (var file in filesToCopy)
                        {
                            var fileDest = Path.Combine(tempOutputDirectory, file.Name);

                            // Overwrite is off, so a name already copied from the data folder throws
                            // IOException instead of replacing it.
                            file.CopyTo(fileDest, false);
                        }
                    }

                    // File.Copy without overwrite also throws if the destination name is already
                    // taken.
                    if (System.IO.File.Exists("/tmp/stanza.preinstall"))
                    {
                        System.IO.File.Copy("/tmp/stanza.preinstall", Path.Combine(tempOutputDirectory, "stanza.preinstall"));
                    }

                    if (System.IO.File.Exists("/tmp/stanza.postinstall"))
                    {
                        System.IO.File.Copy("/tmp/stanza.postinstall", Path.Combine(tempOutputDirectory, "stanza.postinstall"));
                    }
                }

                // Each request gets its own temp names, so requests in the same second do not meet
                // each other's files.
                ZipFile.CreateFromDirectory(tempOutputDirectory, tempOutputPath);
            }
            finally
            {
                // Deleting recursively removes the copied files; only the zip stays in the temp
                // directory.
                if (Directory.Exists(tempOutputDirectory))
                    Directory.Delete(tempOutputDirectory, true);
            }
            
            // FileStreamResult disposes the stream once the response has been written, which
            // closes the zip file handle and deletes the zip.
            var fileStream = new FileStream(tempOutputPath, FileMode.Open, FileAccess.Read, FileShare.None, 4096, FileOptions.DeleteOnClose);
            return File(fileStream, "application/zip", outputFilename);
        }

        /// <summary>
        /// A scope is created so scoped authentication services can be resolved from the injected
        /// provider. In either branch, an unregistered service makes GetService return null, and
        /// the check then returns true.
        /// </summary>
        private bool IsConnectionAuthenticated()
        {
            using var scope = _serviceProvider.CreateScope();

            if (IsGlimWorker()) // if this is the GLIMWorker we need to check that the call is from localhost
            {
                var ipAuthenticator = scope.ServiceProvider.GetService<IIpAuthentication>();
                
                // The connection of the current request decides the outcome, so this must run
                // inside a request.
                if (ipAuthenticator != null && !ipAuthenticator.IsConnectionLocalHost(HttpContext.Connection))
                {
                    return false;
                }
            }
            else
            {
                var userAuthenticator = scope.ServiceProvider.GetService<IUserAuthenticator>();

                if (userAuthenticator != null && !userAuthenticator.CanPerformAction(ActionType.DownloadApplicationLogsAndConfig))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Copies only the top level of the source folder, ignoring subfolders. CreateDirectory
        /// does nothing if the destination already exists.
        /// </summary>
        private void CopyFilesWithSpecificExtensionsToDirectory(string sourceDirName, string destDirName)
        {
            // Get information about the source directory
            var dir = new DirectoryInfo(sourceDirName);

            // Check if the source directory exists
            if (!dir.Exists)
                throw new DirectoryNotFoundException($"Source directory does not exist or could not be found: {sourceDirName}");
            
            Directory.CreateDirectory(destDirName);

            // Get the file contents of the directory to copy.
            var filesToCopy = dir.EnumerateFiles()
                .Where(x => _fileExtensionsToCopy.Contains(x.Extension));

            foreach (var file in filesToCopy)
            {
                var fileDest = Path.Combine(destDirName, file.Name);
                
                file.CopyTo(fileDest, false);
            }
        }
        
        /// <summary>
        /// All conditions must hold. A worker with Enabled false or no MainNode counts as a regular
        /// node and goes through the user permission check. Both sections are bound from
        /// configuration on every call.
        /// </summary>
        private bool IsGlimWorker()
        {
            var loadBalanceSettings = _configuration.GetSection("LoadBalance").Get<LoadBalanceSettings>();
            var authenticationSettings = _configuration.GetSection("Authentication").Get<AuthenticationSettings>();
            
            return loadBalanceSettings is not null &&
                   authenticationSettings is not null &&
                   authenticationSettings.Type == AuthenticationType.None &&
                   loadBalanceSettings.Role == LoadBalanceSettings.RoleType.Worker &&
                   loadBalanceSettings.Enabled &&
                   loadBalanceSettings.MainNode != null;
        }

        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpGet("network-test")]
        public ActionResult GetNetworkTest()
        {
            // A new random buffer is built on every request, so each response carries exactly
            // 1,000,000 bytes of unrepeated data.
            var array = new byte[1000000];
            Random.Shared.NextBytes(array);

            return File(array, "application/octet-stream");
        }
    }
}
