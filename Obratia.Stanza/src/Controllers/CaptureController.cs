/*
 * Creates a capture project from a posted request and starts speech-to-text on it.
 * StartCaptureProject first looks up the Avid server credentials by id. It then builds a Project
 * in the lowest-numbered status, with one Program holding an empty TTML document, and saves both.
 * Next it announces the new project to the SignalR "projects" group and asks the long-running
 * operations gateway to start transcription. A failure in that last step is reported to the
 * caller, but the saved project and the notification stay in place.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Obratia.Stanza.Avid;
using Obratia.Stanza.Persistence;
using Obratia.Stanza.SignalR;
using Obratia.Stanza.SignalR.Dto;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.ComponentModel;
using Obratia.Stanza.LongRunningOperations;

namespace Obratia.Stanza.Controllers;

/// <summary>
/// Body of the capture POST; SelectedChannels, TrackNumber and IsOffsetted are passed unchanged to
/// the speech-to-text operation.
/// </summary>
public class StartCaptureProjectRequest
{
    public string ProjectName { get; set; }
    public string VideoFile { get; set; }
    public string AvidMobId { get; set; }
    public string AvidServerId { get; set; }
    public bool IsOffsetted { get; set; }
    
    /// <summary>
    /// DefaultValue only records the expected format for metadata readers; it does not assign the
    /// property, which stays null when the client omits it.
    /// </summary>
    [DefaultValue("yyyy-MM-dd HH:mm:ss")]
    public string DueDateTime { get; set; } 
    public int TrackNumber { get; set; }
    public int[] SelectedChannels { get; set; }
}

[Route("api/capture")]
public class CaptureController : Controller
{
    private readonly StanzaDbContext _dbContext;
    private readonly IHubContext<ProjectHub, IUpdatesClient> _hubContext;
    private readonly ILogger<CaptureController> _logger;
    private readonly IOptionsMonitor<AvidSettings> _avidSettings;
    private readonly ILongRunningOperationsGateway _longRunningOperationsGateway;

    public CaptureController(StanzaDbContext dbContext,
        IHubContext<ProjectHub, IUpdatesClient> hubContext,
        ILogger<CaptureController> logger,
        IOptionsMonitor<AvidSettings> avidSettings, 
        ILongRunningOperationsGateway longRunningOperationsGateway)
    {
        _dbContext = dbContext;
        _hubContext = hubContext;
        _logger = logger;
        _avidSettings = avidSettings;
        _longRunningOperationsGateway = longRunningOperationsGateway;
    }

    [HttpPost("")]
    public async Task<ActionResult<ProjectInfoDto>> StartCaptureProject([FromBody] StartCaptureProjectRequest request)
    {
        // Picks the first configured server whose ServerId equals the request's id, read from the
        // settings as they are at the time of the call.
        var avidCredentials = _avidSettings.CurrentValue.Servers
            .FirstOrDefault(ac => ac.ServerId == request.AvidServerId);

        if (avidCredentials == null)
            return BadRequest(new { message = $"'AvidServerId' = '{request.AvidServerId}' not found" });

        // The status with the smallest StepNumber becomes the new project's starting status; with
        // no statuses stored this is null.
        var firstProjectStatus = await _dbContext.ProjectStatuses
            .OrderBy(ps => ps.StepNumber)
            .FirstOrDefaultAsync();

        // An empty or missing DueDateTime becomes the Unix epoch; any other text goes through
        // Convert.ToDateTime, which throws when it cannot parse it.
        var newProject = new Project(request.ProjectName, initialProjectStatus: firstProjectStatus)
        {
            VideoFile = request.VideoFile,
            VideoFileOpen = true,
            AvidMobId = request.AvidMobId,
            DueDateTime = string.IsNullOrEmpty(request.DueDateTime)
                ? DateTime.UnixEpoch
                : Convert.ToDateTime(request.DueDateTime)
        };

        // Each new project starts with a single program whose TTML defines the styles and the Top,
        // Center and Bottom regions but has an empty body div.
        var newProgram = new Program
        {
            Name = Defaults.ProgramName(0),
            Ttml = @"<?xml version=""1.0"" encoding=""UTF-8""?>
<tt xmlns=""http://www.w3.org/ns/ttml""
    xmlns:tts=""http://www.w3.org/ns/ttml#styling""
    xmlns:ttp=""http://www.w3.org/ns/ttml#parameter""
    xmlns:tele=""http://www.obratia.net""
    xmlns:ebutts=""urn:ebu:tt:style""
    xml:lang=""en""
    ttp:timeBase=""media"">
    <head>
        <styling>
            <style xml:id=""defaultStyle"" tts:fontFamily=""proportionalSansSerif"" tts:fontSize=""100%"" tts:textAlign=""center""/>

            <style xml:id=""bold"" tts:fontWeight=""bold""/>
            <style xml:id=""italic"" tts:fontStyle=""italic""/>
            <style xml:id=""underline"" tts:textDecoration=""underline""/>

            <style xml:id=""alignStart"" tts:textAlign=""start""/>
            <style xml:id=""alignLeft"" tts:textAlign=""left""/>
            <style xml:id=""alignCenter"" tts:textAlign=""center""/>
            <style xml:id=""alignEnd"" tts:textAlign=""end""/>
            <style xml:id=""alignRight"" tts:textAlign=""right""/>
        </styling>
        <layout>
            <region xml:id=""Top"" tts:origin=""10% 10%"" tts:extent=""80% 80%""
                tts:displayAlign=""before""/>
            <region xml:id=""Center"" tts:origin=""10% 10%"" tts:extent=""80% 80%""
                tts:displayAlign=""center""/>
            <region xml:id=""Bottom"" tts:origin=""10% 10%"" tts:extent=""80% 80%""
                tts:displayAlign=""after""/>
        </layout>
    </head>
    <body style=""defaultStyle"">
        <div>
        </div>
    </body>
</tt>
"
        };

        newProject.Programs.Add(newProgram);

        // Saving happens before clients are notified and the operation is started, so both refer
        // to a project that is already stored.
        await _dbContext.Projects.AddAsync(newProject);
        await _dbContext.SaveChangesRetryAsync(_logger);

        var projectDto = ProjectFullDto.FromProject(newProject);

        // Push event out to any SignalR clients so that they can update their collection/list of projects
        await _hubContext.Clients.Groups("projects").NotifyProjectAdded(projectDto);

        try
        {
            var result = await _longRunningOperationsGateway.CreateSpeechToTextOperation(newProject.Id, newProgram.Id,
                request.SelectedChannels, request.TrackNumber, avidCredentials, "", request.IsOffsetted,
                ControllerContext.HttpContext.Connection.Id);
            // A Failure result becomes a 400 whose message joins its reasons with "; "; the
            // project created above is not removed.
            if (result is Failure failure)
                return BadRequest(new { message = string.Join("; ", failure.Reason) });
        }
        catch (Exception e)
        {
            // Exceptions from the gateway are logged and turned into a 500 with a fixed message.
            _logger.LogError(e, "An error occured during speech-to-text processing");
            return StatusCode(500, new { message = "Speech-to-text processing could not be started" });
        }

        // Success returns ProjectInfoDto, not the ProjectFullDto that was sent to hub clients.
        return Ok(ProjectInfoDto.FromProject(newProject));
    }
}
