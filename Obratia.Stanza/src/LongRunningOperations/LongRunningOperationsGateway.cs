/*
 * Turns client requests into queued long-running operations and gives access to operations already
 * queued. Each Create method follows the same path: it loads the project and the requested
 * programs through GetProjectAndPrograms, picks an export location, works out an output filename,
 * builds one operation (or one per program), hands it to the scheduler, and returns its DTO inside
 * a success result. Any exception on that path is pushed to the project's SignalR group and
 * returned as a Failure instead of being rethrown. The other public methods pass lookups, result
 * streams, deletion and cancellation to the scheduler, or use the in-process worker for local
 * cancellation, running checks and immediate execution. Option values are read afresh on every
 * call, and no other state carries over between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Obratia.Glimpse.Core;
using Obratia.Stanza.Avid;
using Obratia.Stanza.Converters;
using Obratia.Stanza.LongRunningOperations.Operations;
using Obratia.Stanza.Persistence;
using Obratia.Stanza.Settings;
using Obratia.Stanza.SignalR;
using Obratia.Stanza.SignalR.Dto;
using Obratia.Stanza.Ttml;

namespace Obratia.Stanza.LongRunningOperations;

/// <summary>
/// All fields are readonly and set once in the constructor, and the class keeps no per-request
/// state of its own. Each method therefore depends only on its arguments, the injected services and
/// the option values current when it runs.
/// </summary>
public class LongRunningOperationsGateway : ILongRunningOperationsGateway
{
    /// <summary>
    /// Used only in the catch blocks, to send NotifyProjectException to the group named
    /// "file-updates-{projectId}". Clients watching that project see the error message as well as
    /// the returned Failure.
    /// </summary>
    private readonly IHubContext<ProjectHub, IUpdatesClient> _hubContext;
    /// <summary>
    /// Each logger is typed by a converter and is passed only to the matching operation
    /// constructor: this one to SpeechToText, the next ones to ExportSubtitleOverlay,
    /// ExportSubtitleBurnIn, ExportEmbedCC, ExportTeletext and ExportDvbTeletext in that order.
    /// </summary>
    private readonly ILogger<SpeechToTextConverter> _speechLogger;
    private readonly ILogger<OverlayExporter> _overlayLogger;
    private readonly ILogger<BurnInConverter> _burninLogger;
    private readonly ILogger<TextMuxer> _muxerLogger;
    private readonly ILogger<TeletextMuxer> _teletextLogger;
    private readonly ILogger<DvbTeletextMuxer> _dvbTeletextLogger;
    /// <summary>
    /// Creates the short-lived database scope in GetProjectAndPrograms. It is also handed to the
    /// operations that take it, so they can resolve their own services later when they run.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// The configured export locations. CurrentValue is read on every GetExportLocation call, so a
    /// configuration reload applies to the next request without recreating this gateway.
    /// </summary>
    private readonly IOptionsMonitor<List<ExportLocation>> _exportSettings;
    /// <summary>
    /// Only its current value is used, and it is passed into SpeechToText when that operation is
    /// built.
    /// </summary>
    private readonly IOptionsMonitor<TtsSettings> _ttsSettings;
    /// <summary>
    /// When both Url and Token are non-empty, CreateSpeechToTextOperation builds a SpeechmaticsJob.
    /// When either is empty, the job argument is null.
    /// </summary>
    private readonly IOptionsMonitor<SpeechmaticsSettings> _speechmaticsSettings;
    /// <summary>
    /// Every operation created here is queued through this scheduler. The same scheduler answers
    /// lookups, result streams, deletion and scheduler-level cancellation.
    /// </summary>
    private readonly ILongRunningOperationsScheduler _longRunningOperationsScheduler;
    /// <summary>
    /// Passed to every operation built here except ExportCaptionFile, ExportSubtitleFile and
    /// ExportTtml, whose constructors do not take it.
    /// </summary>
    private readonly ILongRunningOperationsNotificator _longRunningOperationsNotificator;
    /// <summary>
    /// The in-process worker. It is used for local cancellation, for IsRunningOperation and for
    /// starting an operation at once in ResourceGranted, never for queueing.
    /// </summary>
    private readonly LongRunningOperationsWorker _worker;
    /// <summary>
    /// Supplies the current user's name for filename resolution. With no active HttpContext, the
    /// null-conditional chain passes null as the user name.
    /// </summary>
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IPhysicalPathResolver _physicalPathResolver;


    /// <summary>
    /// All dependencies come from the DI container and are only stored. No work runs until one of
    /// the methods is called.
    /// </summary>
    public LongRunningOperationsGateway(
        IHubContext<ProjectHub, IUpdatesClient> hubContext,
        ILogger<SpeechToTextConverter> speechLogger,
        ILogger<OverlayExporter> overlayLogger,
        ILogger<BurnInConverter> burninLogger,
        ILogger<TextMuxer> muxerLogger,
        ILogger<TeletextMuxer> teletextLogger,
        ILogger<DvbTeletextMuxer> dvbTeletextLogger,
        IServiceProvider serviceProvider,
        IOptionsMonitor<List<ExportLocation>> exportSettings,
        IOptionsMonitor<TtsSettings> ttsSettings,
        IOptionsMonitor<SpeechmaticsSettings> speechmaticsSettings,
        ILongRunningOperationsScheduler longRunningOperationsScheduler,
        ILongRunningOperationsNotificator longRunningOperationsNotificator,
        LongRunningOperationsWorker worker,
        IHttpContextAccessor httpContextAccessor,
        IPhysicalPathResolver physicalPathResolver)
    {
        _serviceProvider = serviceProvider;
        _hubContext = hubContext;
        _speechLogger = speechLogger;
        _overlayLogger = overlayLogger;
        _burninLogger = burninLogger;
        _muxerLogger = muxerLogger;
        _teletextLogger = teletextLogger;
        _dvbTeletextLogger = dvbTeletextLogger;
        _exportSettings = exportSettings;
        _ttsSettings = ttsSettings;
        _speechmaticsSettings = speechmaticsSettings;
        _longRunningOperationsScheduler = longRunningOperationsScheduler;
        _longRunningOperationsNotificator = longRunningOperationsNotificator;
        _worker = worker;
        _httpContextAccessor = httpContextAccessor;
        _physicalPathResolver = physicalPathResolver;
    }

    /// <summary>
    /// Builds a single ExportEmbedCC covering all requested programs, with their TTML and names in
    /// request order. The filename base joins the names: for ["Main","French"] the seed is "Main"
    /// unchanged, then "_" + "french" is appended, giving "Main_french". With an empty programIds
    /// array, Aggregate throws InvalidOperationException, which the catch turns into a Failure.
    /// </summary>
    public async Task<Result> CreateExportEmbedCCOperation(
        Guid projectId,
        Guid[] programIds,
        GlimPath sourceVideo,
        string format,
        string type,
        double offset,
        bool dropFrame,
        string? settings,
        string? xdsSettings,
        string? fileName,
        string? exportLocationId,
        string workflowSettings,
        bool demoMode = true,
        string callerId = "")
    {
        // Every failure below lands in the catch, including a missing project or program and an
        // unparsable exportLocationId, so callers always receive a Result.
        try
        {
            // Throws ArgumentNullException when the project or any program id is not found. The
            // catch then notifies the group and returns a Failure.
            var (project, programs) = await GetProjectAndPrograms(projectId, programIds);
            // The TTML and name arrays are parallel: index i of each refers to the same program.
            var ttml = programs.Select(p => p.Ttml).ToArray();
            var input = programs.Select(p => p.Name).ToArray();
            // Never null. GetExportLocation falls back to the "Default" entry and then to a new
            // ExportLocation.
            var exportSettings = GetExportLocation(exportLocationId);
            Guid? fileId = null;
            // A non-whitespace fileName wins; otherwise the export location's DefaultFilename is
            // used as the pattern. The resolver also gets the project, the joined program names,
            // the source video via ToString, the user name and the operation type.
            var operation = new ExportEmbedCC(fileId,
                _muxerLogger,
                _serviceProvider,
                projectId,
                input,
                project.Name,
                ttml,
                sourceVideo,
                format,
                type,
                offset,
                dropFrame,
                settings,
                xdsSettings,
                demoMode,
                exportSettings,
                workflowSettings,
                _longRunningOperationsNotificator,
                callerId,
                ExportFilenameResolver.Resolve(
                    !String.IsNullOrWhiteSpace(fileName) ? fileName : exportSettings?.DefaultFilename,
                    project,
                    input.Aggregate((total, part) => total + "_" + part.ToLower()),
                    sourceVideo.ToString(),
                    _httpContextAccessor.HttpContext?.User.Identity?.Name,
                    OperationType.ExportEmbedCC)
                );

            // The returned DTO is built from the same instance the scheduler now holds.
            _longRunningOperationsScheduler.EnqueueOperation(operation);

            return new SuccessWithPayload<OperationDto>(OperationDto.ToDto(operation));
        }
        catch (Exception e)
        {
            // The group notification is awaited before the Failure is built. The failure text
            // carries the exception message so the caller sees the cause.
            await _hubContext.Clients
                .Group($"file-updates-{projectId}")
                .NotifyProjectException(e.Message);
            return new Failure("An error occurred while invoking CreateExportEmbedCCOperation. Error: " + e.Message);
        }
    }

    /// <summary>
    /// Same shape as the embed export: one operation for all programs, names joined for the
    /// filename. Two differences: the resolver gets sourceVideo.Path rather than
    /// sourceVideo.ToString(), and callerId comes before the notificator in the constructor
    /// argument order.
    /// </summary>
    public async Task<Result> CreateExportTeletextOperation(
        Guid projectId,
        Guid[] programIds,
        GlimPath sourceVideo,
        double offset,
        bool dropFrame,
        string? settings,
        string? fileName,
        string? exportLocationId,
        string workflowSettings,
        bool demoMode = true,
        string callerId = "")
    {
        try
        {
            var (project, programs) = await GetProjectAndPrograms(projectId, programIds);
            var ttml = programs.Select(p => p.Ttml).ToArray();
            var input = programs.Select(p => p.Name).ToArray();
            var exportSettings = GetExportLocation(exportLocationId);
            Guid? fileId = null;
            // Argument order here puts callerId before the notificator, unlike ExportEmbedCC.
            // Swapping them would still compile only if the types matched, so keep the order as
            // the constructor declares it.
            var operation = new ExportTeletext(
                fileId,
                _teletextLogger,
                _serviceProvider,
                projectId,
                input, 
                project.Name,
                ttml,
                sourceVideo,
                offset,
                dropFrame,
                settings,
                demoMode,
                exportSettings,
                workflowSettings,
                callerId,
                _longRunningOperationsNotificator,
                ExportFilenameResolver.Resolve(
                    !String.IsNullOrWhiteSpace(fileName) ? fileName : exportSettings?.DefaultFilename,
                    project,
                    input.Aggregate((total, part) => total + "_" + part.ToLower()),
                    sourceVideo.Path,
                    _httpContextAccessor.HttpContext?.User.Identity?.Name,
                    OperationType.ExportTeletext
                )
            );

            _longRunningOperationsScheduler.EnqueueOperation(operation);

            return new SuccessWithPayload<OperationDto>(OperationDto.ToDto(operation));
        }
        catch (Exception e)
        {
            await _hubContext.Clients
                .Group($"file-updates-{projectId}")
                .NotifyProjectException(e.Message);
            return new Failure("An error occurred while invoking CreateExportTeletextOperation. Error: " + e.Message);
        }
    }

    /// <summary>
    /// Mirrors CreateExportTeletextOperation argument for argument. Only the operation class, its
    /// logger and OperationType.ExportDvbTeletext differ.
    /// </summary>
    public async Task<Result> CreateExportDvbTeletextOperation(
        Guid projectId,
        Guid[] programIds,
        GlimPath sourceVideo,
        double offset,
        bool dropFrame,
        string? settings,
        string? fileName,
        string? exportLocationId,
        string workflowSettings,
        bool demoMode = true,
        string callerId = "")
    {
        try
        {
            var (project, programs) = await GetProjectAndPrograms(projectId, programIds);
            var ttml = programs.Select(p => p.Ttml).ToArray();
            var input = programs.Select(p => p.Name).ToArray();
            var exportSettings = GetExportLocation(exportLocationId);
            Guid? fileId = null;
            var operation = new ExportDvbTeletext(
                fileId,
                _dvbTeletextLogger,
                _serviceProvider,
                projectId,
                input, 
                project.Name,
                ttml,
                sourceVideo,
                offset,
                dropFrame,
                settings,
                demoMode,
                exportSettings,
                workflowSettings,
                callerId,
                _longRunningOperationsNotificator,
                ExportFilenameResolver.Resolve(
                    !String.IsNullOrWhiteSpace(fileName) ? fileName : exportSettings?.DefaultFilename,
                    project,
                    input.Aggregate((total, part) => total + "_" + part.ToLower()),
                    sourceVideo.Path,
                    _httpContextAccessor.HttpContext?.User.Identity?.Name,
                    OperationType.ExportDvbTeletext
                )
            );

            _longRunningOperationsScheduler.EnqueueOperation(operation);

            return new SuccessWithPayload<OperationDto>(OperationDto.ToDto(operation));
        }
        catch (Exception e)
        {
            await _hubContext.Clients
                .Group($"file-updates-{projectId}")
                .NotifyProjectException(e.Message);
            return new Failure("An error occurred while invoking CreateExportDvbTeletextOperation. Error: " + e.Message);
        }
    }

    /// <summary>
    /// Creates one ExportSubtitleBurnIn per program. For three program ids this gives three
    /// operations, each with the last argument true, and a payload of three DTOs. Each operation is
    /// queued as soon as it is built, so if building a later one throws, the earlier ones stay
    /// queued even though the caller receives a Failure.
    /// </summary>
    public async Task<Result> CreateExportSubtitleBurnInOperation(
        Guid projectId,
        Guid[] programIds,
        GlimPath sourceVideo,
        int width,
        int height,
        string format,
        int bitrate,
        double offset,
        string? fileName,
        string? exportLocationId,
        string workflowSettings,
        bool demoMode = true,
        string callerId = "")
    {
        try
        {
            var (project, programs) = await GetProjectAndPrograms(projectId, programIds);
            // Capacity matches the request size. Each id yields exactly one program or an
            // exception, so the list never grows past it.
            var operations = new List<ExportSubtitleBurnIn>(programIds.Length);
            var exportSettings = GetExportLocation(exportLocationId);

            // Programs come back in the order of programIds, so operations and returned DTOs
            // follow that order.
            foreach (var program in programs)
            {

                Guid? fileId = null;
                var operation = new ExportSubtitleBurnIn(
                    fileId,
                    _burninLogger,
                    _serviceProvider,
                    projectId,
                    project.Name,
                    program.Name,
                    program.Ttml,
                    sourceVideo,
                    width,
                    height,
                    format,
                    bitrate,
                    offset,
                    demoMode,
                    exportSettings,
                    workflowSettings,
                    _longRunningOperationsNotificator,
                    callerId,
                    ExportFilenameResolver.Resolve(
                        !String.IsNullOrWhiteSpace(fileName) ? fileName : exportSettings?.DefaultFilename,
                        project,
                        program.Name,
                        sourceVideo.ToString(),
                        _httpContextAccessor.HttpContext?.User.Identity?.Name,
                        OperationType.ExportSubtitleBurnIn),
                    programIds.Length > 1
                );

                _longRunningOperationsScheduler.EnqueueOperation(operation);
                operations.Add(operation);
            }

            // Select is deferred. OperationDto.ToDto runs when the payload is enumerated, for
            // example during serialization, not at this line.
            return new SuccessWithPayload<IEnumerable<OperationDto>>(operations.Select(OperationDto.ToDto));
        }
        catch (Exception e)
        {
            await _hubContext.Clients
                .Group($"file-updates-{projectId}")
                .NotifyProjectException(e.Message);
            return new Failure(
                "An error occurred while invoking CreateExportSubtitleBurnInOperation. Error: " + e.Message);
        }
    }

    /// <summary>
    /// One ExportSubtitleOverlay per program, built from framerate and dimensions instead of a
    /// source video. The project's VideoFile is passed to the filename resolver in place of a
    /// source path.
    /// </summary>
    public async Task<Result> CreateExportSubtitleOverlayOperation(
        Guid projectId,
        Guid[] programIds,
        double framerate,
        int width,
        int height,
        double offset,
        string? fileName,
        string? exportLocationId,
        string workflowSettings,
        bool demoMode = true,
        string callerId = "")
    {
        try
        {
            var (project, programs) = await GetProjectAndPrograms(projectId, programIds);
            var operations = new List<ExportSubtitleOverlay>(programIds.Length);
            var exportSettings = GetExportLocation(exportLocationId);
            foreach (var program in programs)
            {
                Guid? fileId = null;
                var operation = new ExportSubtitleOverlay(
                    fileId,
                    _overlayLogger,
                    projectId,
                    project.Name,
                    program.Name,
                    program.Ttml,
                    framerate,
                    width,
                    height,
                    offset,
                    demoMode,
                    exportSettings,
                    workflowSettings,
                    _longRunningOperationsNotificator,
                    callerId,
                    ExportFilenameResolver.Resolve(
                        !String.IsNullOrWhiteSpace(fileName) ? fileName : exportSettings?.DefaultFilename,
                        project,
                        program.Name,
                        project.VideoFile,
                        _httpContextAccessor.HttpContext?.User.Identity?.Name,
                        OperationType.ExportSubtitleOverlay),
                    programIds.Length > 1
                );


                _longRunningOperationsScheduler.EnqueueOperation(operation);
                operations.Add(operation);
            }

            return new SuccessWithPayload<IEnumerable<OperationDto>>(operations.Select(OperationDto.ToDto));
        }
        catch (Exception e)
        {
            await _hubContext.Clients
                .Group($"file-updates-{projectId}")
                .NotifyProjectException(e.Message);
            return new Failure("An error occurred while invoking CreateExportSubtitleOverlayOperation. Error: " +
                               e.Message);
        }
    }

    /// <summary>
    /// One ExportCaptionFile per program. This constructor takes no logger, service provider or
    /// notificator, and it takes exportSettings after the resolved filename, not before it.
    /// </summary>
    public async Task<Result> CreateExportCaptionFileOperation(
        Guid projectId,
        Guid[] programIds,
        string format,
        double framerate,
        bool dropFrame,
        string? fileName,
        string? exportLocationId,
        string options,
        string workflowSettings,
        bool demoMode = true,
        string callerId = "")
    {
        try
        {
            var (project, programs) = await GetProjectAndPrograms(projectId, programIds);
            var operations = new List<ExportCaptionFile>(programIds.Length);

            var exportSettings = GetExportLocation(exportLocationId);

            foreach (var program in programs)
            {
                Guid? fileId = null;
                var operation = new ExportCaptionFile(fileId,
                    projectId,
                    project.Name,
                    program.Name,
                    program.Ttml,
                    format,
                    framerate,
                    dropFrame,
                    demoMode,
                    options,
                    callerId,
                    ExportFilenameResolver.Resolve(
                        !String.IsNullOrWhiteSpace(fileName) ? fileName : exportSettings?.DefaultFilename,
                        project,
                        program.Name,
                        project.VideoFile,
                        _httpContextAccessor.HttpContext?.User.Identity?.Name,
                        OperationType.ExportCaption),
                    exportSettings,
                    workflowSettings,
                    programIds.Length > 1
                );


                _longRunningOperationsScheduler.EnqueueOperation(operation);
                operations.Add(operation);
            }

            return new SuccessWithPayload<IEnumerable<OperationDto>>(operations.Select(OperationDto.ToDto));
        }
        catch (Exception e)
        {
            await _hubContext.Clients
                .Group($"file-updates-{projectId}")
                .NotifyProjectException(e.Message);
            return new Failure("An error occurred while invoking CreateExportCaptionFileOperation. Error: " +
                               e.Message);
        }
    }

    /// <summary>
    /// Builds a single ExportAvid for all programs but still returns it as a one-item list, so the
    /// payload shape matches the per-program exports. The filename base is the first program's
    /// name; with no program ids, First throws and the catch returns a Failure.
    /// </summary>
    public async Task<Result> CreateExportAvidOperation(
        Guid projectId,
        Guid[] programIds,
        double framerate,
        bool dropFrame,
        double offset,
        string? fileName,
        string? exportLocationId,
        string xdsSettings,
        string channelSettings,
        string workflowSettings,
        bool demoMode = true,
        string callerId = "")
    {
        try
        {
            var (project, programs) = await GetProjectAndPrograms(projectId, programIds);
            // Sized by programIds.Length but only ever receives the one operation built below.
            var operations = new List<ExportAvid>(programIds.Length);

            var exportSettings = GetExportLocation(exportLocationId);

            Guid? fileId = null;
            var operation = new ExportAvid(
                fileId,
                projectId,
                project.Name,
                programs.Select(p => p.Name).ToArray(),
                programs.Select(p => p.Ttml).ToArray(),
                framerate,
                dropFrame,
                offset,
                demoMode,
                ExportFilenameResolver.Resolve(
                    !String.IsNullOrWhiteSpace(fileName) ? fileName : exportSettings?.DefaultFilename,
                    project,
                    programs.First().Name,
                    project.VideoFile,
                    _httpContextAccessor.HttpContext?.User.Identity?.Name,
                    OperationType.ExportAvid),
                exportSettings,
                xdsSettings,
                channelSettings,
                workflowSettings,
                _longRunningOperationsNotificator,
                callerId,
                programIds.Length > 1
            );


            _longRunningOperationsScheduler.EnqueueOperation(operation);
            operations.Add(operation);

            return new SuccessWithPayload<IEnumerable<OperationDto>>(operations.Select(OperationDto.ToDto));
        }
        catch (Exception e)
        {
            await _hubContext.Clients
                .Group($"file-updates-{projectId}")
                .NotifyProjectException(e.Message);
            return new Failure("An error occurred while invoking CreateExportAvidOperation. Error: " +
                               e.Message);
        }
    }

    /// <summary>
    /// Same shape as CreateExportAvidOperation: one operation for all programs, filename from the
    /// first program, and a one-item DTO list. Only the operation class and OperationType.ExportMcc
    /// differ.
    /// </summary>
    public async Task<Result> CreateExportMccOperation(
        Guid projectId,
        Guid[] programIds,
        double framerate,
        bool dropFrame,
        double offset,
        string? fileName,
        string? exportLocationId,
        string xdsSettings,
        string channelSettings,
        string workflowSettings,
        bool demoMode = true,
        string callerId = "")
    {
        try
        {
            var (project, programs) = await GetProjectAndPrograms(projectId, programIds);
            var operations = new List<ExportMcc>(programIds.Length);

            var exportSettings = GetExportLocation(exportLocationId);

            Guid? fileId = null;
            var operation = new ExportMcc(
                fileId,
                projectId,
                project.Name,
                programs.Select(p => p.Name).ToArray(),
                programs.Select(p => p.Ttml).ToArray(),
                framerate,
                dropFrame,
                offset,
                demoMode,
                ExportFilenameResolver.Resolve(
                    !String.IsNullOrWhiteSpace(fileName) ? fileName : exportSettings?.DefaultFilename,
                    project,
                    programs.First().Name,
                    project.VideoFile,
                    _httpContextAccessor.HttpContext?.User.Identity?.Name,
                    OperationType.ExportMcc),
                exportSettings,
                xdsSettings,
                channelSettings,
                workflowSettings,
                _longRunningOperationsNotificator,
                callerId,
                programIds.Length > 1
            );


            _longRunningOperationsScheduler.EnqueueOperation(operation);
            operations.Add(operation);

            return new SuccessWithPayload<IEnumerable<OperationDto>>(operations.Select(OperationDto.ToDto));
        }
        catch (Exception e)
        {
            await _hubContext.Clients
                .Group($"file-updates-{projectId}")
                .NotifyProjectException(e.Message);
            return new Failure("An error occurred while invoking CreateExportMccOperation. Error: " +
                               e.Message);
        }
    }

    /// <summary>
    /// One ExportSubtitleFile per program in the given format. Like the caption and TTML exports,
    /// it is built without a notificator.
    /// </summary>
    public async Task<Result> CreateExportSubtitleFileOperation(
        Guid projectId,
        Guid[] programIds,
        string format,
        string? fileName,
        string? exportLocationId,
        string workflowSettings,
        bool demoMode = true,
        string callerId = "")
    {
        try
        {
            var (project, programs) = await GetProjectAndPrograms(projectId, programIds);
            var operations = new List<ExportSubtitleFile>(programIds.Length);

            var exportSettings = GetExportLocation(exportLocationId);

            foreach (var program in programs)
            {
                Guid? fileId = null;
                var operation = new ExportSubtitleFile(
                    fileId,
                    projectId,
                    project.Name,
                    program.Name,
                    program.Ttml,
                    format,
                    demoMode,
                    exportSettings,
                    workflowSettings,
                    callerId,
                    ExportFilenameResolver.Resolve(
                        !String.IsNullOrWhiteSpace(fileName) ? fileName : exportSettings?.DefaultFilename,
                        project,
                        program.Name,
                        project.VideoFile,
                        _httpContextAccessor.HttpContext?.User.Identity?.Name,
                        OperationType.ExportSubtitle),
                    programIds.Length > 1
                );


                _longRunningOperationsScheduler.EnqueueOperation(operation);
                operations.Add(operation);
            }

            return new SuccessWithPayload<IEnumerable<OperationDto>>(operations.Select(OperationDto.ToDto));
        }
        catch (Exception e)
        {
            await _hubContext.Clients
                .Group($"file-updates-{projectId}")
                .NotifyProjectException(e.Message);
            return new Failure("An error occurred while invoking CreateExportSubtitleFileOperation. Error: " +
                               e.Message);
        }
    }

    /// <summary>
    /// One ExportTtml per program, with a language taken by position from the language array. For
    /// two programs and language ["en"], the first gets "en" and the second null. If language is
    /// null, the lifted comparison is false and every program gets null. demoMode has no default
    /// here, unlike the other export methods.
    /// </summary>
    public async Task<Result> CreateExportTtmlOperation(
        Guid projectId,
        Guid[] programIds,
        int profile,
        int timeFormat,
        bool setFramerate,
        double framerate,
        bool setAspectRatio,
        int arNumerator,
        int arDenominator,
        string[] language,
        string? fileName,
        string extension,
        string? exportLocationId,
        string workflowSettings,
        bool allowOverlaps,
        bool demoMode,
        string callerId = "")
    {
        try
        {
            var (project, programs) = await GetProjectAndPrograms(projectId, programIds);
            var operations = new List<ExportTtml>(programIds.Length);

            // Counts the programs handled so far and picks the language element for the current
            // one. It is incremented only after the operation is queued.
            var index = 0;
            var exportSettings = GetExportLocation(exportLocationId);

            foreach (var program in programs)
            {
                Guid? fileId = null;
                var operation = new ExportTtml(
                    fileId,
                    projectId,
                    project.Name,
                    program.Name,
                    program.Ttml,
                    profile,
                    timeFormat,
                    setFramerate,
                    framerate,
                    setAspectRatio,
                    arNumerator,
                    arDenominator,
                    index < language?.Length ? language[index] : null,
                    allowOverlaps,
                    demoMode,
                    exportSettings,
                    workflowSettings,
                    callerId,
                    ExportFilenameResolver.Resolve(
                        !String.IsNullOrWhiteSpace(fileName) ? fileName : exportSettings?.DefaultFilename,
                        project,
                        program.Name,
                        project.VideoFile,
                        _httpContextAccessor.HttpContext?.User.Identity?.Name,
                        OperationType.ExportTtml),
                    extension,
                    programIds.Length > 1
                );


                _longRunningOperationsScheduler.EnqueueOperation(operation);
                operations.Add(operation);
                index++;
            }

            return new SuccessWithPayload<IEnumerable<OperationDto>>(operations.Select(OperationDto.ToDto));
        }
        catch (Exception e)
        {
            await _hubContext.Clients
                .Group($"file-updates-{projectId}")
                .NotifyProjectException(e.Message);
            return new Failure("An error occurred while invoking CreateExportTtmlOperation. Error: " +
                               e.Message);
        }
    }

    /// <summary>
    /// Reads the language declared in the program's TTML and keeps its first two characters as
    /// given, without changing case: "fr-CA" gives "fr" and "EN-us" gives "EN". A missing language,
    /// or one shorter than two characters, gives null.
    /// </summary>
    private string? GetLanguageISO2(Program program)
    {
        var ttml = new TtmlWrapper(program.Ttml);
        var lang = ttml.Language;
        var twoLetterCode = lang?.Length >= 2 ? lang.Substring(0,2) : null;
        if (string.IsNullOrEmpty(twoLetterCode) || twoLetterCode.Length < 2) return null;
        return twoLetterCode;
    }

    /// <summary>
    /// Queues speech-to-text for exactly one program. A SpeechmaticsJob is prepared only when the
    /// Speechmatics URL and token are both configured. Its language comes from the program's TTML
    /// and may be null when the TTML declares none.
    /// </summary>
    public async Task<Result> CreateSpeechToTextOperation(
        Guid projectId,
        Guid programId,
        IEnumerable<int> selectedChannels,
        int trackNumber,
        AvidCredentials? avidCredentials = null,
        string selectedSttProjectId = "",
        bool isOffsetted = false,
        string callerId = "")
    {
        try
        {
            
            // A one-element id array reuses the same lookup path as the exports, so a missing
            // project or program fails the same way.
            var (project, programs) = await GetProjectAndPrograms(projectId,
                new List<Guid>
                {
                    programId
                }.ToArray());

            // Safe to take First here because the lookup returns exactly one program for one id or
            // throws.
            var program = programs.First();

            SpeechmaticsJob? settings = null;
            // Both values must be non-empty. If either is missing, settings stays null and the
            // operation still receives the raw Speechmatics settings value.
            if (!string.IsNullOrEmpty(_speechmaticsSettings?.CurrentValue?.Url) 
                && !string.IsNullOrEmpty(_speechmaticsSettings?.CurrentValue?.Token))
            {
                var languageCode = GetLanguageISO2(program);
                settings = new SpeechmaticsJob
                {
                    Language = languageCode,
                    OperatingPoint = "enhanced",
                    AdditionalVocab = Array.Empty<string>(),
                    SpeakerDiarization = true,
                    SpeakerChangeIndicator = ">> "
                };
            }
            // The project and program are passed as DTO snapshots made from entities whose
            // database context has already been disposed. Later edits to the database do not
            // change what this operation received.
            var operation = new SpeechToText(
                null,
                projectId,
                programId,
                program.Name,
                _serviceProvider,
                _speechLogger,
                _longRunningOperationsNotificator,
                _ttsSettings.CurrentValue,
                avidCredentials,
                selectedChannels,
                selectedSttProjectId,
                isOffsetted,
                callerId,
                trackNumber,
                ProjectFullDto.FromProject(project),
                ProgramDto.FromProgram(program),
                _speechmaticsSettings?.CurrentValue,
                settings
                );

            _longRunningOperationsScheduler.EnqueueOperation(operation);

            return new SuccessWithPayload<OperationDto>(OperationDto.ToDto(operation));
        }
        catch (Exception e)
        {
            await _hubContext.Clients
                .Group($"file-updates-{projectId}")
                .NotifyProjectException(e.Message);
            return new Failure("An error occurred while invoking CreateSpeechToTextOperation. Error: " + e.Message);
        }
    }

    /// <summary>
    /// Queues automatic timestamping for the selected captions of one program, using the project's
    /// video file and the chosen audio channels and track.
    /// </summary>
    public async Task<Result> CreateAutoTimeStampOperation(
        Guid projectId,
        Guid programId,
        IEnumerable<int> selectedChannels,
        int trackNumber,
        IEnumerable<ParagraphId> selectedCaptionIds,
        string language,
        bool isOffsetted = false,
        string callerId = "")
    {
        try
        {
            
            var (project, programs) = await GetProjectAndPrograms(projectId,
                new List<Guid>
                {
                    programId
                }.ToArray());

            // Matches by id rather than taking the first item. With a single requested id, both
            // give the same program.
            var program = programs.First(p => p.Id == programId);

            var operation = new Operations.AutoTimeStamp(
                null,
                projectId,
                programId,
                program.Name,
                _serviceProvider,
                project.VideoFile,
                _longRunningOperationsNotificator,
                selectedChannels.ToList(),
                selectedCaptionIds,
                language,
                isOffsetted,
                callerId,
                trackNumber,
                ProjectFullDto.FromProject(project),
                ProgramDto.FromProgram(program)
            );

            _longRunningOperationsScheduler.EnqueueOperation(operation);

            return new SuccessWithPayload<OperationDto>(OperationDto.ToDto(operation));
        }
        catch (Exception e)
        {
            await _hubContext.Clients
                .Group($"file-updates-{projectId}")
                .NotifyProjectException(e.Message);
            return new Failure("An error occurred while invoking CreateAutoTimeStampOperation. Error: " + e.Message);
        }
    }

    /// <summary>
    /// Queues local speech-to-text for one program. It carries the model, translation, prompt and
    /// timing-refinement choices, plus optional mark-in/out times and normalization settings. Null
    /// mark times and normalization values are passed through unchanged.
    /// </summary>
    public async Task<Result> CreateLocalSpeechToTextOperation(
        Guid projectId,
        Guid programId,
        bool demoMode,
        IEnumerable<int> selectedChannels,
        int trackNumber,
        IEnumerable<ParagraphId> selectedCaptionIds,
        string language,
        string model,
        bool translate,
        string prompt,
        bool refineTiming,
        bool isOffsetted = false,
        double? markInTime = null,
        double? markOutTime = null,
        string? normalizeMusic = null,
        NormalizeNonVerbal? normalizeNonVerbal = null,
        string callerId = "")
    {
        try
        {

            var (project, programs) = await GetProjectAndPrograms(projectId,
                new List<Guid>
                {
                    programId
                }.ToArray());

            // Only one program is requested, so this finds that program or throws if the list were
            // somehow empty.
            var program = programs.First(p => p.Id == programId);
            
            var operation = new LocalSpeechToText(
                null,
                projectId,
                programId,
                demoMode,
                program.Name,
                _serviceProvider,
                project.VideoFile,
                _longRunningOperationsNotificator,
                selectedChannels.ToList(),
                selectedCaptionIds,
                language,
                isOffsetted,
                model, 
                translate,
                prompt,
                refineTiming,
                markInTime,
                markOutTime,
                normalizeMusic, 
                normalizeNonVerbal,
                callerId,
                trackNumber,
                ProjectFullDto.FromProject(project),
                ProgramDto.FromProgram(program)
            );

            _longRunningOperationsScheduler.EnqueueOperation(operation);

            return new SuccessWithPayload<OperationDto>(OperationDto.ToDto(operation));
        }
        catch (Exception e)
        {
            await _hubContext.Clients
                .Group($"file-updates-{projectId}")
                .NotifyProjectException(e.Message);
            return new Failure("An error occurred while invoking CreateLocalSpeechToTextOperation. Error: " + e.Message);
        }
    }

    /// <summary>
    /// Queues a translation from a source program into a target program of the same project. The
    /// source is handed over as a DTO snapshot alongside the target.
    /// </summary>
    public async Task<Result> CreateLocalTranslatorOperation(
        Guid projectId,
        Guid programId,
        bool demoMode,
        IEnumerable<ParagraphId> selectedCaptionIds,
        Guid sourceProgramId,
        string srcLanguage,
        string trgLanguage,
        Llm.LlmModels? model,
        bool validate,
        bool think,
        string prompt,
        string callerId = "")
    {
        try
        {
            // Loads the target and the source together. If both ids are equal, FindAsync returns
            // the already tracked entity, so both variables refer to the same program.
            var (project, programs) = await GetProjectAndPrograms(projectId,
                [
                    programId, sourceProgramId
                ]);
            // Picks the target and source by id, so the order in which they were loaded does not
            // matter.
            var program = programs.First(p => p.Id == programId);
            var sourceProgram = programs.First(p => p.Id == sourceProgramId); 
            
            var operation = new LocalTranslator(
                null,
                projectId,
                programId,
                demoMode,
                program.Name,
                _serviceProvider,
                _longRunningOperationsNotificator,
                selectedCaptionIds,
                ProgramDto.FromProgram(sourceProgram),
                srcLanguage,
                trgLanguage,
                model,
                validate,
                think,
                prompt,
                callerId,
                ProjectFullDto.FromProject(project),
                ProgramDto.FromProgram(program)
            );

            _longRunningOperationsScheduler.EnqueueOperation(operation);

            return new SuccessWithPayload<OperationDto>(OperationDto.ToDto(operation));
        }
        catch (Exception e)
        {
            await _hubContext.Clients
                .Group($"file-updates-{projectId}")
                .NotifyProjectException(e.Message);
            return new Failure("An error occurred while invoking CreateLocalSpeechToTextOperation. Error: " + e.Message);
        }
    }
    
    /// <summary>
    /// Queues extraction of embedded captions from the given channel for one program. skipVideoData
    /// and demoMode are passed straight to the operation.
    /// </summary>
    public async Task<Result> CreateExtractEmbeddedCaptionsOperation(
        Guid projectId,
        Guid programId,
        int channel,
        bool skipVideoData,
        bool demoMode = true,
        string callerId = "")
    {
        try
        {
            var (project, programs) = await GetProjectAndPrograms(projectId,
                new List<Guid>
                {
                    programId
                }.ToArray());

            var operation = new ExtractEmbededCaptions(
                null,
                projectId,
                programId,
                channel,
                skipVideoData,
                demoMode,
                _serviceProvider,
                _longRunningOperationsNotificator,
                callerId,
                ProjectFullDto.FromProject(project),
                ProgramDto.FromProgram(programs.First())
            );
            _longRunningOperationsScheduler.EnqueueOperation(operation);

            return new SuccessWithPayload<OperationDto>(OperationDto.ToDto(operation));
        }
        catch (Exception e)
        {
            await _hubContext.Clients
                .Group($"file-updates-{projectId}")
                .NotifyProjectException(e.Message);
            return new Failure("An error occurred while invoking CreateExtractEmbeddedCaptionsOperation. Error: " + e.Message);
        }
    }

    /// <summary>
    /// Returns null when the scheduler has no operation with this id, thanks to the
    /// null-conditional access.
    /// </summary>
    public string? GetOperationProcessingHost(Guid operationId)
    {
        return _longRunningOperationsScheduler.GetFullOperation(operationId)?.ProcessingHost;
    }

    /// <summary>
    /// The stream and any failure for an unknown id come entirely from the scheduler.
    /// </summary>
    public FileStreamResult GetResultStreamForOperation(Guid operationId)
    {
        return _longRunningOperationsScheduler.GetResultStreamForOperation(operationId);
    }

    public IEnumerable<OperationDto> GetAllOperations()
    {
        return _longRunningOperationsScheduler.GetAllOperations();
    }

    public IEnumerable<OperationDto> GetOperationsForProject(Guid projectId)
    {
        return _longRunningOperationsScheduler.GetOperationsForProject(projectId);
    }

    public Operation GetFullOperation(Guid operationId)
    {
        return _longRunningOperationsScheduler.GetFullOperation(operationId);
    }

    public Task<Result> DeleteOperationResult(Guid operationId, Guid projectId)
    {
        return _longRunningOperationsScheduler.DeleteOperationResult(operationId, projectId);
    }

    /// <summary>
    /// Acts only on the worker in this process. CancelOperation below goes through the scheduler
    /// instead.
    /// </summary>
    public Result CancelLocalOperation(Guid operationId)
    {
        // local cancellation
        return _worker.CancelOperation(operationId);
    }

    /// <summary>
    /// Scheduler-level cancellation. Its result comes from the scheduler, not from the local
    /// worker.
    /// </summary>
    public async Task<Result> CancelOperation(Guid operationId)
    {
        return await _longRunningOperationsScheduler.CancelOperation(operationId);
    }

    /// <summary>
    /// Resolves the export location for a request. A given id is matched against the configured
    /// list; no id selects the entry named exactly "Default". If neither is found, a new
    /// ExportLocation is used, so callers never receive null.
    /// </summary>
    private ExportLocation? GetExportLocation(string? exportLocationId)
    {
        ExportLocation? exportSettings;
        if (!String.IsNullOrEmpty(exportLocationId))
        {
            // Guid.Parse runs inside the predicate for each entry checked. An unparsable id throws
            // FormatException only if the list has at least one entry; with an empty list the
            // fallback is used instead.
            exportSettings =
                _exportSettings.CurrentValue.FirstOrDefault(exportLocation =>
                    exportLocation.Id == Guid.Parse(exportLocationId));
        }
        else
        {
            // The name comparison is ordinal and case-sensitive, so an entry named "default" is
            // not picked.
            exportSettings = _exportSettings.CurrentValue.FirstOrDefault(exportLocation =>
                exportLocation.Name == "Default");
        }

        // Gives callers a blank location to work with when no match exists, instead of a null.
        if (exportSettings == null) exportSettings = new ExportLocation();

        return exportSettings;
    }

    /// <summary>
    /// Loads a project and its programs in a fresh DI scope. Programs keep the order of programIds,
    /// and a repeated id yields the same entity twice. The first missing id stops the loop with an
    /// exception, and no partial result is returned.
    /// </summary>
    private async Task<(Project project, ICollection<Program> programs)> GetProjectAndPrograms(Guid projectId,
        IEnumerable<Guid> programIds)
    {
        // The scope and the context are both disposed when the method returns. The returned
        // entities outlive the context, and nothing here saves changes through them.
        using var scope = _serviceProvider.CreateScope();
        using var dbContext = scope.ServiceProvider.GetRequiredService<StanzaDbContext>();

        // FindAsync looks up by primary key and uses an entity already tracked by this context
        // when there is one.
        var project = await dbContext.Projects.FindAsync(projectId);
        if (project == null)
        {
            // Throws ArgumentNullException naming the missing id. The Create methods catch it and
            // turn it into a Failure.
            throw new ArgumentNullException(nameof(project), $"Cannot find project with id {projectId}");
        }

        var programs = new List<Program>();
        foreach (var programId in programIds)
        {
            // Each program id is looked up separately, one awaited query per id, in request order.
            var program = await dbContext.Programs.FindAsync(programId);
            if (program == null)
            {
                throw new ArgumentNullException(nameof(program), $"Cannot find program with id {programId}");
            }

            programs.Add(program);
        }

        return (project, programs);
    }

    /// <summary>
    /// Reflects only the worker in this process, not operations running elsewhere.
    /// </summary>
    public bool IsRunningOperation(Guid operationId)
    {
        return _worker.IsRunningOperation(operationId);
    }

    /// <summary>
    /// Starts the operation on the local worker and returns at once. The returned task is
    /// discarded, so its completion and any exception it throws are not observed here.
    /// </summary>
    public void ResourceGranted(Operation operation)
    {
        //do not wait for the task to finish
        var unused = _worker.ProcessOperationNow(operation);
    }
}
