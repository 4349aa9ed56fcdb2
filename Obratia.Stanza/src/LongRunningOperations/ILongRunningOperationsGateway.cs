/*
 * Creates each kind of long running operation, then queries, cancels or deletes operations and
 * their results. Every Create method returns Task<Result> and ends with an optional callerId that
 * defaults to an empty string. Export creators take a Guid array of programs, an export location
 * id, workflowSettings and a demo flag. Speech, time stamp, translation and extraction creators
 * take a single program id. Lookups cover the processing host, a result stream, DTO lists, the
 * full Operation and a running check.
 */
using Microsoft.AspNetCore.Mvc;

using Obratia.Glimpse.Core;
using Obratia.Llm;
using Obratia.Stanza.Avid;
using Obratia.Stanza.Converters;
using Obratia.Stanza.LongRunningOperations;
using Obratia.Stanza.SignalR.Dto;
using Obratia.Stanza.Ttml;

namespace Obratia.Stanza.LongRunningOperations;

public interface ILongRunningOperationsGateway
{
    /// <summary>
    /// avidCredentials is nullable and defaults to null, and selectedSttProjectId defaults to an
    /// empty string, so a plain call needs only the project, program, channels and track.
    /// </summary>
    Task<Result> CreateSpeechToTextOperation(
        Guid projectId,
        Guid programId,
        IEnumerable<int> selectedChannels,
        int trackNumber,
        AvidCredentials? avidCredentials = null,
        string selectedSttProjectId = "",
        bool isOffsetted = false,
        string callerId = "");

    /// <summary>
    /// Unlike the first creator, this one takes the caption paragraphs to work on and a language.
    /// </summary>
    Task<Result> CreateAutoTimeStampOperation(
        Guid projectId,
        Guid programId,
        IEnumerable<int> selectedChannels,
        int trackNumber,
        IEnumerable<ParagraphId> selectedCaptionIds,
        string language,
        bool isOffsetted = false,
        string callerId = "");

    /// <summary>
    /// The longest creator: the mark in and mark out times, normalizeMusic and normalizeNonVerbal
    /// are all nullable with null defaults, so leaving out normalizeNonVerbal is not the same value
    /// as passing NormalizeNonVerbal.Default.
    /// </summary>
    Task<Result> CreateLocalSpeechToTextOperation(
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
        Converters.NormalizeNonVerbal? normalizeNonVerbal = null,
        string callerId = "");

    /// <summary>
    /// Takes both the target programId and a sourceProgram id; model is a nullable LlmModels with
    /// no default, so callers must pass it, possibly as null.
    /// </summary>
    Task<Result> CreateLocalTranslatorOperation(
        Guid projectId,
        Guid programId,
        bool demoMode,
        IEnumerable<ParagraphId> selectedCaptionIds,
        Guid sourceProgram,
        string srcLanguage,
        string trgLanguage,
        LlmModels? model,
        bool validate,
        bool think,
        string prompt,
        string callerId = "");
        
    /// <summary>
    /// Caption export carries framerate and dropFrame; the subtitle export below does not.
    /// </summary>
    Task<Result> CreateExportCaptionFileOperation(
        Guid projectId,
        Guid[] programId,
        string format,
        double framerate,
        bool dropFrame,
        string fileName,
        string exportLocationId,
        string options,
        string workflowSettings,
        bool demo,
        string callerId = "");

    Task<Result> CreateExportSubtitleFileOperation(
        Guid projectId,
        Guid[] programId,
        string format,
        string fileName,
        string exportLocationId,
        string workflowSettings,
        bool demo,
        string callerId = "");

    /// <summary>
    /// The Avid and Mcc creators share one parameter list in the same order, offset included.
    /// </summary>
    Task<Result> CreateExportAvidOperation(
          Guid projectId,
          Guid[] programId,
          double framerate,
          bool dropFrame,
          double offset,
          string fileName,
          string exportLocationId,
          string xdsSettings,
          string channelSettings,
          string workflowSettings,
          bool demo,
          string callerId = "");

