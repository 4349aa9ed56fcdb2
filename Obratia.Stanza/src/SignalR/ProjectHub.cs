/*
 * Provides a SignalR hub through which clients read and edit caption projects stored with Entity
 * Framework, start long-running export, extraction, speech and translation jobs, and receive
 * change broadcasts. Most caption edits follow one path: check the caller's permission, load
 * project and program with BeginEdit, change the TTML through a TtmlWrapper, record undo state and
 * save with CompleteEdit, then push validation results. Clients join three kinds of groups:
 * "projects" for the project list, "file-updates-{projectId}" for program content, and
 * "program-updates-{projectId}-{programId}" for validation results. Heavy work goes to the
 * long-running operations gateway along with the caller's connection id and, for most jobs, a demo
 * flag derived from the licence.
 */
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Mediator;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using OpenTelemetry.Trace;
using Obratia.Glimpse.Core;
using Obratia.Llm;
using Obratia.Stanza.Authentication;
using Obratia.Stanza.Converters;
using Obratia.Stanza.Converters.Workflow;
using Obratia.Stanza.Domain.Commands;
using Obratia.Stanza.Licensing;
using Obratia.Stanza.LongRunningOperations;
using Obratia.Stanza.Persistence;
using Obratia.Stanza.PlainTextImport;
using Obratia.Stanza.Sessions;
using Obratia.Stanza.SignalR.Dto;
using Obratia.Stanza.SignalR.Dto.ProjectEvents;
using Obratia.Stanza.TimedTextSpeech;
using Obratia.Stanza.Ttml;
using Obratia.Stanza.TtmlWrapperProvisioning;
using Obratia.Stanza.UndoRedo;
using Obratia.Stanza.Validation;
using Obratia.Stanza.Validation.Rules;

namespace Obratia.Stanza.SignalR;

/// <summary>
/// Expected outcomes come back as Result values (Success, SuccessWithPayload, Failure,
/// NotAuthorized). Rows looked up with FirstAsync that do not exist surface to the caller as
/// exceptions instead.
/// </summary>
public class ProjectHub : Hub<IUpdatesClient>
{
    private readonly StanzaDbContext _dbContext;
    private readonly ILongRunningOperationsGateway _longRunningOperationsGateway;
    /// <summary>
    /// Records undo states per program. UpdateFromOldTtml and UpdateLastState also return the patch
    /// text that NotifyClient forwards to the file-updates group.
    /// </summary>
    private readonly IUndoRedoProvider undoRedoProvider;
    private readonly ISessionManager _sessionManager;
    private readonly ITimedTextSpeechOperations _timedTextSpeechOperations;
    private readonly IPhysicalPathResolver _physicalPathResolver;
    private readonly ITtmlWrapperProvider _ttmlWrapperProvider;
    private readonly TtmlImporter _ttmlImporter;
    private readonly SpellCheck _checker;
    /// <summary>
    /// True when the licence provider reports no valid licence. It is fixed for this hub instance
    /// and forwarded to the extract, export, local speech and translation operations and to
    /// FormatConverter; SpeechToText and AutoTimeStamp do not receive it.
    /// </summary>
    private readonly bool demoMode;
    private readonly IUserAuthenticator _userAuthenticator;
    private readonly IMediator _mediator;
    private readonly DibProperties _dibProperties;
    private readonly ILogger<ProjectHub> _logger;

    /// <summary>
    /// Encoding list built once per process by the static constructor and returned unchanged by
    /// GetEncodings.
    /// </summary>
    private static readonly IEnumerable<EncodingDto> Encodings;

    /// <summary>
    /// Put in front of copied or cut TTML, and PasteParagraphs rejects text that does not start
    /// with it. It is an XML comment, so it can stay in front of the root element when the pasted
    /// string is parsed as TTML.
    /// </summary>
    private static readonly string stanzaClipboardId = "<!-- Stanza Clipboard Data -->";

    /// <summary>
    /// A single static HttpClient shared by all hub instances. It is used only to download
    /// plain-text imports whose path starts with "http".
    /// </summary>
    private static HttpClient _httpClient = new HttpClient();

    /// <summary>
    /// Group that receives project-list notifications (added, updated, removed), joined through
    /// SubscribeToProjects.
    /// </summary>
    public const string ProjectsGroup = "projects";

    /// <summary>
    /// Runs once before first use of the hub type. It builds the encoding list offered to clients,
    /// with four preferred code pages moved to the front.
    /// </summary>
    static ProjectHub()
    {
        // Registering the code-pages provider adds the legacy code pages to what
        // Encoding.GetEncodings lists and GetEncoding can create. Without it, the list holds only
        // the encodings built into the runtime.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        Encodings = Encoding.GetEncodings()
            .Select(encodingInfo =>
            {
                var encoding = encodingInfo.GetEncoding();
                // The HashSet folds identical names into one, for example when Name and WebName
                // are the same string. EncodingName is then removed because it is already the
                // DTO's first field, so the aliases do not repeat it.
                var aliases = new HashSet<string>() { encodingInfo.Name, encodingInfo.DisplayName, encoding.BodyName, encoding.HeaderName, encoding.WebName };
                aliases.Remove( encoding.EncodingName );

                return new EncodingDto(encoding.EncodingName, encodingInfo.CodePage, aliases.ToArray());
            })
            .ToArray();

        // Picks four code pages in this fixed order. First throws InvalidOperationException if any
        // one is missing, and that would fail the static constructor and leave the hub type
        // unusable.
        List<EncodingDto> topEncodings = new List<EncodingDto>
        {
            Encodings.First(e => e.CodePage == 1252),
            Encodings.First(e => e.CodePage == 65001),
            Encodings.First(e => e.CodePage == 1201),
            Encodings.First(e => e.CodePage == 1200),
        };

        // Concat places the four preferred entries ahead of the full list. Both sequences hold the
        // same DTO instances, so Distinct keeps each first occurrence and drops the later copy:
        // every encoding appears once and the preferred ones lead.
        Encodings = topEncodings.Concat(Encodings).Distinct().ToArray();
    }

    /// <summary>
    /// Only the licence state is read from the licence provider. It is captured in demoMode, and
    /// the provider itself is not kept.
    /// </summary>
    public ProjectHub(StanzaDbContext dbContext, 
        ILongRunningOperationsGateway longRunningOperationsGateway, 
        IUndoRedoProvider undoRedoProvider, 
        ILicenseProvider licenseProvider, 
        ISessionManager sessionManager, 
        ITimedTextSpeechOperations timedTextSpeechOperations, 
        IPhysicalPathResolver physicalPathResolver, 
        ITtmlWrapperProvider ttmlWrapperProvider,
        TtmlImporter ttmlImporter,
        SpellCheck checker,
        IUserAuthenticator userAuthenticator,
        DibProperties dibProperties,
        ILogger<ProjectHub> logger,
        IMediator mediator)
    {
        _dbContext = dbContext;
        _longRunningOperationsGateway = longRunningOperationsGateway;
        this.undoRedoProvider = undoRedoProvider;
        demoMode = ! licenseProvider.HasValidLicense;
        _sessionManager = sessionManager;
        _timedTextSpeechOperations = timedTextSpeechOperations;
        _physicalPathResolver = physicalPathResolver;
        _ttmlWrapperProvider = ttmlWrapperProvider;
        _ttmlImporter = ttmlImporter;
        _checker = checker;
        _userAuthenticator = userAuthenticator;
        _mediator = mediator;
        _dibProperties = dibProperties;
        _logger = logger;
    }

    /// <summary>
    /// Removes every session registered under this connection, keyed by remote IP and connection
    /// id, before SignalR's own cleanup. The IP is null when there is no HTTP context or remote
    /// address. Group memberships need no handling here, because SignalR drops them when a
    /// connection ends.
    /// </summary>
    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        await _sessionManager.RemoveAllSessionForConnectionAsync(Context.GetHttpContext()?.Connection.RemoteIpAddress?.ToString(), Context.ConnectionId);

