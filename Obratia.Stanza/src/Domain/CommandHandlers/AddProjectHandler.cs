/*
 * Creates a caption project for an AddProject command and saves it with one TTML program. The
 * handler checks that the user may create projects and fills in defaults for the name, due date
 * and first workflow status. It then copies any caption limits that were supplied and builds the
 * program's TTML from an empty template tagged with the requested language. If a subtitle file is
 * named, it is resolved, converted and imported into the new project and program before the single
 * save, and the saved project is returned as the success payload.
 */
using Microsoft.EntityFrameworkCore;
using Obratia.Stanza.Authentication;
using Obratia.Stanza.Converters;
using Obratia.Stanza.Converters.Workflow;
using Obratia.Stanza.Domain.Commands;
using Obratia.Stanza.Persistence;
using Obratia.Stanza.Ttml;
using Mediator;
using Obratia.Glimpse.Core;
using Obratia.Stanza.LongRunningOperations;

namespace Obratia.Stanza.Domain.CommandHandlers;

public class AddProjectHandler : ICommandHandler<AddProject, Result>
{
    /// <summary>
    /// Starting document for every new program: default and formatting styles, plus Top, Center and
    /// Bottom regions that share one area and differ only in vertical alignment, with an empty div
    /// to import into.
    /// </summary>
    private const string TtmlTemplate =
        "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" +
        "<tt xmlns=\"http://www.w3.org/ns/ttml\"\r\n" +
        "    xmlns:tts=\"http://www.w3.org/ns/ttml#styling\"\r\n" +
        "    xmlns:ttp=\"http://www.w3.org/ns/ttml#parameter\"\r\n" +
        "    xmlns:tele=\"http://www.obratia.net\"\r\n" +
        "    xmlns:ebutts=\"urn:ebu:tt:style\"\r\n" +
        "    xml:lang=\"en\"\r\n" +
        "    ttp:timeBase=\"media\">\r\n" +
        "    <head>\r\n" +
        "        <styling>\r\n" +
        "            <style xml:id=\"defaultStyle\" tts:fontFamily=\"proportionalSansSerif\" tts:fontSize=\"100%\" tts:textAlign=\"center\"/>\r\n" +
        "\r\n" +
        "            <style xml:id=\"bold\" tts:fontWeight=\"bold\"/>\r\n" +
        "            <style xml:id=\"italic\" tts:fontStyle=\"italic\"/>\r\n" +
        "            <style xml:id=\"underline\" tts:textDecoration=\"underline\"/>\r\n" +
        "\r\n" +
        "            <style xml:id=\"alignStart\" tts:textAlign=\"start\"/>\r\n" +
        "            <style xml:id=\"alignLeft\" tts:textAlign=\"left\"/>\r\n" +
        "            <style xml:id=\"alignCenter\" tts:textAlign=\"center\"/>\r\n" +
        "            <style xml:id=\"alignEnd\" tts:textAlign=\"end\"/>\r\n" +
        "            <style xml:id=\"alignRight\" tts:textAlign=\"right\"/>\r\n" +
        "        </styling>\r\n" +
        "        <layout>\r\n" +
        "            <region xml:id=\"Top\" tts:origin=\"10% 10%\" tts:extent=\"80% 80%\"\r\n" +
        "                tts:displayAlign=\"before\"/>\r\n" +
        "            <region xml:id=\"Center\" tts:origin=\"10% 10%\" tts:extent=\"80% 80%\"\r\n" +
        "                tts:displayAlign=\"center\"/>\r\n" +
        "            <region xml:id=\"Bottom\" tts:origin=\"10% 10%\" tts:extent=\"80% 80%\"\r\n" +
        "                tts:displayAlign=\"after\"/>\r\n" +
        "        </layout>\r\n" +
        "    </head>\r\n" +
        "    <body style=\"defaultStyle\">\r\n" +
        "        <div>\r\n" +
        "        </div>\r\n" +
        "    </body>\r\n" +
        "</tt>\r\n";

    private readonly StanzaDbContext _dbContext;
    private readonly IUserAuthenticator _userAuthenticator;
    private readonly TtmlImporter _ttmlImporter;
    private readonly DibProperties _dibProperties;
    private readonly IPhysicalPathResolver _physicalPathResolver;