    Task<Result> CreateExportMccOperation(
        Guid projectId,
        Guid[] programId,
        double framerate,
        bool dropFrame,
        double offset,
        string fileName,
        string exportLocationId,
        string xdsSettings,
        string channelSettings,
        string workflowSettings,
        bool demo,
        string callerId = "");

    /// <summary>
    /// setFramerate and setAspectRatio sit beside the values they name; the aspect ratio is two
    /// ints, for example 16 and 9 for 16:9.
    /// </summary>
    Task<Result> CreateExportTtmlOperation(
          Guid projectId,
          Guid[] programId,
          int profile,
          int timeFormat,
          bool setFramerate,
          double framerate,
          bool setAspectRatio,
          int arNumerator,
          int arDenominator,
          string[] language,
          string fileName,
          string extension,
          string exportLocationId,
          string workflowSettings,
          bool allowOverlaps,
          bool demo,
          string callerId = "");
    
    Task<Result> CreateExportSubtitleOverlayOperation(
        Guid projectId,
        Guid[] programId,
        double framerate,
        int width,
        int height,
        double offset,
        string fileName,
        string exportLocationId,
        string workflowSettings,
        bool demo,
        string callerId = "");

    /// <summary>
    /// The creators from here through DVB teletext take the video as a GlimPath rather than as a
    /// string.
    /// </summary>
    Task<Result> CreateExportSubtitleBurnInOperation(
        Guid projectId,
        Guid[] programIds,
        GlimPath sourceVideo,
        int width,
        int height,
        string format,
        int bitrate,
        double offset,
        string fileName,
        string exportLocationId,
        string workflowSettings,
        bool demo,
        string callerId = "");

    Task<Result> CreateExportEmbedCCOperation(
        Guid projectId,
        Guid[] programIds,
        GlimPath video,
        string format,
        string type,
        double offset,
        bool dropFrame,
        string settings,
        string xdsSettings,
        string fileName,
        string exportLocationId,
        string workflowSettings,
        bool demo,
        string callerId = "");

    /// <summary>
    /// The teletext and DVB teletext creators share the same parameter list.
    /// </summary>
    Task<Result> CreateExportTeletextOperation(
        Guid projectId,
        Guid[] programIds,
        GlimPath video,
        double offset,
        bool dropFrame,
        string settings,
        string fileName,
        string exportLocationId,
        string workflowSettings,
        bool demo,
        string callerId = "");

    Task<Result> CreateExportDvbTeletextOperation(
        Guid projectId,
        Guid[] programIds,
        GlimPath video,
        double offset,
        bool dropFrame,
        string settings,
        string fileName,
        string exportLocationId,
        string workflowSettings,
        bool demo,
        string callerId = "");

    /// <summary>
    /// demo defaults to true here; in every other creator a demo flag is either required or absent.
    /// </summary>
    Task<Result> CreateExtractEmbeddedCaptionsOperation(
        Guid projectId,
        Guid programId,
        int channel,
        bool skipVideoData,
        bool demo = true,
        string callerId = "");

    /// <summary>
    /// Returns a nullable string, so a caller must handle a null host.
    /// </summary>
    string? GetOperationProcessingHost(Guid operationId);
        
    FileStreamResult GetResultStreamForOperation(Guid operationId);

    IEnumerable<OperationDto> GetAllOperations();

    Task<Result> DeleteOperationResult(Guid operationId, Guid projectId);

    /// <summary>
    /// Cancellation comes in two forms: a synchronous local one that returns Result and an
    /// asynchronous one that returns Task&lt;Result&gt;.
    /// </summary>
    Result CancelLocalOperation(Guid operationId);

    Task<Result> CancelOperation(Guid operationId);

    IEnumerable<OperationDto> GetOperationsForProject(Guid projectId);

    Operations.Operation GetFullOperation(Guid operationId);

    bool IsRunningOperation(Guid operationId);
    
    /// <summary>
    /// Takes the full Operation, whereas the scheduler's ResourceGranted takes only its Guid.
    /// </summary>
    void ResourceGranted(Operations.Operation operation);
}