        await base.OnDisconnectedAsync(exception);
    }

    /// <summary>
    /// Sets text alignment and region on every selected paragraph in a single BatchUpdate pass.
    /// Only those ids are revalidated, since no timing changes.
    /// </summary>
    public async Task<Result> Align(Guid projectId, Guid programId, IReadOnlyCollection<ParagraphId> paragraphIds, string justification, string region) {
        if (!_userAuthenticator.CanPerformAction(ActionType.EditCaptions)) {
            return new NotAuthorized();
        }

        var (project, program, ttml, oldTtml) = await BeginEdit(projectId, programId);

        ttml.BatchUpdate(paragraphIds, pw => {
            pw.TextAlign = justification;
            pw.Region = region;
        });

        await CompleteEdit(UndoRedoOperationKind.Align, project, program, oldTtml);

        var validations = TtmlValidation.Validate(paragraphIds, ttml, project.Configuration);

        // Results go out in batches of at most 500. For example, 1,203 results are sent as three
        // messages of 500, 500 and 203. The same batching follows the other edits in this hub.
        foreach (var validationsChunk in validations.Chunk(500))
        {
            await Clients.Groups($"program-updates-{program.ProjectId}-{program.Id}").NotifyCaptionBatchValidated(validationsChunk);
        }

        return new Success();
    }

    /// <summary>
    /// Shifts each selected paragraph by time. Begin 10 and End 12.5 with time 2 become 12 and
    /// 14.5, and a negative time moves them earlier. A missing begin or end stays null instead of
    /// being created.
    /// </summary>
    public async Task<Result> AddTime(Guid projectId, Guid programId, IReadOnlyCollection<ParagraphId> paragraphIds, float time) {
        if (!_userAuthenticator.CanPerformAction(ActionType.EditCaptions)) {
            return new NotAuthorized();
        }

        var (project, program, ttml, oldTtml) = await BeginEdit(projectId, programId);

        ttml.BatchUpdate(paragraphIds, pw =>
        {
            if (pw.Begin != null)
                pw.Begin += time;
            if (pw.End != null)
                pw.End += time;
        });

        await CompleteEdit(UndoRedoOperationKind.AddTime, project, program, oldTtml);

        // The whole program is revalidated, not only the selected ids. This refreshes results for
        // unselected paragraphs whose overlap with the shifted ones may have changed.
        var validations = TtmlValidation.ValidateAll(ttml, project.Configuration);
        
        foreach (var validationsChunk in validations.Chunk(500))
        {
            await Clients.Groups($"program-updates-{program.ProjectId}-{program.Id}").NotifyCaptionBatchValidated(validationsChunk);
        }

        return new Success();
    }

    /// <summary>
    /// Removes both begin and end from the selected paragraphs. The edit is recorded under the
    /// generic BatchUpdate undo kind, not a dedicated one.
    /// </summary>
    public async Task<Result> ClearTimes(Guid projectId, Guid programId, IReadOnlyCollection<ParagraphId> paragraphIds) {
        if (!_userAuthenticator.CanPerformAction(ActionType.EditCaptions)) {
            return new NotAuthorized();
        }

        var (project, program, ttml, oldTtml) = await BeginEdit(projectId, programId);

        ttml.BatchUpdate(paragraphIds, pw =>
        {
            pw.Begin = null;
            pw.End = null;
        });

        await CompleteEdit(UndoRedoOperationKind.BatchUpdate, project, program, oldTtml);

        var validations = TtmlValidation.ValidateAll(ttml, project.Configuration);
        
        foreach (var validationsChunk in validations.Chunk(500))
        {
            await Clients.Groups($"program-updates-{program.ProjectId}-{program.Id}").NotifyCaptionBatchValidated(validationsChunk);
        }

        return new Success();
    }

    /// <summary>
    /// Scales timing about the pivot time by rate. Begin 20 and End 30 with time 10 and rate 1.5
    /// become 25 and 40. A rate below 1 pulls times toward the pivot, and null times stay null.
    /// </summary>
    public async Task<Result> StretchTime(Guid projectId, Guid programId, IReadOnlyCollection<ParagraphId> paragraphIds, float time, float rate) {
        if (!_userAuthenticator.CanPerformAction(ActionType.EditCaptions)) {
            return new NotAuthorized();
        }

        var (project, program, ttml, oldTtml) = await BeginEdit(projectId, programId);

        ttml.BatchUpdate(paragraphIds, pw =>
        {
            if (pw.Begin != null)
                pw.Begin = (pw.Begin - time) * rate + time;

            if (pw.End != null)
                pw.End = (pw.End - time) * rate + time;
        });

        await CompleteEdit(UndoRedoOperationKind.StretchTime, project, program, oldTtml);

        var validations = TtmlValidation.ValidateAll(ttml, project.Configuration);
        
        foreach (var validationsChunk in validations.Chunk(500))
        {
            await Clients.Groups($"program-updates-{program.ProjectId}-{program.Id}").NotifyCaptionBatchValidated(validationsChunk);
        }

        return new Success();
    }

    /// <summary>
    /// TTMLFormatting.Compress builds a new element within the project's maximum line length and
    /// line count. The callback writes it back through ttml.UpdateParagraph as XML without
    /// indentation, since DisableFormatting keeps serializer whitespace out of the caption.
    /// </summary>
    public async Task<Result> Compress(Guid projectId, Guid programId, IReadOnlyCollection<ParagraphId> paragraphIds) {
        if (!_userAuthenticator.CanPerformAction(ActionType.EditCaptions)) {
            return new NotAuthorized();
        }

        var (project, program, ttml, oldTtml) = await BeginEdit(projectId, programId);

        ttml.BatchUpdate(paragraphIds, pw =>
        {
            var updatedParagraph = TTMLFormatting.Compress(pw.XElement, project.Configuration.MaxLineLength, project.Configuration.MaxLineCount);
            ttml.UpdateParagraph(pw.Id, updatedParagraph.ToString(SaveOptions.DisableFormatting));
        });

        await CompleteEdit(UndoRedoOperationKind.Compress, project, program, oldTtml);

        var validations = TtmlValidation.Validate(paragraphIds, ttml, project.Configuration);
        
        foreach (var validationsChunk in validations.Chunk(500))
        {
            await Clients.Groups($"program-updates-{program.ProjectId}-{program.Id}").NotifyCaptionBatchValidated(validationsChunk);
        }

        return new Success();
    }

    /// <summary>
    /// Works like Compress but passes only the maximum line length; the line count is not limited
    /// here.
    /// </summary>
    public async Task<Result> Expand(Guid projectId, Guid programId, IReadOnlyCollection<ParagraphId> paragraphIds) {
        if (!_userAuthenticator.CanPerformAction(ActionType.EditCaptions)) {
            return new NotAuthorized();
        }

        var (project, program, ttml, oldTtml) = await BeginEdit(projectId, programId);

        ttml.BatchUpdate(paragraphIds, pw =>
        {
            var updatedParagraph = TTMLFormatting.Expand(pw.XElement, project.Configuration.MaxLineLength);
            ttml.UpdateParagraph(pw.Id, updatedParagraph.ToString(SaveOptions.DisableFormatting));
        });

        await CompleteEdit(UndoRedoOperationKind.Expand, project, program, oldTtml);

        var validations = TtmlValidation.Validate(paragraphIds, ttml, project.Configuration);
        
        foreach (var validationsChunk in validations.Chunk(500))
        {
            await Clients.Groups($"program-updates-{program.ProjectId}-{program.Id}").NotifyCaptionBatchValidated(validationsChunk);
        }

        return new Success();
    }

    /// <summary>
    /// Unlike Compress and Expand, the squared-up result is copied into the paragraph's existing
    /// element by replacing its child nodes. The element and its attributes are kept, with no
    /// UpdateParagraph call.
    /// </summary>
    public async Task<Result> SquareUp(Guid projectId, Guid programId, IReadOnlyCollection<ParagraphId> paragraphIds) {
        if (!_userAuthenticator.CanPerformAction(ActionType.EditCaptions)) {
            return new NotAuthorized();
        }

        var (project, program, ttml, oldTtml) = await BeginEdit(projectId, programId);

        ttml.BatchUpdate(paragraphIds, pw =>
        {
            var updatedParagraph = TTMLFormatting.SquareUp(pw.XElement);
            pw.XElement.ReplaceNodes(updatedParagraph.Nodes());
        });

        await CompleteEdit(UndoRedoOperationKind.SquareUp, project, program, oldTtml);

        var validations = TtmlValidation.Validate(paragraphIds, ttml, project.Configuration);

        foreach (var validationsChunk in validations.Chunk(500))
        {
            await Clients.Groups($"program-updates-{program.ProjectId}-{program.Id}").NotifyCaptionBatchValidated(validationsChunk);
        }

        return new Success();
    }

    /// <summary>
    /// ttml.PullFirstWord returns the id of the other paragraph it changed, or null. The requested
    /// paragraph and, when present, that other one are each validated and broadcast singly instead
    /// of as a batch.
    /// </summary>
    public async Task<Result> PullFirstWord(Guid projectId, Guid programId, ParagraphId paragraphId) {
        if (!_userAuthenticator.CanPerformAction(ActionType.EditCaptions)) {
            return new NotAuthorized();
        }

        var (project, program, ttml, oldTtml) = await BeginEdit(projectId, programId);

        var otherParagraphId = ttml.PullFirstWord(paragraphId, project.Configuration.MaxLineLength);

        await CompleteEdit(UndoRedoOperationKind.PullFirstWord, project, program, oldTtml);

        await Clients.Groups($"program-updates-{program.ProjectId}-{program.Id}").NotifyCaptionValidated(TtmlValidation.ValidateSingle(paragraphId, ttml, project.Configuration));

        if ( otherParagraphId != null )
            await Clients.Groups($"program-updates-{program.ProjectId}-{program.Id}").NotifyCaptionValidated(TtmlValidation.ValidateSingle((ParagraphId) otherParagraphId, ttml, project.Configuration));

        return new Success();
    }

    /// <summary>
    /// Same flow as PullFirstWord, in the other direction. Both affected paragraphs are validated
    /// one by one.
    /// </summary>
    public async Task<Result> PushLastWord(Guid projectId, Guid programId, ParagraphId paragraphId) {
        if (!_userAuthenticator.CanPerformAction(ActionType.EditCaptions)) {
            return new NotAuthorized();
        }

        var (project, program, ttml, oldTtml) = await BeginEdit(projectId, programId);

        var otherParagraphId = ttml.PushLastWord(paragraphId, project.Configuration.MaxLineLength);

        await CompleteEdit(UndoRedoOperationKind.PushLastWord, project, program, oldTtml);

        await Clients.Groups($"program-updates-{program.ProjectId}-{program.Id}").NotifyCaptionValidated(TtmlValidation.ValidateSingle(paragraphId, ttml, project.Configuration));

        if ( otherParagraphId != null )
            await Clients.Groups($"program-updates-{program.ProjectId}-{program.Id}").NotifyCaptionValidated(TtmlValidation.ValidateSingle((ParagraphId) otherParagraphId, ttml, project.Configuration));

        return new Success();
    }

    /// <summary>
    /// Returns the cached list from the static constructor, preferred code pages first. No
    /// permission check applies.
    /// </summary>
    public  IEnumerable<EncodingDto> GetEncodings( )
    {
        return Encodings;
    }
    
    /// <summary>
    /// Read-only search across all paragraphs in document order. Nothing is saved and no permission
    /// check applies. Each result carries the paragraph id and the offset returned by
    /// TTMLFormatting.Find.
    /// </summary>
    public async Task<List<SearchResult>> FindInProgram( Guid projectId, Guid programId, string text, bool caseSensitive )
    {
        var program = await GetPersistenceProgram(programId);

        if (program is null)
        {
            throw new HubException("Program not found.");
        }

        var result = new List<SearchResult> { };
        var ttml = new TtmlWrapper(program.Ttml);

        foreach (var p in ttml.ParagraphWrappers)
        {
            // The inner loop stops when Find returns a negative value. After each hit the start
            // moves only one position on, so overlapping matches are reported separately. For
            // example, "aa" in "aaa" yields offsets 0 and 1 when Find searches from the given
            // offset.
            int offset = 0;
            while (offset >= 0)
            {
                offset = TTMLFormatting.Find(p.XElement, text, caseSensitive, offset);
                if (offset >= 0)
                {
                    var searchResult = new SearchResult()
                    {
                        ParagraphId = p.Id,
                        Offset = offset,
                    };
                    result.Add(searchResult);
                    offset += 1;
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Same search as FindInProgram, limited to one paragraph. An unknown paragraph id raises a
    /// HubException, whose message SignalR passes to the client.
    /// </summary>
    public async Task<List<SearchResult>> FindInParagraph(Guid projectId, Guid programId, ParagraphId paragraphId, string text, bool caseSensitive)
    {
        var program = await GetPersistenceProgram(programId);

        if (program is null)
        {
            throw new HubException("Program not found.");
        }

        var ttml = new TtmlWrapper(program.Ttml);

        var paragraph = ttml.GetParagraph(paragraphId);

        if (paragraph is null)
        {
            throw new HubException("Paragraph not found.");
        }

        var result = new List<SearchResult> { };

        int offset = 0;
        while (offset >= 0)
        {
            offset = TTMLFormatting.Find(paragraph, text, caseSensitive, offset);
            if (offset >= 0)
            {
                var searchResult = new SearchResult()
                {
                    ParagraphId = paragraphId,
                    Offset = offset,
                };
                result.Add(searchResult);
                offset += 1;
            }
        }

        return result;
    }

    /// <summary>
    /// Queues extraction of embedded captions from the given channel, provided the caller may
    /// extract captions. The gateway's Result is returned as is.
    /// </summary>
    public async Task<Result> Extract(Guid projectId, Guid programId, int channel, bool skipVideoData) {
        return _userAuthenticator.CanPerformAction(ActionType.ExtractCaptions)
            ? await _longRunningOperationsGateway.CreateExtractEmbeddedCaptionsOperation(projectId, programId, channel,
                skipVideoData, demoMode, Context.ConnectionId)
            : new NotAuthorized();
    }

    /// <summary>
    /// The export methods share one shape: check RunExportOperations, then queue the job with the
    /// gateway, passing demoMode and the caller's connection id. Nothing is exported inside the hub
    /// call itself.
    /// </summary>
    public async Task<Result> ExportCaption(Guid projectId, Guid[] programIds, string format, double framerate, bool dropFrame,
        string fileName, string exportLocationId, string options, string? workflowSettings = null) {
        return _userAuthenticator.CanPerformAction(ActionType.RunExportOperations)
            ? await _longRunningOperationsGateway.CreateExportCaptionFileOperation(projectId, programIds, format, framerate, dropFrame, fileName, exportLocationId, options, workflowSettings, demoMode, Context.ConnectionId)
            : new NotAuthorized();
    }

    public async Task<Result> ExportSubtitle(Guid projectId, Guid[] programIds, string format, string fileName, string exportLocationId, string? workflowSettings = null)
    {
        return _userAuthenticator.CanPerformAction(ActionType.RunExportOperations)
            ? await _longRunningOperationsGateway.CreateExportSubtitleFileOperation(projectId, programIds, format, fileName, exportLocationId,
                workflowSettings, demoMode, Context.ConnectionId)
            : new NotAuthorized();
    }

    public async Task<Result> ExportAvid(Guid projectId, Guid[] programIds, double framerate, bool dropFrame, double offset, string fileName, string xdsSettings, string channelSettings, string exportLocationId, string? workflowSettings = null)
    {
        return _userAuthenticator.CanPerformAction(ActionType.RunExportOperations)
            ? await _longRunningOperationsGateway.CreateExportAvidOperation(projectId, programIds, framerate, dropFrame, offset, fileName, exportLocationId, xdsSettings, channelSettings,
                workflowSettings, demoMode, Context.ConnectionId)
            : new NotAuthorized();
    }

    public async Task<Result> ExportMcc(Guid projectId, Guid[] programIds, double framerate, bool dropFrame, double offset, string fileName, string xdsSettings, string channelSettings, string exportLocationId, string? workflowSettings = null)
    {
        return _userAuthenticator.CanPerformAction(ActionType.RunExportOperations)
            ? await _longRunningOperationsGateway.CreateExportMccOperation(projectId, programIds, framerate, dropFrame, offset, fileName, exportLocationId, xdsSettings, channelSettings,
                workflowSettings, demoMode, Context.ConnectionId)
            : new NotAuthorized();
    }

    public async Task<Result> ExportTtml(Guid projectId, Guid[] programIds, int profile, int timeFormat, bool setFramerate, double framerate, bool setAspectRatio, int arNumerator, int arDenominator, string[] language, string fileName, string extension, string exportLocationId, string workflowSettings, bool allowOverlaps)
    {
        return _userAuthenticator.CanPerformAction(ActionType.RunExportOperations)
            ? await _longRunningOperationsGateway.CreateExportTtmlOperation(projectId, programIds, profile, timeFormat, setFramerate, framerate, setAspectRatio, arNumerator,
                arDenominator,language,fileName, extension,exportLocationId, workflowSettings, allowOverlaps, demoMode, Context.ConnectionId)
            : new NotAuthorized();
    }

    public async Task<Result> ExportVideo(Guid projectId, Guid[] programIds, double framerate, int width, int height, double offset, string fileName, string exportLocationId, string? workflowSettings = null) 
    {
        return _userAuthenticator.CanPerformAction(ActionType.RunExportOperations)
            ? await _longRunningOperationsGateway.CreateExportSubtitleOverlayOperation(projectId, programIds, framerate, width, height, offset, fileName, exportLocationId, workflowSettings,
                demoMode, Context.ConnectionId)
            : new NotAuthorized();
    }


    /// <summary>
    /// The client-supplied video path is turned into a physical path before queuing. The plain file
    /// exports take only an export location id instead. Teletext, DvbTeletext and BurnIn resolve
    /// their source video the same way.
    /// </summary>
    public async Task<Result> Embed(Guid projectId, Guid[] programIds, string video, string format,
        string type, double offset, bool dropFrame, string settings, string xdsSettings, string fileName, string exportLocationId, string? workflowSettings = null)
    {
        return _userAuthenticator.CanPerformAction(ActionType.RunExportOperations)
            ? await _longRunningOperationsGateway.CreateExportEmbedCCOperation(projectId, programIds,
                _physicalPathResolver.ResolvePath(video), format, type , offset, dropFrame, settings, xdsSettings, fileName, exportLocationId,
                workflowSettings, demoMode, Context.ConnectionId)
            : new NotAuthorized();
    }

    public async Task<Result> Teletext(Guid projectId, Guid[] programIds, string video, double offset, bool dropFrame, string settings, string fileName, string exportLocationId, string? workflowSettings = null) {
        return _userAuthenticator.CanPerformAction(ActionType.RunExportOperations)
            ? await _longRunningOperationsGateway.CreateExportTeletextOperation(projectId, programIds,
                _physicalPathResolver.ResolvePath(video), offset, dropFrame, settings, fileName, exportLocationId, workflowSettings, demoMode, Context.ConnectionId)
            : new NotAuthorized();
    }

    public async Task<Result> DvbTeletext(Guid projectId, Guid[] programIds, string video, double offset, bool dropFrame, string settings, string fileName, string exportLocationId, string? workflowSettings = null) {
        return _userAuthenticator.CanPerformAction(ActionType.RunExportOperations)
            ? await _longRunningOperationsGateway.CreateExportDvbTeletextOperation(projectId, programIds,
                _physicalPathResolver.ResolvePath(video), offset, dropFrame, settings, fileName, exportLocationId, workflowSettings, demoMode, Context.ConnectionId)
            : new NotAuthorized();
    }

    public async Task<Result> BurnIn(Guid projectId, Guid[] programIds, string sourceVideo,  int width, int height, string format, int bitrate, double offset,
        string fileName, string exportLocationId, string? workflowSettings = null)
    {
        return _userAuthenticator.CanPerformAction(ActionType.RunExportOperations)
            ? await _longRunningOperationsGateway.CreateExportSubtitleBurnInOperation(projectId, programIds, _physicalPathResolver.ResolvePath(sourceVideo), width, height, format, bitrate, offset, fileName,
                exportLocationId, workflowSettings, demoMode, Context.ConnectionId)
            : new NotAuthorized();
    }

    /// <summary>
    /// Queues cloud-style speech to text with no selected captions (null) and an empty language.
    /// Unlike LocalSpeechToText, it does not pass demoMode.
    /// </summary>
    public async Task<Result> SpeechToText(Guid projectId, Guid programId, int[] selectedChannels, int trackNumber, bool isOffsetted)
    {
        return _userAuthenticator.CanPerformAction(ActionType.RunSttAtsOperations)
            ? await _longRunningOperationsGateway.CreateSpeechToTextOperation(projectId, programId, selectedChannels, trackNumber, null, "", isOffsetted, Context.ConnectionId)
            : new NotAuthorized();
    }

    /// <summary>
    /// Queues automatic timestamping for the selected captions in the given language, under the
    /// same RunSttAtsOperations permission as the speech jobs.
    /// </summary>
    public async Task<Result> AutoTimeStamp(Guid projectId, Guid programId, int[] selectedChannels, int trackNumber, ParagraphId[] selectedCaptionIds, string language, bool isOffsetted  ) 
    {
        return _userAuthenticator.CanPerformAction(ActionType.RunSttAtsOperations)
            ? await _longRunningOperationsGateway.CreateAutoTimeStampOperation(projectId, programId, selectedChannels, trackNumber, selectedCaptionIds, language, isOffsetted, Context.ConnectionId)
            : new NotAuthorized();
    }

    /// <summary>
    /// Passes all model, prompt, timing-refinement and mark-in/mark-out settings through unchanged
    /// to the gateway, together with demoMode.
    /// </summary>
    public async Task<Result> LocalSpeechToText(Guid projectId, Guid programId, int[] selectedChannels, int trackNumber, ParagraphId[] selectedCaptionIds, string language, bool isOffsetted, string model, bool translate, string prompt, bool refineTiming, double? markInTime, double? markOutTime, string normalizeMusic, NormalizeNonVerbal? normalizeNonVerbal)
    {
        return _userAuthenticator.CanPerformAction(ActionType.RunSttAtsOperations)
            ? await _longRunningOperationsGateway.CreateLocalSpeechToTextOperation(projectId, programId, demoMode, selectedChannels, trackNumber, selectedCaptionIds, language, model, translate, prompt, refineTiming, isOffsetted, markInTime, markOutTime, normalizeMusic, normalizeNonVerbal, Context.ConnectionId)
            : new NotAuthorized();
    }

    /// <summary>
    /// Translation is gated by the same RunSttAtsOperations permission as the speech jobs. Text is
    /// read from sourceProgramId and the result is applied to programId.
    /// </summary>
    public async Task<Result> LocalTranslator(Guid projectId, Guid programId, ParagraphId[] selectedCaptionIds, Guid sourceProgramId, string sourceLanguage, string targetLanguage, LlmModels? model, bool validate, bool think, string prompt)
    {
        return _userAuthenticator.CanPerformAction(ActionType.RunSttAtsOperations)
            ? await _longRunningOperationsGateway.CreateLocalTranslatorOperation(projectId, programId, demoMode, selectedCaptionIds, sourceProgramId, sourceLanguage, targetLanguage, model, validate, think, prompt, Context.ConnectionId)
            : new NotAuthorized();
    }

    /// <summary>
    /// Lists operations straight from the gateway with no permission check.
    /// </summary>
    public IEnumerable<OperationDto> GetAllOperations()
    {
        return _longRunningOperationsGateway.GetAllOperations();
    }

    /// <summary>
    /// Both ids arrive as strings. Guid.Parse throws FormatException on a malformed value, and that
    /// exception is raised instead of a Failure result.
    /// </summary>
    public async Task<Result> DeleteOperationResult(string operationId, string projectId)
    {
        return _userAuthenticator.CanPerformAction(ActionType.DeleteExportResults)
            ? await _longRunningOperationsGateway.DeleteOperationResult(Guid.Parse(operationId), Guid.Parse(projectId))
            : new NotAuthorized();
    }

    /// <summary>
    /// Cancelling is gated by the DeleteExportResults permission, the same one used for deleting
    /// results.
    /// </summary>
    public async Task<Result> CancelOperation(string operationId)
    {
        return _userAuthenticator.CanPerformAction(ActionType.DeleteExportResults)
            ? await _longRunningOperationsGateway.CancelOperation(Guid.Parse(operationId))
            : new NotAuthorized();
    }

    /// <summary>
    /// The group name must match the "program-updates-{projectId}-{programId}" string used by every
    /// validation broadcast. Otherwise this connection receives none of them.
    /// </summary>
    public async Task SubscribeToProgramUpdates(Guid projectId, Guid programId)
    {
        await Groups.AddToGroupAsync(Context.ConnectionId, $"program-updates-{projectId}-{programId}");
    }

    public async Task UnsubscribeFromProgramUpdates(Guid projectId, Guid programId)
    {
        await Groups.RemoveFromGroupAsync(Context.ConnectionId, $"program-updates-{projectId}-{programId}");
    }

    /// <summary>
    /// Appends the paragraph at the end of the document. It then validates with ValidateSimilar,
    /// which takes the new id and the whole wrapper instead of one paragraph only.
    /// </summary>
    public async Task<Result> AddParagraph(Guid projectId, Guid programId, ParagraphId paragraphId, string paragraphTtml) 
    {
        if (!_userAuthenticator.CanPerformAction(ActionType.EditCaptions)) {
            return new NotAuthorized();
        }

        var (project, program, ttml, oldTtml) = await BeginEdit(projectId, programId);

        ttml.AddParagraph(paragraphId, paragraphTtml);
        await CompleteEdit(UndoRedoOperationKind.AddCaption, project, program, oldTtml);

        var validations = TtmlValidation.ValidateSimilar(paragraphId, ttml, project.Configuration);

        foreach (var validationsChunk in validations.Chunk(500))
        {
            await Clients.Groups($"program-updates-{program.ProjectId}-{program.Id}").NotifyCaptionBatchValidated(validationsChunk);
        }

        return new Success();
    }

    /// <summary>
    /// Places a new paragraph by its timing when it has a begin time; otherwise it goes before
    /// beforeParagraphId. When neither gives a position, it is appended like AddParagraph.
    /// </summary>
    public async Task<Result> InsertParagraph(Guid projectId, Guid programId, ParagraphId paragraphId, string paragraphTtml, ParagraphId? beforeParagraphId)
    {
        if (!_userAuthenticator.CanPerformAction(ActionType.EditCaptions))
        {
            return new NotAuthorized();
        }

        var (project, program, ttml, oldTtml) = await BeginEdit(projectId, programId);

        PElementWrapper? insertBefore = null;
        // Whitespace is preserved while parsing so spacing inside caption text survives. This
        // parsed copy is used only to read the begin time and to insert; the append path uses the
        // raw string.
        var newParagraph = new PElementWrapper(XElement.Parse(paragraphTtml, LoadOptions.PreserveWhitespace), paragraphId);

        // A begin time takes priority over beforeParagraphId. A timed paragraph is placed by
        // GetParagraphBefore even if the client also named a position.
        if (newParagraph.Begin.HasValue)
        {
            insertBefore = ttml.GetParagraphBefore(newParagraph);
        }
        else if (beforeParagraphId.HasValue)
        {
            insertBefore = ttml.GetParagraphWrapper(beforeParagraphId);
        }

        // A null target means either no paragraph qualifies or the given id was unknown. Both
        // cases fall back to appending.
        if (insertBefore is null)
        {
            ttml.AddParagraph(paragraphId, paragraphTtml);
        }
        else
        {
            ttml.InsertParagraphBefore(insertBefore, newParagraph);
        }

        await CompleteEdit(UndoRedoOperationKind.AddCaption, project, program, oldTtml);

        var validations = TtmlValidation.ValidateSimilar(paragraphId, ttml, project.Configuration);

        foreach (var validationsChunk in validations.Chunk(500))
        {
            await Clients.Groups($"program-updates-{program.ProjectId}-{program.Id}").NotifyCaptionBatchValidated(validationsChunk);
        }

        return new Success();
    }

    /// <summary>
    /// Reorders only the given paragraphs through SortSelectedParagraphs, then revalidates the
    /// whole program because order changes affect neighbours.
    /// </summary>
    public async Task<Result> SortParagraphs(Guid projectId, Guid programId, IReadOnlyCollection<ParagraphId> paragraphs)
    {
        if (!_userAuthenticator.CanPerformAction(ActionType.EditCaptions))
        {
            return new NotAuthorized();
        }

        var (project, program, ttml, oldTtml) = await BeginEdit(projectId, programId);

        await ttml.SortSelectedParagraphs(paragraphs);

        await CompleteEdit(UndoRedoOperationKind.Sort, project, program, oldTtml);

        var validations = TtmlValidation.ValidateAll(ttml, project.Configuration);
        
        foreach (var validationsChunk in validations.Chunk(500))
        {
            await Clients.Groups($"program-updates-{program.ProjectId}-{program.Id}").NotifyCaptionBatchValidated(validationsChunk);
        }

        return new Success();
    }

    /// <summary>
    /// FirstAsync throws InvalidOperationException when no project has this id. Callers therefore
    /// never see null from here.
    /// </summary>
    private async Task<Project> GetPersistenceProject(Guid projectId)
    {
        return  await _dbContext.Projects.AsQueryable().FirstAsync(p => p.Id == projectId);
    }

    private async Task<Program> GetPersistenceProgram(Guid programId)
    {
        // Loads the program with its document paragraphs so a TtmlWrapper can be built over them.
        // Like GetPersistenceProject, it throws instead of returning null when the id is unknown.
        return await _dbContext.Programs.AsQueryable().Include(p => p.Document.Paragraphs).FirstAsync(p => p.Id == programId);
    }

    /// <summary>
    /// Tells the project's file-updates group about a program change in the cheapest form
    /// available: a patch, the new TTML in full, or the stored program.
    /// </summary>
    private async Task NotifyClient(Program program, string? patch, string? newTtml)
    {
        // Only a non-null patch starting with "@@" is sent as a patch. An empty or differently
        // shaped patch falls through to a full update. The DTO still carries newTtml, or the
        // stored TTML when newTtml is null.
        if( patch is not null && patch.StartsWith("@@"))
        {
            await Clients.Groups($"file-updates-{program.ProjectId}").NotifyProgramPatched(
                new ProgramPatchDto(program.Id, newTtml ?? program.Ttml, patch));
        }
        else if( newTtml is not null )
        {
            await Clients.Groups($"file-updates-{program.ProjectId}")
                .NotifyProgramUpdated(ProgramDto.FromProgramAndTtml(program, newTtml));
        }
        else
        {
            await Clients.Groups($"file-updates-{program.ProjectId}")
                .NotifyProgramUpdated(ProgramDto.FromProgram(program));
        }
    }

    /// <summary>
    /// Stamps the project's Updated time and saves before notifying. If SaveChangesRetryAsync
    /// throws, no client hears of the change.
    /// </summary>
    private async Task Update(Project project, Program program, string? patch = null, string? newTtml = null)
    {
        project.Updated = DateTime.UtcNow;
        await _dbContext.SaveChangesRetryAsync(_logger);

        await NotifyClient(program, patch, newTtml);
    }

    /// <summary>
    /// Undo runs directly on the loaded program instead of going through BeginEdit and
    /// CompleteEdit, so no new undo state is recorded for the undo itself.
    /// </summary>
    public async Task<Result> Undo(Guid projectId, Guid programId) {
        if (!_userAuthenticator.CanPerformAction(ActionType.EditCaptions)) {
            return new NotAuthorized();
        }

        var project = await GetPersistenceProject(projectId);

        var program = await GetPersistenceProgram(programId);

        // The provider rewrites the program. Update is called without a patch or TTML, so clients
        // receive the full stored program.
        await undoRedoProvider.Undo(program);

        await Update(project, program);

        // The wrapper is built from the TTML after the undo, so the validation reflects the
        // restored state.
        var ttml = new TtmlWrapper(program.Ttml);

        var validations = TtmlValidation.ValidateAll(ttml, project.Configuration);

        foreach (var validationsChunk in validations.Chunk(500))
        {
            await Clients.Groups($"program-updates-{program.ProjectId}-{program.Id}").NotifyCaptionBatchValidated(validationsChunk);
        }

        return new Success();
    }

    /// <summary>
    /// Mirror of Undo using the redo side of the provider, followed by the same full update and
    /// full revalidation.
    /// </summary>
    public async Task<Result> Redo(Guid projectId, Guid programId) {
        if (!_userAuthenticator.CanPerformAction(ActionType.EditCaptions)) {
            return new NotAuthorized();
        }

        var project = await GetPersistenceProject(projectId);

        var program = await GetPersistenceProgram(programId);

        await undoRedoProvider.Redo(program);

        await Update(project, program);

        var ttml = new TtmlWrapper(program.Ttml);

        var validations = TtmlValidation.ValidateAll(ttml, project.Configuration);

        foreach (var validationsChunk in validations.Chunk(500))
        {
            await Clients.Groups($"program-updates-{program.ProjectId}-{program.Id}").NotifyCaptionBatchValidated(validationsChunk);
        }

        return new Success();
    }

    /// <summary>
    /// Availability is looked up by program id alone; projectId is not consulted.
    /// </summary>
    public async Task<CanUndoRedo> CanUndoRedo(Guid projectId, Guid programId) {
        return await undoRedoProvider.AvailableUndoRedoOperations(programId);
    }

    /// <summary>
    /// Replaces one paragraph's TTML. It then revalidates that paragraph, its similar set, and
    /// every paragraph that overlapped it before the change.
    /// </summary>
    public async Task<Result> UpdateParagraph(Guid projectId, Guid programId, ParagraphId paragraphId, string paragraphTtml) {
        if (!_userAuthenticator.CanPerformAction(ActionType.EditCaptions)) {
            return new NotAuthorized();
        }

        var (project, program, ttml, oldTtml) = await BeginEdit(projectId, programId);

        // Overlaps are collected before the update. Paragraphs that overlapped the old timing are
        // revalidated even if the new timing no longer touches them.
        var overlaps = TtmlValidation.GetOverlaps(paragraphId, ttml);
        ttml.UpdateParagraph(paragraphId, paragraphTtml);
        await CompleteEdit(UndoRedoOperationKind.EditCaption, project, program, oldTtml);

        var validations = TtmlValidation.ValidateSimilar(paragraphId, ttml, project.Configuration);
        validations = validations.Concat(TtmlValidation.Validate(overlaps, ttml, project.Configuration));

        foreach (var validationsChunk in validations.Chunk(500))
        {
            await Clients.Groups($"program-updates-{program.ProjectId}-{program.Id}").NotifyCaptionBatchValidated(validationsChunk);
        }

        return new Success();
    }

    /// <summary>
    /// Combines a program update with a paragraph update for a caption dragged in the editor. Only
    /// EditCaptions is checked.
    /// </summary>
    public async Task<Result> DragCaptionAndUpdateProgram(Guid projectId, Guid programId, ParagraphId paragraphId, string paragraphTtml, ProgramDto programDto, bool reuseRegion) 
    {
        if (!_userAuthenticator.CanPerformAction(ActionType.EditCaptions)) {
            return new NotAuthorized();
        }

        // Goes through UpdateProgramWithoutAuthorization, so the ManagePrograms check of
        // UpdateProgram does not apply here. It saves and broadcasts before the paragraph step
        // runs.
        var updateProgramResult = await UpdateProgramWithoutAuthorization(programDto);

        // With reuseRegion set, the paragraph TTML is ignored and only the program update's result
        // is returned.
        if (reuseRegion)
        {
            return updateProgramResult;
        }

        // Runs as a separate load, edit and save. A Failure from this step leaves the already
        // saved program update in place.
        var updateParagraphResult = await UpdateParagraph(projectId, programId, paragraphId, paragraphTtml);

        if (updateProgramResult is Success && updateParagraphResult is Success)
        {
            return updateProgramResult;
        }

        return new Failure("Couldn't drag caption");
    }

    /// <summary>
    /// Removes one paragraph and revalidates only the paragraphs that overlapped it, collected
    /// before the removal.
    /// </summary>
    public async Task<Result> RemoveParagraph(Guid projectId, Guid programId, ParagraphId paragraphId) {
        if (!_userAuthenticator.CanPerformAction(ActionType.EditCaptions)) {
            return new NotAuthorized();
        }

        var (project, program, ttml, oldTtml) = await BeginEdit(projectId, programId);

        var overlaps = TtmlValidation.GetOverlaps(paragraphId, ttml);
        await ttml.RemoveParagraph(paragraphId);
        await CompleteEdit(UndoRedoOperationKind.RemoveCaption, project, program, oldTtml);

        var validations = TtmlValidation.Validate(overlaps, ttml, project.Configuration);

        foreach (var validationsChunk in validations.Chunk(500))
        {
            await Clients.Groups($"program-updates-{program.ProjectId}-{program.Id}").NotifyCaptionBatchValidated(validationsChunk);
        }

        return new Success();
    }

    /// <summary>
    /// First step of every edit. It loads project and program, keeps the TTML text from before the
    /// change, and wraps the tracked document so edits through the wrapper change the loaded
    /// program.
    /// </summary>
    public async Task<(Project project, Program program, TtmlWrapper ttml, string oldTtml)> BeginEdit(Guid projectId, Guid programId)
    {
        var project = await GetPersistenceProject(projectId);

        var program = await GetPersistenceProgram(programId);

        var oldTtml = program.Ttml;
        // CompleteEdit reads the new TTML from program.Ttml, so edits must go through this wrapper
        // for them to be saved and diffed.
        var ttml = new TtmlWrapper(program.Document, oldTtml);

        return (project, program, ttml, oldTtml);
    }

    /// <summary>
    /// Second step of every edit. It records the change for undo and gets back a patch, then Update
    /// stamps the project, saves, and broadcasts the patch or full TTML.
    /// </summary>
    public async Task CompleteEdit(UndoRedoOperationKind kind, Project project, Program program, string? oldTtml)
    {
        var newTtml = program.Ttml;

        var patch = await undoRedoProvider.UpdateFromOldTtml(kind, program, oldTtml, newTtml);
        await Update(project, program, patch, newTtml);
    }

    /// <summary>
    /// Applies paragraph updates that may arrive over several calls. firstChunk and finalChunk mark
    /// the ends of the sequence. A single call with both flags set is handled as an ordinary edit.
    /// </summary>
    public async Task<Result> BatchUpdateParagraph(Guid projectId, Guid programId, bool firstChunk, bool finalChunk, IReadOnlyCollection<ParagraphUpdate> paragraphUpdates)
    {
        if (!_userAuthenticator.CanPerformAction(ActionType.EditCaptions))
        {
            return new NotAuthorized();
        }

        var (project, program, ttml, oldTtml) = await BeginEdit(projectId, programId);

        // Single-chunk case: one BeginEdit and CompleteEdit pair. This also stamps the project's
        // Updated time.
        if (firstChunk && finalChunk)
        {
            ttml.BatchUpdateParagraph(paragraphUpdates);

            await CompleteEdit(UndoRedoOperationKind.BatchUpdate, project, program, oldTtml);
        }
        else
        {
            if (firstChunk)
            {
                // On the first of several chunks, the state before any change is pushed as one
                // undo entry. The whole chunk sequence then undoes in a single step.
                await undoRedoProvider.PushCurrentState(UndoRedoOperationKind.BatchUpdate, program, oldTtml);
            }

            ttml.BatchUpdateParagraph(paragraphUpdates);

            // On the last chunk, the pushed entry is updated with the final TTML and clients get
            // one patch. Intermediate chunks send no notification. Here the notification goes out
            // before SaveChangesRetryAsync on the next line.
            if (finalChunk)
            {
                var newTtml = program.Ttml;
                var patch = await undoRedoProvider.UpdateLastState(UndoRedoOperationKind.BatchUpdate, program, newTtml);
                await NotifyClient(program, patch, newTtml);
            }

            // Every chunk is saved on its own. The multi-chunk path does not stamp the project's
            // Updated time. Example with three calls: (true,false) pushes state and saves,
            // (false,false) saves, (false,true) updates state, notifies and saves.
            await _dbContext.SaveChangesRetryAsync(_logger);
        }

        // Validation runs once, after the final chunk, over the whole program.
        if (finalChunk)
        {
            var validations = TtmlValidation.ValidateAll(ttml, project.Configuration);

            foreach (var validationsChunk in validations.Chunk(500))
            {
                await Clients.Groups($"program-updates-{program.ProjectId}-{program.Id}").NotifyCaptionBatchValidated(validationsChunk);
            }
        }

        return new Success();
    }

    /// <summary>
    /// Removes several paragraphs at once. The database context and program id go to the wrapper's
    /// removal, which the single RemoveParagraph path does not pass.
    /// </summary>
    public async Task<Result> BatchRemoveParagraph(Guid projectId, Guid programId, IReadOnlyCollection<ParagraphId> paragraphIds) {
        if (!_userAuthenticator.CanPerformAction(ActionType.EditCaptions)) {
            return new NotAuthorized();
        }

        var (project, program, ttml, oldTtml) = await BeginEdit(projectId, programId);

        var overlaps = TtmlValidation.GetOverlaps(paragraphIds, ttml);
        await ttml.BatchRemoveParagraph(paragraphIds, _dbContext, program.Id);
        await CompleteEdit(UndoRedoOperationKind.BatchRemove, project, program, oldTtml);

        // For each removed id, an entry holding only the id, with no errors added, is sent so
        // clients clear that id's results. Results for former overlaps follow in the same stream.
        var validations = paragraphIds.Select(paragraphId => new ValidationErrors(paragraphId));
        validations = validations.Concat(TtmlValidation.Validate(overlaps, ttml, project.Configuration));

        foreach (var validationsChunk in validations.Chunk(500))
        {
            await Clients.Groups($"program-updates-{program.ProjectId}-{program.Id}").NotifyCaptionBatchValidated(validationsChunk);
        }

        return new Success();
    }

    /// <summary>
    /// Builds clipboard text from the selected paragraphs without changing or saving anything. No
    /// permission check applies. An empty selection returns "" before any database access.
    /// </summary>
    public async Task<string> CopyParagraphs(Guid projectId, Guid programId, IReadOnlyCollection<ParagraphId> paragraphIds) 
    {
        if (!paragraphIds.Any())
        {
            return "";
        }

        var (_, _, ttml, oldTtml) = await BeginEdit(projectId, programId);
        // The copy is a separate wrapper parsed from the stored TTML text, so removing paragraphs
        // from it does not touch the tracked program.
        var copy = new TtmlWrapper(oldTtml);

        // Every paragraph not in the selection is removed from the copy. Regions and styles that
        // no remaining paragraph uses are then dropped, leaving a self-contained fragment.
        var removeThese = ttml.ParagraphWrappers.Where(pw => !paragraphIds.Contains(pw.Id));
        await copy.BatchRemoveParagraph(removeThese.Select(pw => pw.Id));
        copy.RemoveUnusedRegionsAndStyles();

        // The marker prefix is what PasteParagraphs checks for. Without it, the text is refused as
        // clipboard data.
        return stanzaClipboardId + copy.ToString();
    }

    /// <summary>
    /// Builds the same clipboard text as CopyParagraphs, then removes the selected paragraphs from
    /// the program and returns the text as a payload.
    /// </summary>
    public async Task<Result> CutParagraphs(Guid projectId, Guid programId, IReadOnlyCollection<ParagraphId> paragraphIds) 
    {
        if (!_userAuthenticator.CanPerformAction(ActionType.EditCaptions))
        {
            return new NotAuthorized();
        }

        // An empty selection succeeds with an empty payload, without loading or saving.
        if (!paragraphIds.Any())
        {
            return new SuccessWithPayload<string>("");
        }

        var (project, program, ttml, oldTtml) = await BeginEdit(projectId, programId);

        var cut = new TtmlWrapper(oldTtml);
        var removeThese = ttml.ParagraphWrappers.Where(pw => !paragraphIds.Contains(pw.Id));
        await cut.BatchRemoveParagraph(removeThese.Select(pw => pw.Id));
        cut.RemoveUnusedRegionsAndStyles();

        // The clipboard copy is finished before this removal, so it still holds the selected
        // paragraphs when they are deleted from the live document.
        await ttml.BatchRemoveParagraph(paragraphIds, _dbContext, program.Id);

        await CompleteEdit(UndoRedoOperationKind.CutCaption, project, program, oldTtml);

        var validations = TtmlValidation.ValidateAll(ttml, project.Configuration);

        foreach (var validationsChunk in validations.Chunk(500))
        {
            await Clients.Groups($"program-updates-{program.ProjectId}-{program.Id}").NotifyCaptionBatchValidated(validationsChunk);
        }

        return new SuccessWithPayload<string>(stanzaClipboardId + cut.ToString());
    }

    /// <summary>
    /// Merges clipboard TTML into the program and returns the ids of the paragraphs it added or
    /// changed.
    /// </summary>
    public async Task<Result> PasteParagraphs(Guid projectId, Guid programId, string pasteTtml) 
    {
        if (!_userAuthenticator.CanPerformAction(ActionType.EditCaptions))
        {
            return new NotAuthorized();
        }

        // Text that lacks the clipboard marker is refused before anything is loaded.
        if (!pasteTtml.StartsWith(stanzaClipboardId))
        {
            return new Failure("invalid clipboard data");
        }

        var (project, program, ttml, oldTtml) = await BeginEdit(projectId, programId);

        IEnumerable<ParagraphId>? updatedIds;

        try
        {
            // The whole string, marker included, is parsed as TTML. Parsing errors are caught
            // below like any other failure.
            var pasted = new TtmlWrapper(pasteTtml);

            // UpdateElements merges the pasted content and reports the affected ids. Only those
            // ids are sorted into place.
            updatedIds = ttml.UpdateElements(pasted);
            await ttml.SortSelectedParagraphs(updatedIds);
        }
        catch (Exception ex)
        {
            // Any exception during parsing, merging or sorting becomes a Failure with its message.
            // CompleteEdit is skipped, so nothing is saved by this call.
            return new Failure("Unable to paste: " + ex.Message);
        }

        await CompleteEdit(UndoRedoOperationKind.PasteCaption, project, program, oldTtml);

        var validations = TtmlValidation.ValidateAll(ttml, project.Configuration);

        foreach (var validationsChunk in validations.Chunk(500))
        {
            await Clients.Groups($"program-updates-{program.ProjectId}-{program.Id}").NotifyCaptionBatchValidated(validationsChunk);
        }

        // The payload is null only if UpdateElements returned null. Otherwise it is the affected
        // ids as an array.
        return new SuccessWithPayload<ParagraphId[]?>(updatedIds?.ToArray());
    }

    /// <summary>
    /// Splits a paragraph at character position splitAt and returns the new paragraph's id as the
    /// payload.
    /// </summary>
    public async Task<Result> SplitParagraph(Guid projectId, Guid programId, ParagraphId paragraphId, int splitAt) {
        if (!_userAuthenticator.CanPerformAction(ActionType.EditCaptions)) {
            return new NotAuthorized();
        }

        var (project, program, ttml, oldTtml) = await BeginEdit(projectId, programId);

        var newParagraphId = ttml.SplitParagraph(paragraphId, splitAt);

        // A null id means the split could not be made. This is raised as an exception before
        // CompleteEdit, so nothing is saved.
        if (newParagraphId == null) {
            throw new Exception("Could not split paragraph");
        }

        await CompleteEdit(UndoRedoOperationKind.SplitCaption, project, program, oldTtml);

        // Only the original paragraph is validated and broadcast; the new one from the split is
        // not.
        await Clients.Groups($"program-updates-{program.ProjectId}-{program.Id}").NotifyCaptionValidated(TtmlValidation.ValidateSingle(paragraphId, ttml, project.Configuration));
        
        return new SuccessWithPayload<ParagraphId>(newParagraphId.Value);
    }

    /// <summary>
    /// Merges the source paragraphs into the destination within the project's maximum line length.
    /// Only the destination is revalidated afterwards.
    /// </summary>
    public async Task<Result> MergeParagraph(Guid projectId, Guid programId, ParagraphId destParagraphId, ParagraphId[] sourceParagraphIds) {
        if (!_userAuthenticator.CanPerformAction(ActionType.EditCaptions)) {
            return new NotAuthorized();
        }

        var (project, program, ttml, oldTtml) = await BeginEdit(projectId, programId);

        await ttml.MergeParagraph(destParagraphId, sourceParagraphIds, project.Configuration.MaxLineLength, false);

        await CompleteEdit(UndoRedoOperationKind.MergeCaption, project, program, oldTtml);

        await Clients.Groups($"program-updates-{program.ProjectId}-{program.Id}").NotifyCaptionValidated(TtmlValidation.ValidateSingle(destParagraphId, ttml, project.Configuration));
        
        return new Success();
    }

    /// <summary>
    /// Reflows the text of the given paragraphs using plain-text import settings, then validates
    /// the ids the wrapper reports as changed.
    /// </summary>
    public async Task<Result> ReformatParagraphs(Guid projectId, Guid programId, ParagraphId[] sourceParagraphIds, PlainTextImportConfig config)
    {
        if (!_userAuthenticator.CanPerformAction(ActionType.EditCaptions))
        {
            return new NotAuthorized();
        }

        var (project, program, ttml, oldTtml) = await BeginEdit(projectId, programId);

        // A missing config from the client falls back to a default PlainTextImportConfig instead
        // of failing.
        if (config == null) 
        {
            config = new PlainTextImportConfig();
        }

        var updates = await ttml.ReformatParagraphs(sourceParagraphIds, config);

        await CompleteEdit(UndoRedoOperationKind.ReformatRows, project, program, oldTtml);

        var validations = TtmlValidation.Validate(updates, ttml, project.Configuration);

        foreach (var validationsChunk in validations.Chunk(500))
        {
            await Clients.Groups($"program-updates-{program.ProjectId}-{program.Id}").NotifyCaptionBatchValidated(validationsChunk);
        }

        return new Success();
    }

    /// <summary>
    /// Adjusts the gap after each given paragraph to lie between minGap and maxGap, collecting the
    /// ids that actually changed.
    /// </summary>
    public async Task<Result> SetGapTime(Guid projectId, Guid programId, ParagraphId[] ids, float minGap, float maxGap) {
        if (!_userAuthenticator.CanPerformAction(ActionType.EditCaptions)) {
            return new NotAuthorized();
        }

        var (project, program, ttml, oldTtml) = await BeginEdit(projectId, programId);

        var updates = new List<ParagraphId>();

        foreach (var id in ids) {
            // SetGapTime returns null for a paragraph it did not change. Those are left out of
            // validation, though CompleteEdit still runs.
            var updatedId = ttml.SetGapTime(id, minGap, maxGap);
            if (updatedId != null)
            {
                updates.Add(updatedId.Value);
            }
        }
        
        await CompleteEdit(UndoRedoOperationKind.BatchUpdate, project, program, oldTtml);

        var validations = TtmlValidation.ValidateSimilar(updates, ttml, project.Configuration);

        foreach (var validationsChunk in validations.Chunk(500))
        {
            await Clients.Groups($"program-updates-{program.ProjectId}-{program.Id}").NotifyCaptionBatchValidated(validationsChunk);
        }

        return new Success();
    }

    /// <summary>
    /// Regroups roll-up captions into pop-on captions of the given number of lines and validates
    /// the ids the wrapper reports.
    /// </summary>
    public async Task<Result> ConvertRollupToPopon(Guid projectId, Guid programId, ParagraphId[] sourceParagraphIds, int lines)
    {
        if (!_userAuthenticator.CanPerformAction(ActionType.EditCaptions))
        {
            return new NotAuthorized();
        }

        var (project, program, ttml, oldTtml) = await BeginEdit(projectId, programId);

        var updates = await ttml.ConvertRollupToPopon(sourceParagraphIds, lines);

        // Recorded under the MergeCaption undo kind.
        await CompleteEdit(UndoRedoOperationKind.MergeCaption, project, program, oldTtml);

        var validations = TtmlValidation.Validate(updates, ttml, project.Configuration);

        foreach (var validationsChunk in validations.Chunk(500))
        {
            await Clients.Groups($"program-updates-{program.ProjectId}-{program.Id}").NotifyCaptionBatchValidated(validationsChunk);
        }
        
        return new Success();
    }

    /// <summary>
    /// Replaces every occurrence of original across all paragraphs and validates only the
    /// paragraphs whose XML changed.
    /// </summary>
    public async Task<Result> ReplaceAll(Guid projectId, Guid programId, string original, string replacement, bool caseSensitive, bool matchWholeWord) {
        if (!_userAuthenticator.CanPerformAction(ActionType.EditCaptions)) {
            return new NotAuthorized();
        }

        var (project, program, ttml, oldTtml) = await BeginEdit(projectId, programId);

        var updates = new List<ParagraphUpdate>();
        // The search text is escaped so it matches literally, even when it contains characters
        // such as "." or "(" .
        var escaped = Regex.Escape(original);
        // Whole-word mode wraps the pattern in \b anchors, so "cat" matches in "a cat sat" but not
        // in "concat". Without case sensitivity, IgnoreCase is applied.
        var regex = new Regex(matchWholeWord ? $"\\b{escaped}\\b" : escaped, caseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase);
        foreach (var pw in ttml.ParagraphWrappers)
        {
            // Each paragraph is serialized before and after replacement. Only paragraphs whose XML
            // text differs are recorded as updates.
            var oldXml = pw.XElement.ToString();
            TTMLFormatting.RegexReplaceNodes(pw.XElement, regex, replacement);
            var newXml = pw.XElement.ToString();
            if (oldXml != newXml) {
                updates.Add(new ParagraphUpdate(pw.Id, newXml));
            }
        }

        // The changed XML is written back through UpdateParagraph after the scan, so the
        // replacement runs over the whole document first.
        foreach (var update in updates) {
            ttml.UpdateParagraph(update.ParagraphId, update.ParagraphTtml);
        }

        // CompleteEdit runs even when no paragraph changed, so a search with no hits still saves
        // and notifies.
        await CompleteEdit(UndoRedoOperationKind.BatchUpdate, project, program, oldTtml);

        var validations = TtmlValidation.Validate(updates.Select(u => u.ParagraphId), ttml, project.Configuration);

        foreach (var validationsChunk in validations.Chunk(500))
        {
            await Clients.Groups($"program-updates-{program.ProjectId}-{program.Id}").NotifyCaptionBatchValidated(validationsChunk);
        }

        return new Success();
    }

    /// <summary>
    /// Moves the line break at cursor up or down within the limits on line length and count. The
    /// undo kind follows the direction.
    /// </summary>
    public async Task<Result> MoveLineBreak(Guid projectId, Guid programId, ParagraphId paragraphId, int cursor, bool up) {
        if (!_userAuthenticator.CanPerformAction(ActionType.EditCaptions)) {
            return new NotAuthorized();
        }

        var (project, program, ttml, oldTtml) = await BeginEdit(projectId, programId);

        ttml.MoveLineBreak(paragraphId, cursor, up, project.Configuration.MaxLineLength, project.Configuration.MaxLineCount);

        await CompleteEdit(up ? UndoRedoOperationKind.MoveUpLine : UndoRedoOperationKind.MoveDownLine, project, program, oldTtml);

        await Clients.Groups($"program-updates-{program.ProjectId}-{program.Id}").NotifyCaptionValidated(TtmlValidation.ValidateSingle(paragraphId, ttml, project.Configuration));
        
        return new Success();
    }

    /// <summary>
    /// Changes letter case of the given paragraphs in the named mode, and saves only when some
    /// paragraph changed.
    /// </summary>
    public async Task<Result> ChangeCase(Guid projectId, Guid programId, ParagraphId[] paragraphIds, string mode) {
        if (!_userAuthenticator.CanPerformAction(ActionType.EditCaptions)) {
            return new NotAuthorized();
        }

        var (project, program, ttml, oldTtml) = await BeginEdit(projectId, programId);

        var pids = paragraphIds.Select(x => x).ToList();
        // The mode string is matched to the enum ignoring case. An unknown name makes Enum.Parse
        // throw ArgumentException before anything is changed.
        TtmlWrapper.ChangeCaseMode modeAsEnum = (TtmlWrapper.ChangeCaseMode) Enum.Parse(typeof(TtmlWrapper.ChangeCaseMode), mode, true);
        var updates = ttml.ChangeCase(pids, modeAsEnum);

        // With no paragraph changed, the call returns before CompleteEdit: nothing is saved, no
        // undo entry is made and no client is notified.
        if (!updates.Any()) {
            return new Success();
        }

        await CompleteEdit(UndoRedoOperationKind.ChangeCase, project, program, oldTtml);

        var validations = TtmlValidation.Validate(updates, ttml, project.Configuration);

        foreach (var validationsChunk in validations.Chunk(500))
        {
            await Clients.Groups($"program-updates-{program.ProjectId}-{program.Id}").NotifyCaptionBatchValidated(validationsChunk);
        }

        return new Success();
    }

    /// <summary>
    /// Replaces characters according to the default 608 substitution rules, using replacement (a
    /// space unless given) where the rules call for it.
    /// </summary>
    public async Task<Result> SubstituteCharacters(Guid projectId, Guid programId, ParagraphId[] paragraphIds, string replacement = " ")
    {
        if (!_userAuthenticator.CanPerformAction(ActionType.EditCaptions))
        {
            return new NotAuthorized();
        }

        var (project, program, ttml, oldTtml) = await BeginEdit(projectId, programId);

        var pids = paragraphIds.Select(x => x).ToList();

        var updates = ttml.SubstituteCharacters(pids, CharacterSet.Default608SubstituteRules, project.Configuration, replacement);

        if (!updates.Any())
        {
            return new Success();
        }

        await CompleteEdit(UndoRedoOperationKind.BatchUpdate, project, program, oldTtml);

        var validations = TtmlValidation.Validate(updates, ttml, project.Configuration);

        foreach (var validationsChunk in validations.Chunk(500))
        {
            await Clients.Groups($"program-updates-{program.ProjectId}-{program.Id}").NotifyCaptionBatchValidated(validationsChunk);
        }

        return new Success();
    }

    /// <summary>
    /// Brings paragraphs within the project's limits. Characters are substituted only in CEA_608
    /// mode, while compression applies in every mode.
    /// </summary>
    public async Task<Result> Legalize(Guid projectId, Guid programId, ParagraphId[] paragraphIds)
    {
        if (!_userAuthenticator.CanPerformAction(ActionType.EditCaptions))
        {
            return new NotAuthorized();
        }

        var (project, program, ttml, oldTtml) = await BeginEdit(projectId, programId);

        var pids = paragraphIds.Select(x => x).ToList();

        IEnumerable<ParagraphId> updates = new List<ParagraphId>();
        // Outside CEA_608, updates starts as an empty list, so only compression results count.
        if (project.Configuration.Mode == CaptioningMode.CEA_608)
            updates = ttml.SubstituteCharacters(pids, CharacterSet.Default608SubstituteRules, project.Configuration);

        // CompressIfNeeded reports only paragraphs it actually compressed under the maximum line
        // length and count.
        var compressUpdates = ttml.CompressIfNeeded(pids, project.Configuration.MaxLineLength,
            project.Configuration.MaxLineCount);

        // Union removes duplicates, so a paragraph changed by both steps is validated once.
        updates = updates.Union(compressUpdates);

        if (!updates.Any())
        {
            return new Success();
        }

        await CompleteEdit(UndoRedoOperationKind.BatchUpdate, project, program, oldTtml);

        var validations = TtmlValidation.Validate(updates, ttml, project.Configuration);

        foreach (var validationsChunk in validations.Chunk(500))
        {
            await Clients.Groups($"program-updates-{program.ProjectId}-{program.Id}").NotifyCaptionBatchValidated(validationsChunk);
        }

        return new Success();
    }

    /// <summary>
    /// Returns a template program with a default name, Guid.Empty as project id and default TTML.
    /// Nothing is saved.
    /// </summary>
    public Task<ProgramDto> DescribeProgram() 
    {
        var program = new Program(Defaults.ProgramName(0), Guid.Empty);
        program.Ttml = Defaults.Ttml;
        return Task.FromResult(ProgramDto.FromProgram(program));
    }

    /// <summary>
    /// Creates a program in the DTO's project, saves it, and announces it to that project's
    /// file-updates group.
    /// </summary>
    public async Task<Result> AddProgram(ProgramDto program)
    {
        if (!_userAuthenticator.CanPerformAction(ActionType.ManagePrograms))
        {
            return new NotAuthorized();
        }

        var newProgram = new Program(program.Name, program.ProjectId);

        // Missing TTML falls back to the defaults. Supplied TTML is passed through
        // TtmlWrapper.Create and serialized again instead of being stored verbatim.
        newProgram.Ttml = string.IsNullOrEmpty(program.Ttml) ?
            Defaults.Ttml :
            TtmlWrapper.Create(program.Ttml).ToString();

        await _dbContext.Programs.AddAsync(newProgram);

        await _dbContext.SaveChangesRetryAsync(_logger);

        var result = ProgramDto.FromProgram(newProgram);

        await Clients.Groups($"file-updates-{program.ProjectId}").NotifyProgramAdded(result);

        return new SuccessWithPayload<ProgramDto>(result);
    }

    /// <summary>
    /// Permission-checked entry point. The work is done by UpdateProgramWithoutAuthorization, which
    /// DragCaptionAndUpdateProgram also calls directly.
    /// </summary>
    public async Task<Result> UpdateProgram(ProgramDto updatedProgram)
    {
        if (!_userAuthenticator.CanPerformAction(ActionType.ManagePrograms))
        {
            return new NotAuthorized();
        }

        return await UpdateProgramWithoutAuthorization(updatedProgram);
    }

    /// <summary>
    /// Renames the program and takes regions and root tt attributes from the TTML sent by the
    /// client. It records undo state, saves, and broadcasts the full program and the validation
    /// results.
    /// </summary>
    public async Task<Result> UpdateProgramWithoutAuthorization(ProgramDto updatedProgram)
    {
        Program programToUpdate = await _dbContext.Programs.AsQueryable()
            .Include(program => program.Document)
            .ThenInclude(document => document.Paragraphs)
            .FirstAsync(other => other.Id == updatedProgram.Id);

        var project = await _dbContext.Projects.AsQueryable().FirstAsync(project => project.Id == programToUpdate.ProjectId);

        var oldTtml = programToUpdate.Ttml;
        var ttml = new TtmlWrapper(programToUpdate.Document, oldTtml);
        programToUpdate.Name = updatedProgram.Name;

        // The client's TTML is parsed only to read its regions and tt element. Apart from the
        // name, those are the two things taken from the DTO by the calls below.
        var newParentInformation = TtmlWrapper.Create(updatedProgram.Ttml);

        // Resets all eventual regions, but the ones sent
        ttml.AddOrReplaceRegionsRange(newParentInformation.Regions, true);
        
        // Copies the root tt element's attributes from the incoming TTML onto the stored document.
        ttml.UpdateTtAttributes(newParentInformation.Tt);

        var newTtml = programToUpdate.Ttml;

        // The patch returned here is not used. Clients receive the full program DTO instead, and
        // the project's Updated time is not stamped on this path.
        await undoRedoProvider.UpdateFromOldTtml(UndoRedoOperationKind.UpdateProgram, programToUpdate, oldTtml, newTtml);
        var updatedFile = ProgramDto.FromProgramAndTtml(programToUpdate, newTtml);

        await _dbContext.SaveChangesRetryAsync(_logger);

        await Clients.Groups($"file-updates-{updatedProgram.ProjectId}").NotifyProgramUpdated(updatedFile);

        var validations = TtmlValidation.ValidateAll(ttml, project.Configuration);

        foreach (var validationsChunk in validations.Chunk(500))
        {
            await Clients.Groups($"program-updates-{programToUpdate.ProjectId}-{programToUpdate.Id}").NotifyCaptionBatchValidated(validationsChunk);
        }

        return new SuccessWithPayload<ProgramDto>(updatedFile);
    }

    /// <summary>
    /// Deletes a program by the DTO's id. FirstAsync throws if it no longer exists.
    /// </summary>
    public async Task<Result> RemoveProgram(ProgramDto program)
    {
        if (!_userAuthenticator.CanPerformAction(ActionType.ManagePrograms))
        {
            return new NotAuthorized();
        }

        var programToRemove = await _dbContext.Programs.AsQueryable().FirstAsync(other => other.Id == program.Id);

        _dbContext.Programs.Remove(programToRemove);

        await _dbContext.SaveChangesRetryAsync(_logger);

        // The notification is built from the entity just removed, so clients get the program's
        // last stored state.
        await Clients.Groups($"file-updates-{program.ProjectId}").NotifyProgramRemoved(ProgramDto.FromProgram(programToRemove));

        return new Success();
    }

    /// <summary>
    /// Returns every project as ProjectInfoDto. The projection is an expression, so EF Core
    /// translates it into the query instead of loading whole entities.
    /// </summary>
    public Task<List<ProjectInfoDto>> GetProjects()
    {
        return _dbContext.Projects.Select(ProjectInfoDto.FromProjectExpr).ToListAsync();
    }

    /// <summary>
    /// Adds one Where clause per filter that is set. Null filters, or filters with nothing set,
    /// return the query unchanged. Shared by GetProjectsCount and GetProjectsPaginated, so counts
    /// and pages agree.
    /// </summary>
    public static IQueryable<Project> GetFilteredProjectsQuery(IQueryable<Project> projects, ProjectFiltersDto? filters)
    {
        IQueryable<Project> filteredQuery = projects;

        if(!string.IsNullOrEmpty(filters?.Name))
        {
            // Both sides are upper-cased, so the name match ignores case; "news" finds "Evening
            // NEWS".
            filteredQuery = filteredQuery.Where(p => p.Name.ToUpper().Contains(filters.Name.ToUpper()));
        }

        if (filters?.OnlyUpcomingDeadline ?? false)
        {
            // Keeps projects whose due date is now or later in UTC.
            filteredQuery = filteredQuery.Where(p => p.DueDateTime >= DateTime.UtcNow);
        }

        if (filters?.OnlyWithDeadline ?? false)
        {
            // UnixEpoch is the due date AddProject stores when none is given, so this keeps only
            // projects with a real deadline.
            filteredQuery = filteredQuery.Where(p => p.DueDateTime != DateTime.UnixEpoch);
        }

        if (filters?.LastTenMinutes ?? false)
        {
            // Keeps projects created less than ten minutes ago. One created at 12:00 passes at
            // 12:09, since 12:10 is later, but not at 12:10.
            filteredQuery = filteredQuery.Where(p => p.Created.AddMinutes(10) > DateTime.UtcNow);
        }

        if(filters?.CreatedDateRange != null)
        {
            // Range filters include both ends. Each range filter applies only when its range
            // object is present.
            filteredQuery = filteredQuery.Where(p => p.Created >= filters.CreatedDateRange.StartDate
                                                    && p.Created <= filters.CreatedDateRange.EndDate);
        }

        if (filters?.UpdatedDateRange != null)
        {
            filteredQuery = filteredQuery.Where(p => p.Updated >= filters.UpdatedDateRange.StartDate
                                                    && p.Updated <= filters.UpdatedDateRange.EndDate);
        }

        if (filters?.DeadlineDateRange != null)
        {
            filteredQuery = filteredQuery.Where(p => p.DueDateTime >= filters.DeadlineDateRange.StartDate
                                                    && p.DueDateTime <= filters.DeadlineDateRange.EndDate);
        }

        if (filters?.StatusesFilter?.Length > 0)
        {
            // Status ids are compared as upper-cased strings, so the match ignores case.
            filteredQuery = filteredQuery.Where(p => filters.StatusesFilter.Any(f => f.ToUpper() == p.Status.Id.ToString().ToUpper()));
        }

        return filteredQuery;
    }

    /// <summary>
    /// Counts projects under the same filters as GetProjectsPaginated, for client-side paging.
    /// </summary>
    public async Task<int> GetProjectsCount(ProjectFiltersDto? filters)
    {
        var filteredQuery = GetFilteredProjectsQuery(_dbContext.Projects, filters);

        return await filteredQuery.CountAsync();

    }

    /// <summary>
    /// Returns one page of filtered projects. skip is the number of rows to pass over, and
    /// paginationOption gives the page size as text.
    /// </summary>
    public async Task<List<ProjectInfoDto>> GetProjectsPaginated(string? sortColumn, bool desc, int skip, 
        string paginationOption, ProjectFiltersDto? filters)
    {
        IQueryable<Project> filteredQuery = GetFilteredProjectsQuery(_dbContext.Projects, filters);

        // Known column names sort by that column, with names compared upper-cased. Any other
        // value, including null, sorts by Id ascending and ignores desc.
        IOrderedQueryable<Project> response = sortColumn switch
        {
            "name" => !desc ? filteredQuery.OrderBy(p => p.Name.ToUpper()) : filteredQuery.OrderByDescending(p => p.Name.ToUpper()),
            "created" => desc ? filteredQuery.OrderByDescending(p => p.Created) : filteredQuery.OrderBy(p => p.Created),
            "updated" => desc ? filteredQuery.OrderByDescending(p => p.Updated) : filteredQuery.OrderBy(p => p.Updated),
            "dueDateTime" => desc ? filteredQuery.OrderByDescending(p => p.DueDateTime) : filteredQuery.OrderBy(p => p.DueDateTime),
            "status" => desc ? filteredQuery.OrderByDescending(p => p.Status.Name.ToUpper()) : filteredQuery.OrderBy(p => p.Status.Name.ToUpper()),
            "assignee" => desc ? filteredQuery.OrderByDescending(p => p.Assignee.Name.ToUpper()) : filteredQuery.OrderBy(p => p.Assignee.Name.ToUpper()),
            _ => filteredQuery.OrderBy(p => p.Id)
        };

        // A null option becomes "20", and text that is not a number also yields 20. For example,
        // "50" takes 50 rows while "all" takes 20.
        if (!Int32.TryParse(paginationOption ?? "20", out int take))
        {
            take = 20;
        }

        return await response
            .Skip(skip)
            .Take(take)
            .Select(ProjectInfoDto.FromProjectExpr)
            .ToListAsync();
    }

    /// <summary>
    /// Loads a project with its programs, their paragraphs, its status and assignee.
    /// FirstOrDefaultAsync returns null for an unknown id, and that null goes to FromProject.
    /// </summary>
    public async Task<ProjectFullDto> GetProject(Guid id)
    {
        // AsSplitQuery makes EF Core load the included collections in separate SQL queries instead
        // of one large join.
        var project = await _dbContext.Projects.AsQueryable().Include(p => p.Programs).ThenInclude(program => program.Document.Paragraphs)
            .Include(s => s.Status)
            .Include(r => r.Assignee)
            .AsSplitQuery()
            .FirstOrDefaultAsync(sf => sf.Id == id);

        return ProjectFullDto.FromProject(project);
    }

    /// <summary>
    /// Creates a project with one default program and announces it to the projects group.
    /// </summary>
    public async Task<Result> AddProject (string projectName, string dueDateTime, CaptionsConfigurationDto configuration, string? language)
    {
        if (!_userAuthenticator.CanPerformAction(ActionType.CreateProjects))
        {
            return new NotAuthorized();
        }

        // An empty or null name becomes "New Caption Project".
        var projectNameWithDefault = string.IsNullOrEmpty(projectName) ? "New Caption Project" : projectName;

        // The initial status is the one with the lowest StepNumber, or null when no statuses
        // exist.
        var defaultStatus = _dbContext.ProjectStatuses.OrderBy(status => status.StepNumber).FirstOrDefault();

        // An empty dueDateTime stores UnixEpoch, meaning no deadline. Other text goes through
        // Convert.ToDateTime, which uses the current culture and throws FormatException on
        // unparseable input. Configuration is filled through a nested initializer, which sets
        // properties on the project's existing configuration object.
        var newProject = new Project(projectNameWithDefault, defaultStatus)
        {
            DueDateTime = string.IsNullOrEmpty(dueDateTime) ? DateTime.UnixEpoch : Convert.ToDateTime(dueDateTime),
            Configuration =
            {
                Mode =   configuration.Mode,
                MaxLineCount = configuration.MaxLineCount,
                MaxLineLength = configuration.MaxLineLength,
            },
            Status = defaultStatus
        };

        // Starts from default TTML. The language is set only when the client gives one that is not
        // blank.
        var newTtml = TtmlWrapper.Create();

        if (!string.IsNullOrWhiteSpace(language))
        {
            newTtml.Language = language;
        }

        // Each new project gets exactly one program, named as program number 0, carrying the TTML
        // built above.
        newProject.Programs.Add(new Program { Name = Defaults.ProgramName(0), Ttml = newTtml.ToString() });

        await _dbContext.Projects.AddAsync(newProject);

        await _dbContext.SaveChangesRetryAsync(_logger);

        var result = ProjectFullDto.FromProject(newProject);

        // Announced only after the save succeeds, with the full DTO also returned to the caller.
        await Clients.Groups(ProjectsGroup).NotifyProjectAdded(result);

        return new SuccessWithPayload<ProjectFullDto>(result);
    }

    /// <summary>
    /// Copies name, due date and caption limits onto the stored project. Status and assignee
    /// changes go through mediator commands.
    /// </summary>
    public async Task<Result> UpdateProject(ProjectFullDto project)
    {
        if (!_userAuthenticator.CanPerformAction(ActionType.ModifyProjectSettings))
        {
            return new NotAuthorized();
        }

        var projectToUpdate = await _dbContext.Projects.AsQueryable().Include(a => a.Status).Include(a=>a.Assignee).FirstAsync(sf => sf.Id == project.Id);

        projectToUpdate.Name = project.Name;
        projectToUpdate.Updated = DateTime.UtcNow;
        projectToUpdate.DueDateTime = project.DueDateTime;
        projectToUpdate.Configuration.Mode = project.Configuration.Mode;
        projectToUpdate.Configuration.MaxLineCount = project.Configuration.MaxLineCount;
        projectToUpdate.Configuration.MaxLineLength = project.Configuration.MaxLineLength;
        projectToUpdate.Configuration.MinDuration = project.Configuration.MinDuration;
        projectToUpdate.Configuration.MaxDuration = project.Configuration.MaxDuration;
        projectToUpdate.Configuration.MaxCPS = project.Configuration.MaxCPS;

        // A status command is sent only when the DTO names a status that differs from the current
        // one. A null StatusId leaves the status as is.
        if (project.StatusId != null && project.StatusId != projectToUpdate.Status?.Id)
        {
            await _mediator.Send(new SetProjectStatus { ProjectId = project.Id, NewStatusId = project.StatusId.Value });
        }

        // The assignee command is sent whenever the ids differ, including when the DTO has no
        // assignee, which sends a null NewAssigneeId.
        if (project.Assignee?.Id != projectToUpdate.Assignee?.Id)
        {
            await _mediator.Send(new SetProjectAssignee { ProjectId = project.Id, NewAssigneeId = project.Assignee?.Id });
        }

        // The field changes above are saved after the mediator commands have been sent.
        await _dbContext.SaveChangesRetryAsync(_logger);

        var result = ProjectFullDto.FromProject(projectToUpdate);
        await Clients.Groups(ProjectsGroup).NotifyProjectUpdated(result);

        return new SuccessWithPayload<ProjectFullDto>(result);
    }

    /// <summary>
    /// Deletes the project, tells the projects group, and removes this connection's session for it.
    /// </summary>
    public async Task<Result> RemoveProject(Guid projectId)
    {
        if (!_userAuthenticator.CanPerformAction(ActionType.DeleteProjects))
        {
            return new NotAuthorized();
        }

        Project projectToRemove = await _dbContext.Projects.AsQueryable().FirstAsync(sf => sf.Id == projectId);

        _dbContext.Projects.Remove(projectToRemove);

        await _dbContext.SaveChangesRetryAsync(_logger);

        var result = ProjectFullDto.FromProject(projectToRemove);
        await Clients.Groups(ProjectsGroup).NotifyProjectRemoved(result);
        // The session key is built from the same remote IP, connection id and project id as in
        // SubscribeToProjectUpdates, so it removes that entry.
        await _sessionManager.RemoveSessionAsync(Session.CalculateSessionKey(Context.GetHttpContext()?.Connection.RemoteIpAddress?.ToString(), Context.ConnectionId, projectId.ToString()));

        return new SuccessWithPayload<ProjectFullDto>(result);
    }

    /// <summary>
    /// Joins the group that receives project add, update and remove notifications.
    /// </summary>
    public async Task SubscribeToProjects()
    {
        await Groups.AddToGroupAsync(Context.ConnectionId, ProjectsGroup);
    }

    public async Task UnsubscribeFromProjects()
    {
        await Groups.RemoveFromGroupAsync(Context.ConnectionId, ProjectsGroup);
    }

    /// <summary>
    /// Registers an editing session for this connection and project. It joins the project's
    /// file-updates group only when the session manager accepts it, and returns whether it did.
    /// </summary>
    public async Task<bool> SubscribeToProjectUpdates(Guid projectId)
    {
        // A synchronous query inside an async method. A missing project raises
        // ArgumentNullException with the id in its message.
        var project = _dbContext.Projects.FirstOrDefault(project => project.Id == projectId);

        if (project == null)
        {
            throw new ArgumentNullException(nameof(project), $"Cannot find project with specified id: {projectId}");
        }

        var addedSession = await _sessionManager.AddSessionAsync(new Session(Context.GetHttpContext()?.Connection.RemoteIpAddress?.ToString(), Context.ConnectionId, projectId.ToString(), project.Name));

        // A refused session leaves the connection outside the group, so it gets no program updates
        // for this project.
        if (addedSession is Success)
        {
            await Groups.AddToGroupAsync(Context.ConnectionId, $"file-updates-{projectId}");
        }

        return addedSession is Success;
    }

    /// <summary>
    /// Leaves the project's file-updates group and removes the matching session, keyed the same way
    /// as when it was added.
    /// </summary>
    public async Task UnsubscribeFromProjectUpdates(Guid projectId)
    {
        await Groups.RemoveFromGroupAsync(Context.ConnectionId, $"file-updates-{projectId}");
        await _sessionManager.RemoveSessionAsync(Session.CalculateSessionKey(Context.GetHttpContext()?.Connection.RemoteIpAddress?.ToString(), Context.ConnectionId, projectId.ToString()));
    }

    /// <summary>
    /// SetVideoFile and the two timecode setters below follow the same pattern: no permission
    /// check, set one field, stamp Updated, save. None of them notifies other clients.
    /// </summary>
    public async Task SetVideoFile(Guid projectId, string videoFile)
    {
        var project = await _dbContext.Projects.AsQueryable().FirstAsync(p => p.Id == projectId);
        project.VideoFile = videoFile;
        project.Updated = DateTime.UtcNow;
        await _dbContext.SaveChangesRetryAsync(_logger);
    }

    public async Task SetSelectedTimecodeTrack(Guid projectId, string track)
    {
        var project = await _dbContext.Projects.AsQueryable().FirstAsync(p => p.Id == projectId);
        project.SelectedTimecodeTrack = track;
        project.Updated = DateTime.UtcNow;
        await _dbContext.SaveChangesRetryAsync(_logger);
    }

    public async Task SetUserDefinedTimecode(Guid projectId, string timecode)
    {
        var project = await _dbContext.Projects.AsQueryable().FirstAsync(p => p.Id == projectId);
        project.UserDefinedTimecode = timecode;
        project.Updated = DateTime.UtcNow;
        await _dbContext.SaveChangesRetryAsync(_logger);
    }

    /// <summary>
    /// Returns the subtitle format code that DibProperties reports for a file, fetching it to a
    /// temporary local copy first when storage requires it.
    /// </summary>
    public async Task<uint> GetFileFormat(string filePath)
    {
        // The client path is resolved to a physical location before storage is asked for a local
        // media path.
        GlimPath path = _physicalPathResolver.ResolvePath(filePath);

        string file = "";
        bool isTempFile = false;
        // GetMediaPath may return a temporary copy, with isTempFile true. If it throws, file stays
        // "" and isTempFile false, so the finally block deletes nothing.
        try
        {
            (file, isTempFile) = await ExternalStorageProvider.GetMediaPath(path);

            uint format = await _dibProperties.GetSubtitleFormat(file);

            return format;
        }
        catch (Exception)
        {
            // Any failure is replaced by an exception with a fixed message, so the caller does not
            // see the original exception.
            throw new Exception("couldn't get file format");
        }
        finally
        {
            // A temporary copy is deleted whether the format lookup succeeded or failed.
            if (isTempFile && File.Exists(file))
            {
                File.Delete(file);
            }
        }
    }

    /// <summary>
    /// Imports a file from server storage into a program, either through format conversion to TTML
    /// or through the plain-text importer.
    /// </summary>
    public async Task<Result> ImportFromServer(Guid projectId, Guid programId, ImportType importType, string filePath, string language = "", string configJson = "")
    {
        if (!_userAuthenticator.CanPerformAction(ActionType.EditCaptions))
        {
            return new NotAuthorized();
        }

        // Resolving the path and fetching the local copy happen before the try block. Errors there
        // propagate as exceptions instead of becoming a Failure, and are not covered by the
        // temp-file cleanup.
        GlimPath path = _physicalPathResolver.ResolvePath(filePath);
        (string file, bool isTempFile) = await ExternalStorageProvider.GetMediaPath(path);

        try
        {
            switch (importType)
            {
                // These four import types share one path: FormatConverter turns the file into
                // TTML, which TtmlImporter then writes into the program.
                case ImportType.CAPTIONS:
                case ImportType.PAC:
                case ImportType.SCC:
                case ImportType.MCC:
                {
                    var ttml = await FormatConverter.Convert(_dibProperties, file, configJson, language, demoMode);
                    var capturedProgram = await _ttmlImporter.Import(projectId, programId, ttml);

                    // A null program from the importer is reported as a Failure.
                    if (capturedProgram is null)
                        return new Failure("Cannot import Captions from server");

                    return new Success();
                }
                case ImportType.PLAINTEXT:
                {
                    // FindAsync returns null for an unknown id, which is turned into a Failure
                    // instead of an exception.
                    var project = await _dbContext.Projects.FindAsync(projectId);

                    if (project is null)
                    {
                        return new Failure("Cannot find specified project");
                    }

                    var program = await _dbContext.Programs.FindAsync(programId);

                    if (program is null)
                    {
                        return new Failure("Cannot find specified program");
                    }

                    Stream? stream = null;

                    try
                    {
                        // Paths starting with "http" are downloaded with the shared HttpClient;
                        // anything else is opened from disk. Either stream is disposed in the
                        // finally block.
                        if (file.StartsWith("http"))
                        {
                            stream = await _httpClient.GetStreamAsync(file);
                        }
                        else
                        {
                            stream = File.OpenRead(file);
                        }
                        // configJson is deserialized with Newtonsoft.Json into the plain-text
                        // settings passed to the importer.
                        var plainTextImportConfig = JsonConvert.DeserializeObject<PlainTextImportConfig>(configJson);

                        await PlainTextImporter.Import(project, program, stream, plainTextImportConfig, undoRedoProvider,
                            _ttmlWrapperProvider);
                    }
                    finally
                    {
                        stream?.Dispose();
                    }

                    // The broadcast is started before saving and awaited after it, so sending and
                    // saving can overlap.
                    var notifyTask = Clients.Groups($"file-updates-{program.ProjectId}")
                        .NotifyProgramUpdated(ProgramDto.FromProgram(program));

                    await _dbContext.SaveChangesRetryAsync(_logger);

                    await notifyTask;

                    // This wrapper is built from the program's document after import, so the
                    // validation reflects the imported paragraphs.
                    var ttml = new TtmlWrapper(program.Document);
                    var validations = TtmlValidation.ValidateAll(ttml, project.Configuration);

                    foreach (var validationsChunk in validations.Chunk(500))
                    {
                        await Clients.Groups($"program-updates-{program.ProjectId}-{program.Id}")
                            .NotifyCaptionBatchValidated(validationsChunk);
                    }

                    return new Success();
                }
                default:
                    return new Failure("Unknown import type");
            }
        }
        catch (Exception ex)
        {
            // Any exception inside the try, from conversion, import, download or save, becomes a
            // Failure carrying its message.
            return new Failure(ex.Message);
        }
        finally
        {
            // A temporary local copy is deleted whatever the outcome of the import.
            if (isTempFile && File.Exists(file))
            {
                File.Delete(file);
            }
        }
    }

    /// <summary>
    /// Returns the project's events newest first. An unknown project id throws.
    /// </summary>
    public async Task<IEnumerable<ProjectEventDto>> GetProjectEvents(Guid projectId)
    {
        var project = await _dbContext.Projects.Include(p => p.Events).FirstOrDefaultAsync(p => p.Id == projectId);
        if(project == null)
        {
            throw new Exception("Project not found");
        }
        return project.Events.OrderByDescending(e=>e.Timestamp).Select(ProjectEventDto.FromProjectEvent).ToArray();
    }

    /// <summary>
    /// AssignTo and SetStatus forward the command to the mediator and return its Result. The hub
    /// itself makes no CanPerformAction check for them.
    /// </summary>
    public async Task<Result> AssignTo(SetProjectAssignee command)
    {
        return await _mediator.Send(command);
    }

    public async Task<Result> SetStatus(SetProjectStatus command)
    {

        return await _mediator.Send(command);
    }

    /// <summary>
    /// Returns the first paragraph, starting at paragraphId itself, whose plain text fails the
    /// spell check, searching forward or backward. Returns null if none is found.
    /// </summary>
    public async Task<ParagraphId?> NextSpellingError( Guid projectId, Guid programId, ParagraphId paragraphId, string language, string user, bool reverse)
    {
        var program = await GetPersistenceProgram(programId);

        if (program is null)
        {
            throw new HubException("Program not found.");
        }

        var ttml = new TtmlWrapper(program.Ttml);

        var paragraphs = ttml.ParagraphWrappers;

        // In reverse mode the paragraphs are walked from the end. Paragraphs A, B, C starting at B
        // are checked in the order B, then A.
        if (reverse)
        {
            paragraphs = paragraphs.Reverse();
        }

        var found = false;
        foreach (var paragraph in paragraphs)
        {
            // Paragraphs before the start id are skipped. If the id is not in the document,
            // nothing is checked and the result is null.
            if (!found && paragraph.Id == paragraphId)
            {
                found = true;
            }

            if (found)
            {
                // Only the paragraph's plain text is checked, without markup. CheckAll is given
                // the language, the user and the program id.
                var result = await _checker.CheckAll( language, user, programId.ToString(), TTMLFormatting.GetPlainText(paragraph.XElement));

                if (!result)
                {
                    return paragraph.Id;
                }
            }
        }

        // Reached when every paragraph from the start onward passes, or when the start id was not
        // found.
        return null;
    }

    /// <summary>
    /// TtsLogin and the methods below forward directly to the timed-text-speech operations.
    /// GetTtsProjects passes three empty strings.
    /// </summary>
    public async Task<IEnumerable<TtsProject>> GetTtsProjects()
    {
        return await _timedTextSpeechOperations.GetTtsProjects("","","");
    }

    public async Task<bool> TtsLogin(string username, string password)
    {
        bool loginSuccess = await _timedTextSpeechOperations.TtsLogin(username, password);
        return loginSuccess;
    }

    public bool IsUserLogged()
    {
        return _timedTextSpeechOperations.IsUserLogged();
    }

    public string GetCurrentTtsProject()
    {
        return _timedTextSpeechOperations.GetCurrentTtsProject();
    }

    public void TtsLogout()
    {
        _timedTextSpeechOperations.TtsLogout();
    }

    public void SetTtsProject(string projectId)
    {
        _timedTextSpeechOperations.SaveTtsProjectId(projectId);
    }

    /// <summary>
    /// Validates the whole program and sends the results only to the caller, not to the program's
    /// group.
    /// </summary>
    public async Task ValidateProgram(Guid projectId, Guid programId)
    {
        var project = await _dbContext.Projects.AsQueryable().FirstAsync(p => p.Id == projectId);

        var program = await GetPersistenceProgram(programId);

        var ttml = new TtmlWrapper(program.Ttml);

        var validations = TtmlValidation.ValidateAll(ttml, project.Configuration);

        foreach (var validationsChunk in validations.Chunk(500))
        {
            await Clients.Caller.NotifyCaptionBatchValidated(validationsChunk);
        }
    }

    /// <summary>
    /// Runs the full check and streams all results to the caller. It returns 1-based row numbers of
    /// the paragraphs with findings, or null when there are none.
    /// </summary>
    public async Task<int[]?> FinalCheckProgram(Guid projectId, Guid programId, bool errorsOnly, bool allowOverlaps)
    {
        var project = await _dbContext.Projects.AsQueryable().FirstAsync(p => p.Id == projectId);

        var program = await GetPersistenceProgram(programId);

        var ttml = new TtmlWrapper(program.Ttml);

        // Runs the full validation with an extra flag set to true and with allowOverlaps from the
        // caller, unlike the edit paths, which use the defaults.
        var validations = TtmlValidation.ValidateAll(ttml, project.Configuration, true, allowOverlaps);

        // The caller receives every finding, warnings included. errorsOnly affects only the
        // returned row numbers.
        foreach ( var validationsChunk in validations.Chunk(500))
        {
            await Clients.Caller.NotifyCaptionBatchValidated(validationsChunk);
        }

        var list = validations.ToList();

        // With errorsOnly, each paragraph's findings are reduced to Error level, and paragraphs
        // left with none are dropped.
        if (errorsOnly)
        {
            list = new List<ValidationErrors>();

            foreach (ValidationErrors v in validations)
            {
                ValidationErrors ee = new ValidationErrors(v.CaptionId);
                foreach(ValidationError e in v.Errors)
                {
                    if (e.Level == ValidationErrorLevel.Error)
                    {
                        ee.Errors.Add(e);
                    }
                }
                if (ee.Errors.Any()) list.Add(ee);
            }
        }

        // Each remaining paragraph is mapped to its position in document order plus one. Findings
        // on the first and fourth paragraphs return [1, 4].
        if (list.Any())
        {
            var rows = new List<int>();
            var paragraphWrappers = ttml.ParagraphWrappers.ToList();
            foreach (ValidationErrors error in list)
            {
                var paragraphWrapper = ttml.ParagraphWrappers.First(pw => pw.Id == error.CaptionId);
                var index = paragraphWrappers.IndexOf(paragraphWrapper);
                rows.Add(index + 1);
            }
            return rows.ToArray();
        }

        // Null, not an empty array, signals that the check found nothing to report.
        return null;
    }
}