    public AddProjectHandler(StanzaDbContext dbContext,
        IUserAuthenticator userAuthenticator,
        DibProperties dibProperties,
        IPhysicalPathResolver physicalPathResolver,
        TtmlImporter ttmlImporter)
    {
        _dbContext = dbContext;
        _userAuthenticator = userAuthenticator;
        _ttmlImporter = ttmlImporter;
        _dibProperties = dibProperties;
        _physicalPathResolver = physicalPathResolver;
    }

    public async ValueTask<Result> Handle(AddProject command, CancellationToken cancellationToken)
    {
        // The permission check comes first, so an unauthorized caller causes no database reads or
        // writes.
        if (!_userAuthenticator.CanPerformAction(ActionType.CreateProjects))
        {
            return NotAuthorized.Instance;
        }

        var name = string.IsNullOrEmpty(command.ProjectName)
                       ? "New Caption Project"
                       : command.ProjectName;

        // The status with the lowest StepNumber becomes the starting status; when no statuses
        // exist, null is passed to Project.
        var status = await _dbContext.ProjectStatuses.OrderBy(ps => ps.StepNumber).FirstOrDefaultAsync(cancellationToken);

        // Convert.ToDateTime throws FormatException for an unparseable DueDateTime, and that
        // exception escapes the handler before anything is added or saved.
        var project = new Project(name, status)
        {
            VideoFile = command.VideoFile,
            VideoFileOpen = command.VideoFileOpen.GetValueOrDefault(),
            SelectedTimecodeTrack = command.SelectedTimecodeTrack,
            UserDefinedTimecode = command.UserDefinedTimecode,
            DueDateTime = string.IsNullOrEmpty(command.DueDateTime)
                              ? DateTime.UnixEpoch
                              : Convert.ToDateTime(command.DueDateTime),
        };

        // Only these six limits are copied; a null Configuration leaves all of them as Project set
        // them.
        if (command.Configuration is not null)
        {
            project.Configuration.Mode = command.Configuration.Mode;
            project.Configuration.MaxLineCount = command.Configuration.MaxLineCount;
            project.Configuration.MaxLineLength = command.Configuration.MaxLineLength;
            project.Configuration.MinDuration = command.Configuration.MinDuration;
            project.Configuration.MaxDuration = command.Configuration.MaxDuration;
            project.Configuration.MaxCPS = command.Configuration.MaxCPS;
        }

        var ttml = TtmlWrapper.Create(TtmlTemplate);

        // A blank Language keeps the template's xml:lang of en.
        if (!string.IsNullOrWhiteSpace(command.Language))
        {
            ttml.Language = command.Language;
        }

        var program = new Program
        {
            Name = Defaults.ProgramName(0),
            Ttml = ttml.ToString(),
        };

        // The program is attached before AddAsync, so the context tracks the project and program
        // together.
        project.Programs.Add(program);

        await _dbContext.Projects.AddAsync(project, cancellationToken);

        if (!string.IsNullOrWhiteSpace(command.SubtitleFile))
        {
            var (subtitlePath, isTempFile) = await ExternalStorageProvider.GetMediaPath(_physicalPathResolver.ResolvePath(command.SubtitleFile));

            // A missing file returns Failure before SaveChangesAsync, so this handler saves
            // nothing, even though the project is already added to the context.
            if (!File.Exists(subtitlePath))
            {
                return new Failure($"Subtitle file '{command.SubtitleFile}' does not exist.");
            }

            try
            {
                var wrapper = await FormatConverter.Convert(_dibProperties, subtitlePath, string.Empty, string.Empty, command.IsDemoMode);
                // Fills the already-tracked project and program from the converted document, so
                // the later save persists the imported content.
                await _ttmlImporter.Import(project, program, wrapper);
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // Runs after success or an exception alike, so a temporary subtitle copy is always
                // removed; non-temporary files are left alone.
                if (isTempFile && File.Exists(subtitlePath))
                {
                    File.Delete(subtitlePath);
                }
            }
        }

        // The handler's only save writes the project, the program and any imported content
        // together.
        await _dbContext.SaveChangesAsync(cancellationToken);

        return new SuccessWithPayload<Project>(project);
    }
}
