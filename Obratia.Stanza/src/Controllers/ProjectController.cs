/*
 * Exposes an ASP.NET Core HTTP API for caption projects and their programs: listing, creating,
 * updating and removing projects, importing and downloading program TTML, probing media and
 * subtitle formats, and starting long-running speech, translation, extraction and export
 * operations. Many actions first ask IUserAuthenticator whether the caller may perform a given
 * ActionType and return 403 or a NotAuthorized result otherwise. Some work is sent as Mediator
 * commands whose Result subtypes are mapped onto HTTP responses. Other actions edit
 * StanzaDbContext directly, save with SaveChangesRetryAsync, and then push SignalR notifications
 * to groups named "projects", "file-updates-{projectId}" or
 * "program-updates-{projectId}-{programId}". Export and analysis actions hand their parameters to
 * ILongRunningOperationsGateway, and finished files are fetched through
 * GetFileResultFromOperation, which the two combined add-and-export actions also call directly.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.InteropServices;
using Mediator;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Obratia.Glimpse.Core;
using Obratia.Llm;
using Obratia.Stanza.Authentication;
using Obratia.Stanza.Converters;
using Obratia.Stanza.Converters.Workflow;
using Obratia.Stanza.Domain;
using Obratia.Stanza.Domain.Commands;
using Obratia.Stanza.Licensing;
using Obratia.Stanza.LongRunningOperations;
using Obratia.Stanza.PlainTextImport;
using Obratia.Stanza.Persistence;
using Obratia.Stanza.SignalR;
using Obratia.Stanza.SignalR.Dto;
using Obratia.Stanza.SignalR.Dto.ProjectEvents;
using Obratia.Stanza.TimedTextSpeech;
using Obratia.Stanza.Ttml;
using Obratia.Stanza.TtmlWrapperProvisioning;
using Obratia.Stanza.UndoRedo;
using Obratia.Stanza.Validation;

namespace Obratia.Stanza.Controllers;

/// <summary>
/// Every action route is prefixed with api/projects. The Mediator-based actions make no ActionType
/// check themselves and instead map a NotAuthorized result from the command to 403. Listing,
/// reading, format probes, PostFile, BeNonEmpty, GetTtsProjects and GetProjectEvents make no
/// permission check in this class.
/// </summary>
[Route("api/projects")]
public class ProjectController : Controller
{
    /// <summary>
    /// Body of AddProgram. Name is marked Required for model validation. An empty or missing Ttml
    /// selects the built-in blank document, and a non-empty Language then overrides the language of
    /// whichever document was chosen.
    /// </summary>
    public record AddProgramRequest(
        [Required] string Name,
        string? Ttml,
        string? Language);

    /// <summary>
    /// Body of UpdateProgram. Every field is optional and only non-empty strings are applied, so
    /// sending an empty string leaves the matching part of the program exactly as it was.
    /// </summary>
    public record UpdateProgramRequest(
        string? Name,
        string? Ttml,
        string? Language);

    /// <summary>
    /// Pairs the AddProject command with the ExtractAndExportTtml command for
    /// AddProjectExtractAndExportTtml. The action overwrites the second command's ProjectId,
    /// ProgramId and DemoMode after the project exists, so any values a client puts there are
    /// replaced.
    /// </summary>
    public class AddProjectExtractAndExportTtmlModel
    {
        public AddProject AddProject { get; set; } = null!;
        public ExtractAndExportTtml ExtractAndExportTtml { get; set; } = null!;
    }

    /// <summary>
    /// Same pairing as the TTML model above, but with ExtractAndExportCaptions as the second
    /// command; its ProjectId, ProgramId and DemoMode are likewise overwritten by the action.
    /// </summary>
    public class AddProjectExtractAndExportModel
    {
        public AddProject AddProject { get; set; } = null!;
        public ExtractAndExportCaptions ExtractAndExportCaptions { get; set; } = null!;
    }

    private readonly StanzaDbContext _dbContext;
    private readonly IHubContext<ProjectHub, IUpdatesClient> _hubContext;
    private readonly TtmlImporter _ttmlImporter;
    private readonly ILongRunningOperationsGateway _longRunningOperationsGateway;
    private readonly IPhysicalPathResolver _physicalPathResolver;
    private readonly IUndoRedoProvider _undoRedoProvider;
    private readonly ITtmlWrapperProvider _ttmlWrapperProvider;
    private readonly ITimedTextSpeechOperations _timedTextSpeechOperations;
    private readonly IUserAuthenticator _userAuthenticator;
    /// <summary>
    /// Used for three things here: probing media container formats, detecting uploaded subtitle
    /// formats, and as the first argument to FormatConverter during caption imports.
    /// </summary>
    private readonly DibProperties _dibProperties;
    private readonly IMediator _mediator;
    /// <summary>
    /// True when the license provider reported no valid license at construction time. It is
    /// forwarded to commands, converters and most gateway operations that take a demo flag.
    /// </summary>
    private readonly bool demoMode;

    public ProjectController(
        StanzaDbContext dbContext,
        IHubContext<ProjectHub, IUpdatesClient> hubContext,
        TtmlImporter ttmlImporter,
        ILongRunningOperationsGateway longRunningOperationsGateway,
        ILicenseProvider licenseProvider,
        IPhysicalPathResolver physicalPathResolver,
        IUndoRedoProvider undoRedoProvider,
        ITtmlWrapperProvider ttmlWrapperProvider,
        ITimedTextSpeechOperations timedTextSpeechOperations,
        IUserAuthenticator userAuthenticator,
        DibProperties dibProperties,
        IMediator mediator)
    {
        _dbContext = dbContext;
        _hubContext = hubContext;
        _ttmlImporter = ttmlImporter;
        _longRunningOperationsGateway = longRunningOperationsGateway;
        // The license is read once here, so a license change is only seen by controller instances
        // created after it.
        demoMode = !licenseProvider.HasValidLicense;
        _physicalPathResolver = physicalPathResolver;
        _undoRedoProvider = undoRedoProvider;
        _ttmlWrapperProvider = ttmlWrapperProvider;
        _timedTextSpeechOperations = timedTextSpeechOperations;
        _userAuthenticator = userAuthenticator;
        _dibProperties = dibProperties;
        _mediator = mediator;
    }

    [HttpGet("")]
    public async Task<IEnumerable<ProjectInfoDto>> GetAllProjects()
    {
        // Because ToListAsync is called on the result, Select here is the IQueryable overload, so
        // FromProjectExpr is an expression that EF Core can translate into the query rather than a
        // delegate run in memory.
        var projects = await _dbContext.Projects.Include(p => p.Programs).Select(ProjectInfoDto.FromProjectExpr).ToListAsync();
        return projects;
    }

    [HttpGet("{projectId}")]
    public ProjectInfoDto? GetProject(Guid projectId)
    {
        // The filter runs after the projection, on the DTO's Id, and the query runs synchronously.
        // A missing project yields null, which ASP.NET Core's default formatters send as 204 No
        // Content.
        var project = _dbContext.Projects.Include(p => p.Programs).Select(ProjectInfoDto.FromProjectExpr)
            .FirstOrDefault(p => p.Id == projectId);

        return project;
    }

    [HttpDelete("{projectId}")]
    public async Task<ActionResult<ProjectFullDto?>> RemoveProject(Guid projectId)
    {
        // Removal is delegated to the RemoveProject command along with the connection id and the
        // remote IP address; the address is null when the connection has none.
        var result = await _mediator.Send(new RemoveProject
        {
            ProjectId = projectId,
            ConnectionId = HttpContext.Connection.Id,
            IpRemoteAddress = HttpContext?.Connection?.RemoteIpAddress?.ToString()
        });

        // InvalidCommand and Failure both become 400, NotAuthorized becomes 403, and success
        // returns the whole SuccessWithPayload object carrying the ProjectFullDto. Any other
        // Result subtype throws and surfaces as a server error.
        switch (result)
        {
            case InvalidCommand invalidCommand:
                return BadRequest(invalidCommand);
            case Failure failure:
                return BadRequest(failure);
            case NotAuthorized notAuthorized:
                return StatusCode(403, notAuthorized);
            case SuccessWithPayload<ProjectFullDto> success:
                return Ok(success);
            default:
                throw new ArgumentOutOfRangeException("projectResult");
        }
    }

    [HttpPost("clear")]
    [ApiExplorerSettings(IgnoreApi = true)]
    public async Task<IActionResult> Clear()
    {
        // Requires the DeleteProjects permission. The action is hidden from API descriptions by
        // ApiExplorerSettings, and it removes every project in a single save.
        if (!_userAuthenticator.CanPerformAction(ActionType.DeleteProjects))
        {
            return new StatusCodeResult(403);
        }

        // Projects are loaded before removal so each one can still be turned into a DTO
        // afterwards. Removal notifications go out one per project and only after the delete has
        // been saved.
        var projects = await _dbContext.Projects.ToListAsync();
        _dbContext.Projects.RemoveRange(projects);
        await _dbContext.SaveChangesRetryAsync(null, "Clear");

        foreach (var proj in projects)
        {
            var projectDto = ProjectFullDto.FromProject(proj);
            await _hubContext.Clients.Groups("projects").NotifyProjectRemoved(projectDto);
        }

        return new OkResult();
    }

    [HttpGet("{projectId}/{programId}/ttml")]
    public async Task<IActionResult> Ttml(Guid projectId, Guid programId)
    {
        // Downloading TTML requires the EditCaptions permission even though it only reads data.
        if (!_userAuthenticator.CanPerformAction(ActionType.EditCaptions))
        {
            return new StatusCodeResult(403);
        }
        var project = await _dbContext.Projects.FindAsync(projectId);
        var program = await _dbContext.Programs.FindAsync(programId);
        // A missing project or program gives 204 No Content rather than 404.
        if (project == null || program == null)
        {
            return new NoContentResult();
        }
        var bytes = System.Text.Encoding.UTF8.GetBytes(program.Ttml);
        // Example: project Show and program English give Show_English.ttml. ChangeExtension
        // replaces anything after the last dot, so a program named v1.2 yields Show_v1.ttml.
        string fileName = Path.ChangeExtension($"{project.Name}_{program.Name}", "ttml");
        return File(bytes, "application/ttml+xml", fileName);
    }

    [HttpPost("container-format")]
    public async Task<string> GetContainerFormat(string path)
    {
        // Declared outside the try so the finally block can see them. If GetMediaPath throws,
        // isTempFile is still false and nothing is deleted.
        var filePath = "";
        var isTempFile = false;
        try
        {
            (filePath, isTempFile) =
                await ExternalStorageProvider.GetMediaPath(_physicalPathResolver.ResolvePath(path));
            var format = await _dibProperties.GetFormat(filePath);
            return format;
        }
        finally
        {
            // Only temporary files are deleted, and this happens whether probing succeeded or
            // threw.
            if (isTempFile)
            {
                if (System.IO.File.Exists(filePath))
                    System.IO.File.Delete(filePath);
            }
        }
    }

    [HttpPost("subtitle-format")]
    public async Task<uint> GetFormat(
        [FromForm(Name = "file")] IFormFile formFile)
    {
        // The whole upload is buffered in memory because GetSubtitleFormat takes a byte array. The
        // detected format is returned to the client as a raw unsigned number.
        await using var memoryStream = new MemoryStream();
        await formFile.CopyToAsync(memoryStream);
        return await _dibProperties.GetSubtitleFormat(memoryStream.ToArray());
    }

    [HttpPost("{projectId}/{programId}/import-from-local")]
    public async Task<ActionResult<ProjectInfoDto?>> ImportFromLocalStorage(
        Guid projectId,
        Guid programId,
        [FromForm(Name = "type")] ImportType importType,
        [FromForm(Name = "file")] IFormFile formFile,
        [FromForm(Name = "config")] PlainTextImportConfig config,
        [FromForm(Name = "options")] string? options,
        [FromForm(Name = "language")] string? language)
    {
        // Importing requires EditCaptions. The upload is copied into memoryStream before the
        // import type is examined, even though only the converter branch reads the buffer.
        if (!_userAuthenticator.CanPerformAction(ActionType.EditCaptions))
        {
            return new StatusCodeResult(403);
        }
        await using MemoryStream memoryStream = new MemoryStream();
        try
        {
            await formFile.CopyToAsync(memoryStream);

            // Caption, PAC, SCC and MCC uploads are converted to TTML and passed to TtmlImporter.
            // Plain text goes through PlainTextImporter, which edits the tracked program directly.
            // Any other import type drops out of the switch.
            switch (importType)
            {
                case ImportType.CAPTIONS:
                case ImportType.PAC:
                case ImportType.SCC:
                case ImportType.MCC:
                    {
                        try
                        {
                            // Missing options become an empty string and the demo flag is
                            // forwarded to the converter. An exception from either conversion or
                            // import is returned as 400 with only its message.
                            var ttml = await FormatConverter.Convert(_dibProperties, memoryStream.ToArray(), options ?? "", language, demoMode);
                            return Json(ProjectInfoDto.FromProject(await _ttmlImporter.Import(projectId, programId, ttml)));
                        }
                        catch (Exception ex)
                        {
                            return BadRequest(ex.Message);
                        }
                    }
                case ImportType.PLAINTEXT:
                    {
                        // Project and program are looked up separately, and either one missing
                        // gives 404. Whether the program belongs to the project is not compared
                        // here.
                        var project = await _dbContext.Projects.FindAsync(projectId);
                        if (project == null)
                        {
                            return NotFound();
                        }

                        var program = await _dbContext.Programs.FindAsync(programId);
                        if (program == null)
                        {
                            return NotFound();
                        }

                        // The importer reads the upload again through a fresh stream from
                        // formFile, not from the buffered memoryStream. It updates the program in
                        // place with the help of the undo/redo and wrapper providers.
                        await PlainTextImporter.Import(project, program, formFile.OpenReadStream(), config,
                            _undoRedoProvider, _ttmlWrapperProvider);
                        // The program-updated notification is sent to the project's file-updates
                        // group before SaveChangesRetryAsync runs.
                        await _hubContext.Clients.Groups($"file-updates-{program.ProjectId}")
                            .NotifyProgramUpdated(ProgramDto.FromProgram(program));
                        await _dbContext.SaveChangesRetryAsync(null, "ImportFromLocalStorage");

                        // Validation runs over the program's document using the project's
                        // configuration. The errors are sent to the program's own group in batches
                        // of at most 500, so 1,234 errors go out as batches of 500, 500 and 234,
                        // and no errors means nothing is sent.
                        var validationErrors = new TtmlWrapper(program.Document).ValidateAll(
                            project.Configuration, false,
                            false);
                        foreach (var batch in validationErrors.Chunk(500))
                        {
                            await _hubContext.Clients.Groups($"program-updates-{program.ProjectId}-{program.Id}")
                                .NotifyCaptionBatchValidated(batch);
                        }

                        return Json(ProjectInfoDto.FromProject(project));
                    }
            }

            // Reached only for import types that no case handles. The null value is sent to the
            // client as an empty 204 response.
            return (ProjectInfoDto?)null;
        }
        finally
        {
            await memoryStream.DisposeAsync();
        }
    }

    /// <summary>
    /// Creates a project named after the uploaded file's name, with one program holding the file's
    /// TTML. The text is read as UTF-8, then parsed and re-serialized through TtmlWrapper before it
    /// is stored.
    /// </summary>
    [HttpPost]
    public async Task<ProjectFullDto?> PostFile(IFormFile formFile)
    {
        await using var stream = formFile.OpenReadStream();
        using var streamReader = new StreamReader(stream, System.Text.Encoding.UTF8);
        var ttmlContent = await streamReader.ReadToEndAsync();
        // The status with the lowest StepNumber becomes the new project's initial status. With no
        // statuses defined this is null.
        var cancelStepStatus =
            await _dbContext.ProjectStatuses.OrderBy(ps => ps.StepNumber).FirstOrDefaultAsync();
        
        
        var project = new Persistence.Project(formFile.FileName, cancelStepStatus);
        // Defaults.ProgramName(0) names this program by index zero, the project's first program.
        project.Programs.Add(new Program
        {
            Name = Defaults.ProgramName(0),
            Ttml = TtmlWrapper.Create(ttmlContent).ToString()
        });

        // Unlike AddProject, this action sends no SignalR notification for the new project.
        await _dbContext.Projects.AddAsync(project);
        await _dbContext.SaveChangesRetryAsync(null, "PostFile");

        return ProjectFullDto.FromProject(project);
    }

    [HttpGet("{operationId}/result")]
    public async Task<IActionResult> GetFileResultFromOperation(Guid operationId,
        CancellationToken cancellationToken)
    {
        // Requires the DownloadExportResults permission. The combined add-and-export actions call
        // this method directly, so the same check applies to them.
        if (!_userAuthenticator.CanPerformAction(ActionType.DownloadExportResults))
        {
            return new StatusCodeResult(403);
        }
        // The gateway reports which host processes the operation. A null or empty host, for
        // example for an unknown operation id, gives 404.
        var operationsHost = _longRunningOperationsGateway.GetOperationProcessingHost(operationId);
        if (string.IsNullOrEmpty(operationsHost))
        {
            return NotFound();
        }
        // new Uri throws for a host string that is not an absolute URI; this line runs outside the
        // try block below.
        var operationsHostUri = new Uri(operationsHost);
        // This is a performance hack: avoid the extra out-of-process hop inside the same service
        if (operationsHostUri.IsLoopback)
        {
            // Results on this host are streamed straight from the gateway's stream with its
            // content type and download name. A null result gives 404.
            var result = _longRunningOperationsGateway.GetResultStreamForOperation(operationId);
            if (result != null)
            {
                return File(result.FileStream, result.ContentType, result.FileDownloadName);
            }
            return NotFound();
        }
        // Trailing slashes are trimmed from the host so that it joins the path with exactly one
        // slash.
        var url = $"{operationsHost.TrimEnd('/')}/api/operations/{operationId}/result";
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // ResponseHeadersRead returns as soon as headers arrive, so the body can be streamed
            // to the client instead of buffered. The response is not disposed here because File
            // reads from its stream after the action returns.
            var response = await HttpAnyCertificate.Client.SendAsync(request,
                HttpCompletionOption.ResponseHeadersRead, cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                // A non-success status from the remote host is passed through unchanged, without
                // its body.
                return StatusCode((int)response.StatusCode);
            }

            // ContentType and ContentDisposition are dereferenced without checks; if either header
            // is absent, the resulting exception is caught below and reported as 404.
            // FileNameStar, the encoded form of the file name, is preferred over the plain
            // FileName.
            var contentType = response.Content.Headers.ContentType!.ToString();
            var downloadName = response.Content.Headers.ContentDisposition!.FileNameStar ??
                               response.Content.Headers.ContentDisposition.FileName;
            var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            return File(stream, contentType, downloadName);
        }
        catch (System.Exception)
        {
            // Every exception, including network errors and cancellation through
            // cancellationToken, is reported as 404.
            return NotFound();
        }
    }

    [HttpPost("add-project")]
    public async Task<ActionResult<ProjectFullDto>> AddProject([FromBody] AddProjectRequest addProjectRequest)
    {
        // Copies the request fields into the AddProject command. IsDemoMode comes from the
        // controller's license check rather than from the request.
        var projectResult = await _mediator.Send(new AddProject()
        {
            Configuration = addProjectRequest.Configuration,
            DueDateTime = addProjectRequest.DueDateTime,
            IsDemoMode = demoMode,
            Language = addProjectRequest.Language,
            ProjectName = addProjectRequest.ProjectName,
            SubtitleFile = addProjectRequest.SubtitleFile,
            VideoFile = addProjectRequest.VideoFile,
            VideoFileOpen = addProjectRequest.VideoFileOpen,
            SelectedTimecodeTrack = addProjectRequest.SelectedTimecodeTrack,
            UserDefinedTimecode = addProjectRequest.UserDefinedTimecode
        });

        // Only on success is the new project broadcast to the "projects" group and returned as
        // JSON. InvalidCommand and Failure become 400, NotAuthorized becomes 403, and any other
        // result falls through to the exception after the switch.
        switch (projectResult)
        {
            case InvalidCommand invalidCommand:
                return BadRequest(invalidCommand);      
            case Failure failure:
                return BadRequest(failure);
            case NotAuthorized notAuthorized:
                return StatusCode(403, notAuthorized);  
            case SuccessWithPayload<Persistence.Project> success:
                await _hubContext.Clients.Groups("projects")
                    .NotifyProjectAdded(ProjectFullDto.FromProject(success.Entity));
                return Json(ProjectFullDto.FromProject(success.Entity));
        }

        throw new ArgumentOutOfRangeException(nameof(projectResult));
    }

    [HttpPost("{projectId}/update-project")]
    [ProducesResponseType(typeof(SuccessWithPayload<ProjectFullDto>), StatusCodes.Status200OK)]
    public async Task<Result> UpdateProject(Guid projectId, [FromBody] ProjectUpdateDto update)
    {
        // The Result is returned as the response body, so an unauthorized caller receives a
        // NotAuthorized object rather than an HTTP 403 status.
        if (!_userAuthenticator.CanPerformAction(ActionType.ModifyProjectSettings))
        {
            return new NotAuthorized();
        }
        // FirstAsync throws when no project has this id. Status and Assignee are loaded so their
        // current ids can be compared with the update below.
        var projectToUpdate = await _dbContext.Projects
            .Include(a => a.Status)
            .Include(a => a.Assignee)
            .FirstAsync(sf => sf.Id == projectId);

        // update name, due date
        projectToUpdate.Name = update.Name ?? projectToUpdate.Name;
        projectToUpdate.DueDateTime = update.DueDateTime ?? projectToUpdate.DueDateTime;

        // update configuration
        projectToUpdate.Configuration.Mode = update.Configuration?.Mode ?? projectToUpdate.Configuration.Mode;
        // Every configuration setting follows the same rule: a null value, or a missing
        // Configuration object in the update, keeps the stored value, and any supplied value
        // replaces it. For example, a supplied MaxLineCount of 0 is stored as 0.
        projectToUpdate.Configuration.MaxLineCount = update.Configuration?.MaxLineCount ?? projectToUpdate.Configuration.MaxLineCount;
        projectToUpdate.Configuration.MaxLineLength = update.Configuration?.MaxLineLength ?? projectToUpdate.Configuration.MaxLineLength;
        projectToUpdate.Configuration.MinDuration = update.Configuration?.MinDuration ?? projectToUpdate.Configuration.MinDuration;
        projectToUpdate.Configuration.MaxDuration = update.Configuration?.MaxDuration ?? projectToUpdate.Configuration.MaxDuration;
        projectToUpdate.Configuration.MaxCPS = update.Configuration?.MaxCPS ?? projectToUpdate.Configuration.MaxCPS;

        // update timed text info
        projectToUpdate.VideoFile = update.VideoFile ?? projectToUpdate.VideoFile;
        projectToUpdate.VideoFileOpen = update.VideoFileOpen ?? projectToUpdate.VideoFileOpen;
        projectToUpdate.SelectedTimecodeTrack = update.SelectedTimecodeTrack ?? projectToUpdate.SelectedTimecodeTrack;
        projectToUpdate.UserDefinedTimecode = update.UserDefinedTimecode ?? projectToUpdate.UserDefinedTimecode;
        projectToUpdate.AvidMobId = update.AvidMobId ?? projectToUpdate.AvidMobId;

        // Only perform command if update was specified
        if (update.StatusId != null && update.StatusId != projectToUpdate.Status?.Id)
        {
            // A status change goes through SetProjectStatus only when a status id is supplied and
            // differs from the current one. The command's result is not inspected.
            await _mediator.Send(new SetProjectStatus()
            {
                ProjectId = projectId,
                NewStatusId = update.StatusId.Value
            });
        }

        // There is no null guard here. If the current assignee is A and the update omits Assignee,
        // then null differs from A's id and SetProjectAssignee is sent with a null NewAssigneeId.
        // With no current assignee and none given, no command is sent.
        if (update.Assignee?.Id != projectToUpdate.Assignee?.Id)
        {
            await _mediator.Send(new SetProjectAssignee()
            {
                ProjectId = projectId,
                NewAssigneeId = update.Assignee?.Id
            });
        }
        
        // Updated is stamped in UTC and saved together with the scalar changes above, after the
        // status and assignee commands have already been sent.
        projectToUpdate.Updated = DateTime.UtcNow;
        await _dbContext.SaveChangesRetryAsync(null, "UpdateProject");

        var result = ProjectFullDto.FromProject(projectToUpdate);
        // The same DTO that is returned to the caller is broadcast to the project's file-updates
        // group.
        await _hubContext.Clients.Groups($"file-updates-{projectId}").NotifyProjectUpdated(result);

        return new SuccessWithPayload<ProjectFullDto>(result);
    }

    [HttpPost("{projectId}/add-program")]
    [ProducesResponseType(typeof(SuccessWithPayload<ProgramDto>), StatusCodes.Status200OK)]
    public async Task<Result> AddProgram(Guid projectId, [FromBody] AddProgramRequest addProgram)
    {
        // Adding a program requires ManagePrograms. As in UpdateProject, a missing permission is
        // returned as a NotAuthorized object in the body.
        if (!_userAuthenticator.CanPerformAction(ActionType.ManagePrograms))
        {
            return new NotAuthorized();
        }
        // The new program is linked to the project only by projectId.
        var newProgram = new Program(addProgram.Name, projectId);
        // An empty or missing Ttml uses a built-in blank TTML document with a default style, bold,
        // italic, underline and alignment styles, Top, Center and Bottom regions, and an empty
        // body. A supplied document is parsed and re-serialized through TtmlWrapper instead.
        newProgram.Ttml = string.IsNullOrEmpty(addProgram.Ttml)
            ? "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<tt xmlns=\"http://www.w3.org/ns/ttml\"\n    xmlns:tts=\"http://www.w3.org/ns/ttml#styling\"\n    xmlns:ttp=\"http://www.w3.org/ns/ttml#parameter\"\n    xmlns:tele=\"http://www.obratia.net\"\n    xmlns:ebutts=\"urn:ebu:tt:style\"\n    xml:lang=\"en\"\n    ttp:timeBase=\"media\">\n    <head>\n        <styling>\n            <style xml:id=\"defaultStyle\" tts:fontFamily=\"proportionalSansSerif\" tts:fontSize=\"100%\" tts:textAlign=\"center\"/>\n\n            <style xml:id=\"bold\" tts:fontWeight=\"bold\"/>\n            <style xml:id=\"italic\" tts:fontStyle=\"italic\"/>\n            <style xml:id=\"underline\" tts:textDecoration=\"underline\"/>\n\n            <style xml:id=\"alignStart\" tts:textAlign=\"start\"/>\n            <style xml:id=\"alignLeft\" tts:textAlign=\"left\"/>\n            <style xml:id=\"alignCenter\" tts:textAlign=\"center\"/>\n            <style xml:id=\"alignEnd\" tts:textAlign=\"end\"/>\n            <style xml:id=\"alignRight\" tts:textAlign=\"right\"/>\n        </styling>\n        <layout>\n            <region xml:id=\"Top\" tts:origin=\"10% 10%\" tts:extent=\"80% 80%\"\n                tts:displayAlign=\"before\"/>\n            <region xml:id=\"Center\" tts:origin=\"10% 10%\" tts:extent=\"80% 80%\"\n                tts:displayAlign=\"center\"/>\n            <region xml:id=\"Bottom\" tts:origin=\"10% 10%\" tts:extent=\"80% 80%\"\n                tts:displayAlign=\"after\"/>\n        </layout>\n    </head>\n    <body style=\"defaultStyle\">\n        <div>\n        </div>\n    </body>\n</tt>\n"
            : TtmlWrapper.Create(addProgram.Ttml).ToString()!;
        // The language is applied in a second parse-and-serialize pass, so it works the same way
        // for the template and for a supplied document.
        if (!string.IsNullOrEmpty(addProgram.Language))
        {
            var wrapper = TtmlWrapper.Create(newProgram.Ttml);
            wrapper.Language = addProgram.Language;
            newProgram.Ttml = wrapper.ToString()!;
        }

        await _dbContext.Programs.AddAsync(newProgram);
        await _dbContext.SaveChangesRetryAsync(null, "AddProgram");

        var result = ProgramDto.FromProgram(newProgram);

        // Clients in the project's file-updates group are told about the new program only after it
        // has been saved.
        await _hubContext.Clients.Groups($"file-updates-{projectId}").NotifyProgramAdded(result);

        return new SuccessWithPayload<ProgramDto>(result);
    }

    [HttpPost("{projectId}/{programId}/update-program")]
    [ProducesResponseType(typeof(SuccessWithPayload<ProgramDto>), StatusCodes.Status200OK)]
    public async Task<Result> UpdateProgram(Guid projectId, Guid programId, [FromBody] UpdateProgramRequest updateProgram)
    {
        if (!_userAuthenticator.CanPerformAction(ActionType.ManagePrograms))
        {
            return new NotAuthorized();
        }
        // The document and its paragraphs are loaded with the program because TtmlWrapper works on
        // them for the region, attribute and validation steps. FirstAsync throws for an unknown
        // program id or project id.
        var program = await _dbContext.Programs.Include(program => program.Document).ThenInclude(document => document.Paragraphs).FirstAsync(other => other.Id == programId);
        var project = await _dbContext.Projects.FirstAsync(p => p.Id == projectId);
        
        if (!string.IsNullOrEmpty(updateProgram.Name))
        {
            program.Name = updateProgram.Name;
        }

        // Both values start as the stored TTML. newProgramTtml is re-read from program.Ttml after
        // each wrapper edit, so the DTO carries whatever program.Ttml holds at that point.
        var oldProgramTtml = program.Ttml;
        var newProgramTtml = program.Ttml;

        // One wrapper instance, built over the loaded document and the current TTML, serves both
        // the edits and the final validation.
        var ttmlWrapperContext = new TtmlWrapper(program.Document, oldProgramTtml);
        if (!string.IsNullOrEmpty(updateProgram.Ttml))
        {
            // Only the patch document's regions and its root tt attributes are used; regions are
            // added or replaced through AddOrReplaceRegionsRange.
            var patch = TtmlWrapper.Create(updateProgram.Ttml);
            ttmlWrapperContext.AddOrReplaceRegionsRange(patch.Regions, true);
            ttmlWrapperContext.UpdateTtAttributes(patch.Tt);
            newProgramTtml = program.Ttml;
            // An undo/redo entry is recorded from the before and after TTML, but only for a TTML
            // patch. A change that only sets the language records no entry here.
            await _undoRedoProvider.UpdateFromOldTtml(UndoRedoOperationKind.UpdateProgram, program, oldProgramTtml, newProgramTtml);
        }

        if (!string.IsNullOrEmpty(updateProgram.Language))
        {
            ttmlWrapperContext.Language = updateProgram.Language;
            newProgramTtml = program.Ttml;
        }
        
        // The DTO is built from the program and the final TTML before the changes are saved.
        var dto = ProgramDto.FromProgramAndTtml(program, newProgramTtml);

        await _dbContext.SaveChangesRetryAsync(null, "UpdateProgram");
        await _hubContext.Clients.Groups($"file-updates-{projectId}").NotifyProgramUpdated(dto);
        // Validation runs after the save and the program notification, and its results go to the
        // program's own group in batches of up to 500.
        var validationErrors = ttmlWrapperContext.ValidateAll(project.Configuration, false, false);
        foreach (var batch in validationErrors.Chunk(500))
        {
            await _hubContext.Clients.Groups($"program-updates-{projectId}-{programId}")
                .NotifyCaptionBatchValidated(batch);
        }

        return new SuccessWithPayload<ProgramDto>(dto);
    }

    [HttpPost("{projectId}/{programId}/speech-to-text")]
    [ProducesResponseType(typeof(SuccessWithPayload<OperationDto>), StatusCodes.Status200OK)]
    public async Task<Result> SpeechToText(Guid projectId, Guid programId, [FromQuery] IEnumerable<int> selectedChannels, [FromQuery] int trackNumber, [FromQuery] bool isOffsetted, [FromQuery] string? selectedSttProjectId)
    {
        if (!_userAuthenticator.CanPerformAction(ActionType.RunSttAtsOperations))
        {
            return new NotAuthorized();
        }
        // Requires RunSttAtsOperations, and the gateway's Result is returned unchanged. Unlike the
        // local speech and translation operations, no demo flag is passed here.
        return await _longRunningOperationsGateway.CreateSpeechToTextOperation(projectId, programId, selectedChannels, trackNumber, null, selectedSttProjectId, isOffsetted, "");
    }

    
    [HttpPost("{projectId}/{programId}/auto-time-stamp")]
    [ProducesResponseType(typeof(SuccessWithPayload<OperationDto>), StatusCodes.Status200OK)]
    public async Task<Result> AutoTimeStamp(Guid projectId, Guid programId, [FromQuery] IEnumerable<int>? selectedChannels, [FromQuery] int? trackNumber, string? language, bool isOffsetted)
    {
        if (!_userAuthenticator.CanPerformAction(ActionType.RunSttAtsOperations))
        {
            return new NotAuthorized();
        }
        // A missing channel list becomes empty, a missing track number becomes -1, and a missing
        // language becomes "en".
        return await _longRunningOperationsGateway.CreateAutoTimeStampOperation(projectId, programId, selectedChannels ?? [], trackNumber ?? -1, null, language ?? "en", isOffsetted, "");
    }

    /// <summary>
    /// Member names are sent to the operation as text through ToString, so renaming a member
    /// changes the value the operation receives.
    /// </summary>
    public enum SpeechModel
    {
        Base,
        Tiny,
        Small,
        Medium,
        LargeV2,
        LargeV3
    }

    [HttpPost("{projectId}/{programId}/local-speech-to-text")]
    [ProducesResponseType(typeof(SuccessWithPayload<OperationDto>), StatusCodes.Status200OK)]
    public async Task<Result> LocalSpeechToText(Guid projectId, Guid programId, [FromQuery] IEnumerable<int>? selectedChannels, [FromQuery] int? trackNumber, string? language, SpeechModel model, bool translate, string prompt, bool refineTiming, bool isOffsetted, double? markInTime, double? markOutTime, string normalizeMusic, NormalizeNonVerbal? normalizeNonVerbal)
    {
        if (!_userAuthenticator.CanPerformAction(ActionType.RunSttAtsOperations))
        {
            return new NotAuthorized();
        }
        // Channels and track use the same defaults as AutoTimeStamp, but a missing language stays
        // null. The demo flag is forwarded, and the model is passed by name.
        return await _longRunningOperationsGateway.CreateLocalSpeechToTextOperation(projectId, programId, demoMode, selectedChannels ?? [], trackNumber ?? -1, null, language, model.ToString(),
            translate,
            prompt, refineTiming, isOffsetted, markInTime, markOutTime, normalizeMusic, normalizeNonVerbal, "");
    }

    [ProducesResponseType(typeof(SuccessWithPayload<OperationDto>), StatusCodes.Status200OK)]
    [HttpPost("{projectId}/{targetProgramId}/translate")]
    public async Task<Result> Translate(
        [Required] Guid projectId,
        [Required] Guid targetProgramId,
        [Required] Guid sourceProgramId,
        [Optional] string? sourceLanguage,
        [Optional] string targetLanguage,
        [Optional] IEnumerable<ParagraphId>? selectedCaptionIds,
        TranslationModels? model = TranslationModels.trg3_fast,
        string prompt = "")
    {
        if (!_userAuthenticator.CanPerformAction(ActionType.RunSttAtsOperations))
        {
            return new NotAuthorized();
        }
        // The nullable enum cast keeps the numeric value, so each TranslationModels member maps to
        // the LlmModels member with the same number, and null stays null. When model is omitted it
        // defaults to trg3_fast.
        return await _longRunningOperationsGateway.CreateLocalTranslatorOperation(projectId, targetProgramId,
            demoMode, selectedCaptionIds,
            sourceProgramId, sourceLanguage, targetLanguage, (LlmModels?)model, true, false, prompt, "");
    }

    [HttpPost("{projectId}/export-caption-file")]
    [ProducesResponseType(typeof(SuccessWithPayload<IEnumerable<OperationDto>>), StatusCodes.Status200OK)]
    public async Task<Result> ExportCaptionFile(Guid projectId, [Required] Guid[] programIds, [Required] string format, double framerate, bool dropFrame, string? fileName, string? exportLocationId, string? options)
    {
        if (!_userAuthenticator.CanPerformAction(ActionType.RunExportOperations))
        {
            return new NotAuthorized();
        }
        // Like every export action below, this requires RunExportOperations, forwards the demo
        // flag, and returns the gateway's Result as is. The declared 200 payload is a collection
        // of operations.
        return await _longRunningOperationsGateway.CreateExportCaptionFileOperation(projectId, programIds, format, framerate, dropFrame, fileName, exportLocationId, options, "", demoMode, "");
    }

    [HttpPost("{projectId}/export-subtitle-file")]
    [ProducesResponseType(typeof(SuccessWithPayload<IEnumerable<OperationDto>>), StatusCodes.Status200OK)]
    public async Task<Result> ExportSubtitleFile(Guid projectId, [Required] Guid[] programIds, [Required] string format, string? fileName, string? exportLocationId)
    {
        if (!_userAuthenticator.CanPerformAction(ActionType.RunExportOperations))
        {
            return new NotAuthorized();
        }
        return await _longRunningOperationsGateway.CreateExportSubtitleFileOperation(projectId, programIds, format, fileName, exportLocationId, "", demoMode, "");
    }

    [HttpPost("{projectId}/export-avid")]
    [ProducesResponseType(typeof(SuccessWithPayload<OperationDto>), StatusCodes.Status200OK)]
    public async Task<Result> ExportAvidAAF(Guid projectId, [Required] Guid[] programIds, double framerate, bool dropFrame, double offset, string? fileName, string? xdsSettings, string? channelSettings, string? exportLocationId)
    {
        if (!_userAuthenticator.CanPerformAction(ActionType.RunExportOperations))
        {
            return new NotAuthorized();
        }
        return await _longRunningOperationsGateway.CreateExportAvidOperation(projectId, programIds, framerate, dropFrame, offset, fileName, exportLocationId, xdsSettings, channelSettings, "", demoMode, "");
    }

    [HttpPost("{projectId}/export-mcc")]
    [ProducesResponseType(typeof(SuccessWithPayload<OperationDto>), StatusCodes.Status200OK)]
    public async Task<Result> ExportMCC(Guid projectId, [Required] Guid[] programIds, double framerate, bool dropFrame, double offset, string? fileName, string? xdsSettings, string? channelSettings, string? exportLocationId)
    {
        if (!_userAuthenticator.CanPerformAction(ActionType.RunExportOperations))
        {
            return new NotAuthorized();
        }
        return await _longRunningOperationsGateway.CreateExportMccOperation(projectId, programIds, framerate, dropFrame, offset, fileName, exportLocationId, xdsSettings, channelSettings, "", demoMode, "");
    }

    [HttpPost("{projectId}/export-ttml")]
    [ProducesResponseType(typeof(SuccessWithPayload<IEnumerable<OperationDto>>), StatusCodes.Status200OK)]
    public async Task<Result> ExportTtml(Guid projectId, [Required] [FromQuery] Guid[] programIds, [FromQuery] int profile, [FromQuery] int timeFormat, [FromQuery] bool setFramerate, [FromQuery] double framerate, [FromQuery] bool setAspectRatio, [FromQuery] int arNumerator, [FromQuery] int arDenominator, [FromQuery] string[] language, [FromQuery] bool allowOverlaps, [FromQuery] string? fileName, [FromQuery] string? extension, [FromQuery] string? exportLocationId)
    {
        if (!_userAuthenticator.CanPerformAction(ActionType.RunExportOperations))
        {
            return new NotAuthorized();
        }
        // All parameters are bound from the query string. fileName and extension are passed with
        // null-forgiving operators, so they can reach the gateway as null.
        return await _longRunningOperationsGateway.CreateExportTtmlOperation(projectId, programIds, profile, timeFormat, setFramerate, framerate, setAspectRatio, arNumerator, arDenominator, language, fileName!, extension!, exportLocationId, "", allowOverlaps, demoMode, "");
    }

    [HttpPost("{projectId}/export-subtitle-overlay")]
    [ProducesResponseType(typeof(SuccessWithPayload<IEnumerable<OperationDto>>), StatusCodes.Status200OK)]
    public async Task<Result> ExportSubtitleOverlay(Guid projectId, [Required] Guid[] programIds, double framerate, [Required] int width, [Required] int height, double offset, string? fileName, string? exportLocationId)
    {
        if (!_userAuthenticator.CanPerformAction(ActionType.RunExportOperations))
        {
            return new NotAuthorized();
        }
        return await _longRunningOperationsGateway.CreateExportSubtitleOverlayOperation(projectId, programIds, framerate, width, height, offset, fileName, exportLocationId, "", demoMode, "");
    }

    [HttpPost("{projectId}/export-embed-cc")]
    [ProducesResponseType(typeof(SuccessWithPayload<OperationDto>), StatusCodes.Status200OK)]
    public async Task<Result> ExportEmbedCC(Guid projectId, [Required] [FromQuery] Guid[] programIds, [FromQuery] string? video, [FromQuery] string? format, [FromQuery] string type, [FromQuery] double offset, [FromQuery] bool dropFrame, [FromQuery] string? settings, [FromQuery] string? xdsSettings, [FromQuery] string? fileName, [FromQuery] string? exportLocationId)
    {
        if (!_userAuthenticator.CanPerformAction(ActionType.RunExportOperations))
        {
            return new NotAuthorized();
        }
        // The client's video path is mapped to a physical path before the operation is created, as
        // in the teletext and burn-in exports; format, settings and xdsSettings are passed with
        // null-forgiving operators.
        return await _longRunningOperationsGateway.CreateExportEmbedCCOperation(
            projectId,
            programIds,
            _physicalPathResolver.ResolvePath(video!),
            format!,
            type,
            offset,
            dropFrame,
            settings!,
            xdsSettings!,
            fileName,
            exportLocationId,
            "",
            demoMode,
            "");
    }

    [HttpPost("{projectId}/export-teletext")]
    [ProducesResponseType(typeof(SuccessWithPayload<OperationDto>), StatusCodes.Status200OK)]
    public async Task<Result> ExportTeletext(Guid projectId, [Required] Guid[] programIds, string video, double offset, bool dropFrame, string? settings, string? fileName, string? exportLocationId)
    {
        if (!_userAuthenticator.CanPerformAction(ActionType.RunExportOperations))
        {
            return new NotAuthorized();
        }
        return await _longRunningOperationsGateway.CreateExportTeletextOperation(projectId, programIds, _physicalPathResolver.ResolvePath(video), offset, dropFrame, settings, fileName, exportLocationId, "", demoMode, "");
    }

    [HttpPost("{projectId}/export-dvb-teletext")]
    [ProducesResponseType(typeof(SuccessWithPayload<OperationDto>), StatusCodes.Status200OK)]
    public async Task<Result> ExportDvbTeletext(Guid projectId, [Required] Guid[] programIds, string video, double offset, bool dropFrame, string? settings, string? fileName, string? exportLocationId)
    {
        if (!_userAuthenticator.CanPerformAction(ActionType.RunExportOperations))
        {
            return new NotAuthorized();
        }
        return await _longRunningOperationsGateway.CreateExportDvbTeletextOperation(projectId, programIds, _physicalPathResolver.ResolvePath(video), offset, dropFrame, settings, fileName, exportLocationId, "", demoMode, "");
    }

    [HttpPost("{projectId}/{programId}/extract-embedded-captions")]
    [ProducesResponseType(typeof(SuccessWithPayload<OperationDto>), StatusCodes.Status200OK)]
    public async Task<Result> ExtractEmbeddedCaptions(Guid projectId, Guid programId, int channel = 0, bool skipVideoData = false)
    {
        if (!_userAuthenticator.CanPerformAction(ActionType.ExtractCaptions))
        {
            return new NotAuthorized();
        }
        // Extraction requires ExtractCaptions rather than the export permission. channel defaults
        // to 0 and skipVideoData to false when they are not supplied.
        return await _longRunningOperationsGateway.CreateExtractEmbeddedCaptionsOperation(projectId, programId, channel, skipVideoData, demoMode, "");
    }

    [HttpPost("{projectId}/export-subtitle-burn-in")]
    [ProducesResponseType(typeof(SuccessWithPayload<IEnumerable<OperationDto>>), StatusCodes.Status200OK)]
    public async Task<Result> ExportSubtitleBurnIn(Guid projectId, [Required] Guid[] programIds, string video, int width, int height, string format, int bitrate, double offset, string? fileName, string? exportLocationId)
    {
        if (!_userAuthenticator.CanPerformAction(ActionType.RunExportOperations))
        {
            return new NotAuthorized();
        }
        return await _longRunningOperationsGateway.CreateExportSubtitleBurnInOperation(projectId, programIds, _physicalPathResolver.ResolvePath(video), width, height, format, bitrate, offset, fileName, exportLocationId, "", demoMode, "");
    }

    [HttpPost("nonempty")]
    public async Task<IEnumerable<bool>> BeNonEmpty(Guid[] programIds)
    {
        // Programs are looked up one at a time, and result order matches programIds. An unknown id
        // leaves false at its position, so ids [A, unknown, B], where A has captions and B has
        // none, give [true, false, false].
        var n = programIds.Length;
        var results = new bool[n];
        for (var i = 0; i < n; i++)
        {
            var program = await _dbContext.Programs.FindAsync(programIds[i]);
            if (program != null)
            {
                // A program counts as non-empty when its wrapped document has at least one
                // paragraph wrapper.
                var wrapper = new TtmlWrapper(program.Document);
                results[i] = wrapper.ParagraphWrappers.Any();
            }
        }

        return results.ToList();
    }

    [HttpGet("get-tts-projects")]
    public async Task<IEnumerable<TtsProject>?> GetTtsProjects([FromQuery] string username, [FromQuery] string password,
        [FromQuery] string hostname)
    {
        // Username, password and hostname are passed on exactly as received, and the result, which
        // may be null, is returned directly.
        var ttsProjects = await _timedTextSpeechOperations.LoginAndGetTtsProjects(username, password, hostname);
        return ttsProjects;
    }

    [HttpGet("{projectId}/events")]
    public async Task<ActionResult<ProjectEventDto[]>> GetProjectEvents(Guid projectId)
    {
        // Events are loaded eagerly with the project. An unknown project gives 404; otherwise
        // every event is mapped to a DTO in the order it was loaded.
        var project = await _dbContext.Projects
            .Include(p => p.Events)
            .FirstOrDefaultAsync(p => p.Id == projectId);

        if (project == null)
        {
            return NotFound();
        }

        return Json(project.Events.Select(ProjectEventDto.FromProjectEvent).ToArray());
    }

    [HttpPost("{projectId}/set-assignee")]
    public async Task<IActionResult> SetAssignee([FromRoute] Guid projectId, [FromBody] Domain.Commands.SetProjectAssignee command)
    {
        // The route id replaces any ProjectId given in the body before the command is sent.
        command.ProjectId = projectId;
        var result = await this._mediator.Send(command);
        // Unlike RemoveProject, only the Reason is returned for 400 and 404, and 403 carries no
        // body. A Failure result is not matched and reaches the throwing default case.
        return result switch
        {
            InvalidCommand invalidCmd => BadRequest(invalidCmd.Reason),
            NotFound<Persistence.Project> notFound => NotFound(notFound.Reason),
            NotAuthorized _ => new StatusCodeResult(403),
            Success => Ok(),
            // Needed to satisfy the compiler - it is not able to know that all cases are handled
            _ => throw new ArgumentOutOfRangeException(nameof(result), result, null),
        };

    }

    [HttpPost("{projectId}/set-status")]
    public async Task<IActionResult> SetStatus([FromRoute] Guid projectId, [FromBody] Domain.Commands.SetProjectStatus payload)
    {
        // As in SetAssignee, the route id replaces the body's ProjectId, and results are mapped
        // the same way.
        payload.ProjectId = projectId;
        var result = await this._mediator.Send(payload);
        return result switch
        {
            InvalidCommand invalidCmd => BadRequest(invalidCmd.Reason),
            NotFound<Persistence.Project> notFound => NotFound(notFound.Reason),
            NotAuthorized _ => new StatusCodeResult(403),
            Success => Ok(),
            // Needed to satisfy the compiler - it is not able to know that all cases are handled
            _ => throw new ArgumentOutOfRangeException(nameof(result), result, null),
        };

    }

    /// <summary>
    /// Creates a project, then starts a TTML extract-and-export on the project's first program, and
    /// then asks GetFileResultFromOperation for that operation's file, all within one request.
    /// </summary>
    [HttpPost("add-project-extract-and-export-ttml")]
    public async Task<IActionResult> AddProjectExtractAndExportTtml([FromBody] AddProjectExtractAndExportTtmlModel command, CancellationToken cancellationToken)
    {
        // The demo flag is overwritten from the license before the command is sent.
        command.AddProject.IsDemoMode = demoMode;
        var projectResult = await _mediator.Send(command.AddProject, cancellationToken);
        switch (projectResult)
        {
            case InvalidCommand invalidCommand:
                return BadRequest(invalidCommand.Reason);
            case NotFound<Persistence.Project> notFound:
                return NotFound(notFound.Reason);
            case NotAuthorized:
                return new StatusCodeResult(403);
            case Failure failure:
                // Only the first failure reason is used as the Problem detail; with no reasons at
                // all the detail is null.
                return Problem(failure.Reason.FirstOrDefault());
            case SuccessWithPayload<Persistence.Project> success:
                var dto = ProjectFullDto.FromProject(success.Entity);
                await _hubContext.Clients.Groups("projects")
                    .NotifyProjectAdded(dto);

                // The new project's id and its first program's id are written into the second
                // command. First throws if the created project has no programs.
                command.ExtractAndExportTtml.ProjectId = dto.Id;
                command.ExtractAndExportTtml.ProgramId = dto.Programs.First().Id;
                command.ExtractAndExportTtml.DemoMode = demoMode;

                var result = await _mediator.Send(command.ExtractAndExportTtml, cancellationToken);
                switch (result)
                {
                    case InvalidCommand invalidCommand:
                        return BadRequest(invalidCommand.Reason);
                    case NotFound<Persistence.Project> notFound:
                        return NotFound(notFound.Reason);
                    case NotAuthorized:
                        return new StatusCodeResult(403);
                    case SuccessWithPayload<OperationDto> operation:
                        {
                            // The result method is called directly, so its permission check and
                            // host routing apply here too, and any 404 or passed-through status it
                            // produces becomes this action's response.
                            var file = await GetFileResultFromOperation(operation.Entity.Id, cancellationToken);
                            return file;
                        }

                    case Failure failure:
                        return Problem(failure.Reason.FirstOrDefault());
                }
                throw new ArgumentOutOfRangeException("result", dto, null);
        }

        throw new ArgumentOutOfRangeException(nameof(projectResult), projectResult, null);
    }

    [HttpPost("add-project-extract-and-export-captions")]
    public async Task<IActionResult> AddProjectExtractAndExportCaptions([FromBody] AddProjectExtractAndExportModel command, CancellationToken cancellationToken)
    {
        // Follows AddProjectExtractAndExportTtml step for step, with ExtractAndExportCaptions as
        // the second command and the same result mappings.
        command.AddProject.IsDemoMode = demoMode;
        var projectResult = await _mediator.Send(command.AddProject, cancellationToken);
        switch (projectResult)
        {
            case InvalidCommand invalidCommand:
                return BadRequest(invalidCommand.Reason);
            case NotFound<Persistence.Project> notFound:
                return NotFound(notFound.Reason);
            case NotAuthorized:
                return new StatusCodeResult(403);
            case Failure failure:
                return Problem(failure.Reason.FirstOrDefault());
            case SuccessWithPayload<Persistence.Project> success:
                var dto = ProjectFullDto.FromProject(success.Entity);
                await _hubContext.Clients.Groups("projects")
                    .NotifyProjectAdded(dto);

                command.ExtractAndExportCaptions.ProjectId = dto.Id;
                // As in the TTML variant, the created project's first program is the extraction
                // target, and any ids or demo flag from the request are replaced.
                command.ExtractAndExportCaptions.ProgramId = dto.Programs.First().Id;
                command.ExtractAndExportCaptions.DemoMode = demoMode;

                var result = await _mediator.Send(command.ExtractAndExportCaptions, cancellationToken);
                switch (result)
                {
                    case InvalidCommand invalidCommand:
                        return BadRequest(invalidCommand.Reason);
                    case NotFound<Persistence.Project> notFound:
                        return NotFound(notFound.Reason);
                    case NotAuthorized:
                        return new StatusCodeResult(403);
                    case SuccessWithPayload<OperationDto> operation:
                        {
                            var file = await GetFileResultFromOperation(operation.Entity.Id, cancellationToken);
                            return file;
                        }

                    case Failure failure:
                        return Problem(failure.Reason.FirstOrDefault());
                }

                throw new ArgumentOutOfRangeException("result", dto, null);
        }

        throw new ArgumentOutOfRangeException(nameof(projectResult), projectResult, null);
    }
}
